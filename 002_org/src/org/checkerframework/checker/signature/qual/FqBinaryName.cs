/*
 * Wraps the element-less annotation FqBinaryName as a .NET attribute usable on generic type
 * parameters. Construction consists of binding the FqBinaryName class literal, followed by
 * setDefinition when a definition array is supplied.
 */
namespace org.checkerframework.checker.signature.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.signature.qual.FqBinaryName")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class FqBinaryNameAttribute : global::ikvm.@internal.AnnotationAttributeBase, FqBinaryName
    {
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public FqBinaryNameAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public FqBinaryNameAttribute() : base(global::IKVM.Runtime.ClassLiteral<FqBinaryName>.Value)
        {
        }
    }
}
