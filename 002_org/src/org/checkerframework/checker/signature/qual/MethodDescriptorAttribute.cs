/*
 * Marker attribute for MethodDescriptor, which has no elements. AttributeUsage restricts it to
 * generic type parameters and forbids repeating it on one target.
 */
namespace org.checkerframework.checker.signature.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.signature.qual.MethodDescriptor" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class MethodDescriptorAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::org.checkerframework.checker.signature.qual.MethodDescriptor
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public MethodDescriptorAttribute(object[] definition) : 
                this()
        {
            // The this() chain runs first, so the MethodDescriptor class literal is in the base
            // before this definition is set.
            this.setDefinition(definition);
        }
        
        public MethodDescriptorAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.signature.qual.MethodDescriptor>.Value)
        {
        }
    }
}
