/*
 * Declares the marker attribute that the nullability attribute types, and this type itself, carry.
 */
namespace Microsoft.CodeAnalysis
{
    [global::System.Runtime.CompilerServices.EmbeddedAttribute]
    sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
