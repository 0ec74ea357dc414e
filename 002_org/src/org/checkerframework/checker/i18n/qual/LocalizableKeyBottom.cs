/*
 * Represents the element-less annotation LocalizableKeyBottom as a .NET attribute, with
 * AttributeUsage restricting it to generic parameters. The parameterless constructor binds the
 * class literal. The array constructor then also passes its definition to setDefinition.
 */
namespace org.checkerframework.checker.i18n.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.i18n.qual.LocalizableKeyBottom")]
    public sealed class LocalizableKeyBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, LocalizableKeyBottom
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public LocalizableKeyBottomAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public LocalizableKeyBottomAttribute() : base(global::IKVM.Runtime.ClassLiteral<LocalizableKeyBottom>.Value)
        {
        }
    }
}
