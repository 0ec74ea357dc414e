/*
 * Exposes the marker annotation Length as a .NET attribute confined to generic type parameters.
 * Both constructors bind the Length class literal, and the array form then hands its definition to
 * setDefinition.
 */
namespace org.checkerframework.checker.units.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.units.qual.Length")]
    public sealed class LengthAttribute : global::ikvm.@internal.AnnotationAttributeBase, Length
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public LengthAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public LengthAttribute() : base(global::IKVM.Runtime.ClassLiteral<Length>.Value)
        {
        }
    }
}
