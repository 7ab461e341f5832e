#nullable enable
namespace System.Runtime.CompilerServices   
{   
    /// <summary>   
    /// Marks a type, or a member as read-only.   
    /// </summary>   
    internal sealed class IsReadOnlyAttribute : Attribute   
    {   
        /// <summary>
        /// Declared locally because .NET Framework 4.6.2 does not supply it, so read-only markings
        /// can still be emitted.
        /// </summary>
        public IsReadOnlyAttribute()   
        {   
        }
    }   
}
