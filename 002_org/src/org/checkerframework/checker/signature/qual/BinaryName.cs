/*
 * Exposes the marker annotation BinaryName as a .NET attribute that AttributeUsage restricts to
 * generic type parameters. Both constructors bind the BinaryName class literal, and the array form
 * also calls setDefinition.
 */
namespace org.checkerframework.checker.signature.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.signature.qual.BinaryName")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class BinaryNameAttribute : global::ikvm.@internal.AnnotationAttributeBase, BinaryName
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public BinaryNameAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public BinaryNameAttribute() : base(global::IKVM.Runtime.ClassLiteral<BinaryName>.Value)
        {
        }
    }
}
