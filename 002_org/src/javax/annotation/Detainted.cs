/*
 * Represents the marker annotation Detainted as a .NET attribute with no elements. It declares no
 * AttributeUsage, so C# applies the default of AttributeTargets.All, and both constructors only
 * bind it to the Detainted class literal.
 */
namespace javax.annotation
{
    [global::IKVM.Attributes.ImplementsAttribute("javax.annotation.Detainted")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class DetaintedAttribute : global::ikvm.@internal.AnnotationAttributeBase, Detainted
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public DetaintedAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public DetaintedAttribute() : base(global::IKVM.Runtime.ClassLiteral<Detainted>.Value)
        {
        }
    }
}
