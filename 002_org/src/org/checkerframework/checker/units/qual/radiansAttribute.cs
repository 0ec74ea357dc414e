/*
 * Exposes the radians annotation, with its single Prefix element, as an attribute on generic type
 * parameters, once each. The bare constructor only binds the class literal, while the one-argument
 * overload also stores the prefix under "value". The explicit interface method returns whatever is
 * stored under that key, cast to Prefix.
 */
namespace org.checkerframework.checker.units.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.units.qual.radians" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class radiansAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::org.checkerframework.checker.units.qual.radians
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public radiansAttribute(object[] definition) : 
                this()
        {
            this.setDefinition(definition);
        }
        
        public radiansAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.units.qual.radians>.Value)
        {
        }
        
        // Chains to this() so the base is bound to the radians class literal before the prefix is
        // stored.
        [global::IKVM.Attributes.HideFromJava()]
        public radiansAttribute(global::org.checkerframework.checker.units.qual.Prefix.__Enum value) : 
                this()
        {
            this.setValue("value", value);
        }
        
        org.checkerframework.checker.units.qual.Prefix org.checkerframework.checker.units.qual.radians.value(){
            // Reachable only through the radians interface, and it must use the same "value" key
            // as the constructor above.
            return (org.checkerframework.checker.units.qual.Prefix)this.getValue("value");
        }
    }
}
