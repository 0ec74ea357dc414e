/*
 * Marker attribute for InternalForm, which has no elements. It is limited to generic type
 * parameters, once each.
 */
namespace org.checkerframework.checker.signature.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.signature.qual.InternalForm" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class InternalFormAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.signature.qual.InternalForm
    {
        
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public InternalFormAttribute(object[] definition) : 
                this()
        {
            // Runs after this(), so the base already names the InternalForm annotation type when
            // the definition array is applied.
            this.setDefinition(definition);
        }
        
        public InternalFormAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.signature.qual.InternalForm>.Value)
        {
        }
    }
}
