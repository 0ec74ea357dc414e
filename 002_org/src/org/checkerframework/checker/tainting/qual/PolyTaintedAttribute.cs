/*
 * Marker attribute for PolyTainted, which has no elements. It may be placed only on generic type
 * parameters, once each.
 */
namespace org.checkerframework.checker.tainting.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.tainting.qual.PolyTainted" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class PolyTaintedAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.tainting.qual.PolyTainted
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public PolyTaintedAttribute(object[] definition) : 
                this()
        {
            // Applied after this() has passed the PolyTainted class literal to the base, which
            // fixes which annotation the definition belongs to.
            this.setDefinition(definition);
        }
        
        public PolyTaintedAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.tainting.qual.PolyTainted>.Value)
        {
        }
    }
}
