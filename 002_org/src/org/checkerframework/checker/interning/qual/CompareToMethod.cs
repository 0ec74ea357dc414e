/*
 * Exposes the marker annotation CompareToMethod as a .NET attribute that AttributeUsage limits to
 * methods. Having no elements, it only needs the class-literal binding, which both constructors
 * perform through the parameterless one.
 */
namespace org.checkerframework.checker.interning.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Method)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.interning.qual.CompareToMethod")]
    public sealed class CompareToMethodAttribute : global::ikvm.@internal.AnnotationAttributeBase, CompareToMethod
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public CompareToMethodAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public CompareToMethodAttribute() : base(global::IKVM.Runtime.ClassLiteral<CompareToMethod>.Value)
        {
        }
    }
}
