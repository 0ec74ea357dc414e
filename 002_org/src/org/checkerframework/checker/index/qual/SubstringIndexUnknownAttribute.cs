/*
 * Wraps the marker annotation SubstringIndexUnknown as a .NET attribute confined to generic type
 * parameters. Construction only binds the SubstringIndexUnknown class literal, plus setDefinition
 * when an array is given.
 */
namespace org.checkerframework.checker.index.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.index.qual.SubstringIndexUnknown")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class SubstringIndexUnknownAttribute : global::ikvm.@internal.AnnotationAttributeBase, SubstringIndexUnknown
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public SubstringIndexUnknownAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public SubstringIndexUnknownAttribute() : base(global::IKVM.Runtime.ClassLiteral<SubstringIndexUnknown>.Value)
        {
        }
    }
}
