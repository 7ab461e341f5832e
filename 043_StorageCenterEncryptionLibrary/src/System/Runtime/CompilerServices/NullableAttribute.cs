#pragma warning disable   
#nullable enable   
namespace System.Runtime.CompilerServices   
{   
    /// <summary>   
    /// Specifies the annotation for a type or a type member.   
    /// </summary>   
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]   
    internal sealed class NullableAttribute : Attribute   
    {   
        /// <summary>
        /// Holds one flag per nullability element, in depth-first order; a single entry applies to
        /// every element.
        /// </summary>
        public readonly byte[] NullableFlags;   

        /// <summary>   
        /// Initializes the attribute with a single byte value.   
        /// </summary>   
        /// <param name="b">   
        /// Specifies the default nullability for all elements of the target with no overriding   
        /// <see cref="NullableAttribute"/> applied.   
        /// </param>   
        public NullableAttribute(byte b)
        {   
            // A lone byte becomes a one-element array, the abbreviated form meaning every element
            // shares this flag.
            NullableFlags = new byte[] { b };
        }   

        /// <summary>   
        /// Initializes the attribute with an array of byte values.   
        /// </summary>   
        /// <param name="b">   
        /// Specifies the default nullability for all elements of the target with no overriding   
        /// attribute, and provides nullability flags for each element of the target.   
        /// For instance, given the declaration type:   
        /// <code>   
        /// public class C&lt;T&gt; : Base&lt;(string, string?)[]?&gt; where T : System.Delegate?   
        /// </code>   
        /// Nullability flags would be ordered depth first, "typeof(C&lt;&gt;)" => 0, "T" => 2,   
        /// "(string, string?)[]?" => 1, "(string, string?)" => 2, "string" => 0, "string?" => 2.   
        /// Flag values are 0 for oblivious, 1 for non-nullable, and 2 for nullable.   
        /// An abbreviated form of the attribute is permitted if all flag values are the same, or   
        /// if omitted flags match the next outer level. For instance, "string" is sufficient to   
        /// represent both "string!" and "string", and nullability flags for   
        /// "IDictionary&lt;string?[]?, List&lt;string?[]&gt;?&gt;?" can be abbreviated to { 2, 2, 1, 1, 2 }   
        /// which makes nullable string and array elements oblivious.   
        /// </param>   
        public NullableAttribute(byte[] b)   
        {   
            // The array is stored as passed, with no copy, so later changes by the caller would be
            // visible here.
            NullableFlags = b;
        }   
    }   

    /// <summary>   
    /// Specifies the default nullable context used by all unannotated constructs.  
    /// </summary>   
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]   
    internal sealed class NullableContextAttribute : Attribute   
    {   
        /// <summary>
        /// 0 means oblivious, 1 non-nullable and 2 nullable, applied to any unannotated element in
        /// the target.
        /// </summary>
        public readonly byte Flag;   

        /// <summary>   
        /// Initializes the attribute with a single byte.   
        /// </summary>   
        /// <param name="b">   
        /// Specifies the default nullability for elements of the target with no attribute.   
        /// </param>   
        public NullableContextAttribute(byte b)
        {   
            // Stored as given with no range check, so a value outside 0 to 2 is kept unchanged.
            Flag = b;
        }   
    }   
}
