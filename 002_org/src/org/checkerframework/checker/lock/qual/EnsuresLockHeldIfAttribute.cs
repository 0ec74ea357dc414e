/*
 * Carries the EnsuresLockHeldIf annotation's two elements, expression and result, as an attribute
 * on methods or constructors. Values enter through the two-argument constructor, which stores them
 * by name in the base. They leave through the explicit interface methods, which read the same
 * names back.
 */
namespace org.checkerframework.checker.@lock.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.lock.qual.EnsuresLockHeldIf" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class EnsuresLockHeldIfAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.@lock.qual.EnsuresLockHeldIf
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public EnsuresLockHeldIfAttribute(object[] definition) : 
                this()
        {
            this.setDefinition(definition);
        }
        
        // Private, so the attribute can't be applied without arguments. Its job is only to seed
        // the base with the class literal for the other constructors to chain to.
        private EnsuresLockHeldIfAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.@lock.qual.EnsuresLockHeldIf>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava()]
        public EnsuresLockHeldIfAttribute(string[] expression, bool result) : 
                this()
        {
            // The element names used here must match the ones read in expression() and result(),
            // or those reads miss the stored values.
            this.setValue("expression", expression);
            this.setValue("result", result);
        }
        
        string[] org.checkerframework.checker.@lock.qual.EnsuresLockHeldIf.expression()
        {
            // The cast yields null if nothing was stored, and it throws InvalidCastException if
            // the stored object isn't a string array.
            return (string[])this.getValue("expression");
        }

        bool org.checkerframework.checker.@lock.qual.EnsuresLockHeldIf.result()
        {
            // getBooleanValue returns a bool directly, so no cast is needed here as it is for
            // expression().
            return this.getBooleanValue("result");
        }
    }
}
