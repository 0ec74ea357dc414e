/*
 * Represents the marker annotation PolySignature as a .NET attribute limited to generic type
 * parameters. It stores no elements of its own, and both constructors route through the base call
 * carrying the PolySignature class literal.
 */
namespace org.checkerframework.checker.signature.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.signature.qual.PolySignature")]
    public sealed class PolySignatureAttribute : global::ikvm.@internal.AnnotationAttributeBase, PolySignature
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public PolySignatureAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public PolySignatureAttribute() : base(global::IKVM.Runtime.ClassLiteral<PolySignature>.Value)
        {
        }
    }
}
