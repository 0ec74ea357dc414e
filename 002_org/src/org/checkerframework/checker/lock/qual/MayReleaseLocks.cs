/*
 * Represents the marker annotation MayReleaseLocks as a .NET attribute allowed on constructors and
 * methods. Both constructors bind it to the MayReleaseLocks class literal, and the array form
 * additionally forwards its definition to setDefinition.
 */
namespace org.checkerframework.checker.@lock.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.lock.qual.MayReleaseLocks")]
    public sealed class MayReleaseLocksAttribute : global::ikvm.@internal.AnnotationAttributeBase, MayReleaseLocks
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public MayReleaseLocksAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public MayReleaseLocksAttribute() : base(global::IKVM.Runtime.ClassLiteral<MayReleaseLocks>.Value)
        {
        }
    }
}
