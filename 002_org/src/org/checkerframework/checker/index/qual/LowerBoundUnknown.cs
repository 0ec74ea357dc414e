/*
 * Exposes the marker annotation LowerBoundUnknown as a .NET attribute restricted to generic type
 * parameters. It has no elements, so construction amounts to binding the LowerBoundUnknown class
 * literal and, for the array form, calling setDefinition.
 */
namespace org.checkerframework.checker.index.qual
{
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.index.qual.LowerBoundUnknown")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class LowerBoundUnknownAttribute : global::ikvm.@internal.AnnotationAttributeBase, LowerBoundUnknown
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public LowerBoundUnknownAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public LowerBoundUnknownAttribute() : base(global::IKVM.Runtime.ClassLiteral<LowerBoundUnknown>.Value)
        {
        }
    }
}
