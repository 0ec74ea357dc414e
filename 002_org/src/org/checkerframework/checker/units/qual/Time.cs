/*
 * Wraps the element-less annotation Time as a .NET attribute for generic type parameters.
 * Construction binds the Time class literal and, when a definition array is passed, forwards it to
 * setDefinition.
 */
namespace org.checkerframework.checker.units.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.units.qual.Time")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class TimeAttribute : global::ikvm.@internal.AnnotationAttributeBase, Time
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public TimeAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public TimeAttribute() : base(global::IKVM.Runtime.ClassLiteral<Time>.Value)
        {
        }
    }
}
