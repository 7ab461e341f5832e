using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Only exists for .NET Framework 4.8 builds so code compiled
    /// in .NET 5 can be more compatible
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
    }
}
