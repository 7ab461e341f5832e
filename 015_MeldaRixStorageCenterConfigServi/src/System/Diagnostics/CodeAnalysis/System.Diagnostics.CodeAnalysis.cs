namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that a method will never return.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
    }
}
