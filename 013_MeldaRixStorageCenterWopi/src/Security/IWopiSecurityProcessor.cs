namespace MeldaRix.StorageCenter.Wopi.Security
{
    /// <summary>
    /// A missing binding is kept separate from a mismatched one.
    /// </summary>
    internal enum PartialBindingResult
    {
        Match,
        BindingMismatch,
        BindingMissing
    }

    internal enum FileBindingResult
    {
        Match,
        Binding,
        BindingAlternateId,
        BindingMissing
    }

    internal enum WopiTokenKind
    {
        /// <summary>
        /// As the first member, Unknown is the default value.
        /// </summary>
        Unknown,
        File,
        Container,
        Ecosystem,
        Partial
    }

    internal enum WopiTokenFamily
    {
        Files,
        Containers,
        Ecosystem
    }
}
