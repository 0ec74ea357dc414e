/*
 * Exposes the RequiresNonNull annotation, with its single string-array element value, as an
 * attribute on methods and constructors. The one-argument constructor stores the array under
 * "value". The explicit interface method reads it back under that key and casts it to string[].
 */
namespace org.checkerframework.checker.nullness.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.nullness.qual.RequiresNonNull" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class RequiresNonNullAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.nullness.qual.RequiresNonNull
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public RequiresNonNullAttribute(object[] definition) : 
                this()
        {
            this.setDefinition(definition);
        }
        
        // Private, so a bare [RequiresNonNull] without an argument won't compile. Every public
        // constructor chains here to bind the class literal first.
        private RequiresNonNullAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.nullness.qual.RequiresNonNull>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava()]
        public RequiresNonNullAttribute(string[] value) : 
                this()
        {
            // The key "value" must stay in step with the getter below.
            this.setValue("value", value);
        }

        string[] org.checkerframework.checker.nullness.qual.RequiresNonNull.value(){
            // Callable only through the RequiresNonNull interface, because it is an explicit
            // implementation.
            return (string[])this.getValue("value");
        }
    }
}
