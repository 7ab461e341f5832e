namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that a method doesn't return.
    /// </summary>
    /// <remarks>
    /// This attribute is only used as a polyfill for .NET Framework environments where the built-in
    /// <see cref="System.Diagnostics.CodeAnalysis.DoesNotReturnAttribute"/> is not available.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
        /// <summary>
        /// Marker only; there is nothing to set.
        /// </summary>
        public DoesNotReturnAttribute() { }
    }
}
