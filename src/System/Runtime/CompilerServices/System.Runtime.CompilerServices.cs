/*
 * Attribute types that the compiler uses to record nullable annotations, each marked as embedded
 * so that it stays local to this assembly.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks the nullability of reference types in declarations.
    /// </summary>
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// One flag byte applies to the whole type, and an array gives one flag per nested type
        /// position.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            NullableFlags = new byte[] { flag };
        }

        public NullableAttribute(byte[] flags)
        {
            // Keeps the caller's array itself rather than a copy.
            NullableFlags = flags;
        }
    }

    /// <summary>
    /// Marks the default nullability context of the annotated declaration.
    /// </summary>
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }

    /// <summary>
    /// A separate type with the same short name; the attributes above refer to the
    /// Microsoft.CodeAnalysis one by full name.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute { }
}
