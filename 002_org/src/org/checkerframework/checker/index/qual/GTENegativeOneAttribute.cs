/*
 * Marker attribute for GTENegativeOne, which has no elements. It is limited to generic type
 * parameters, once each.
 */
namespace org.checkerframework.checker.index.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.index.qual.GTENegativeOne" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class GTENegativeOneAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.GTENegativeOne
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public GTENegativeOneAttribute(object[] definition) : 
                this()
        {
            // Applied only after this() has bound the base to the GTENegativeOne class literal, so
            // the definition is read against the right annotation type.
            this.setDefinition(definition);
        }
        
        public GTENegativeOneAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.GTENegativeOne>.Value)
        {
        }
    }
}
