#nullable enable
namespace Microsoft.CodeAnalysis   
{   
    /// <summary>   
    /// Marks a type that is embedded by the compiler into this assembly.   
    /// </summary>   
    internal sealed partial class EmbeddedAttribute : global::System.Attribute   
    {   
        /// <summary>
        /// Declared locally so the compiler can use the attribute on a framework that does not
        /// supply it.
        /// </summary>
        public EmbeddedAttribute()
        {
        }
    }
}
