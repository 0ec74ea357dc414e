/*
 * Marker attribute for ClassValBottom, which has no elements. Usage is restricted to generic type
 * parameters, at most once each.
 */
namespace org.checkerframework.common.reflection.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.common.reflection.qual.ClassValBottom" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class ClassValBottomAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.reflection.qual.ClassValBottom
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ClassValBottomAttribute(object[] definition) : 
                this()
        {
            // The chained this() has already bound the base to the ClassValBottom class literal
            // before the definition array is applied.
            this.setDefinition(definition);
        }
        
        public ClassValBottomAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.reflection.qual.ClassValBottom>.Value)
        {
        }
    }
}
