/*
 * Lets the PropertyKey annotation be applied and read as a .NET attribute. The constructors bind
 * the instance to the annotation's class literal. The set-only when property stores its element by
 * name in the base class, and the Java-side when() reads it back under the same name.
 */
namespace javax.annotation
{
    [global::IKVM.Attributes.Implements(new string[] { "javax.annotation.PropertyKey" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    public sealed class PropertyKeyAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::javax.annotation.PropertyKey
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public PropertyKeyAttribute(object[] definition) : 
                this()
        {
            // Chaining to this() first seeds the base with the PropertyKey class literal, so the
            // definition array lands on an instance that already knows its annotation type.
            this.setDefinition(definition);
        }
        
        public PropertyKeyAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::javax.annotation.PropertyKey>.Value)
        {
        }
        
        javax.annotation.meta.When javax.annotation.PropertyKey.when(){
            // The key "when" must match the one the setter writes, or this reads a different
            // element.
            return (javax.annotation.meta.When)this.getValue("when");
        }
        
        [global::IKVM.Attributes.HideFromJava()]
        public javax.annotation.meta.When.__Enum when
        {
            // Having only a setter lets C# code supply the element as a named attribute argument,
            // while reads go through the interface method above.
            [global::IKVM.Attributes.HideFromJava()]
            set
            {
                this.setValue("when", value);
            }
        }
    }
}
