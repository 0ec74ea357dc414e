/*
 * Marker attribute for UI, which has no elements. AttributeUsage limits it to generic type
 * parameters, at most once each.
 */
namespace org.checkerframework.checker.guieffect.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.guieffect.qual.UI" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class UIAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::org.checkerframework.checker.guieffect.qual.UI
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public UIAttribute(object[] definition) : 
                this()
        {
            // Runs after this(), so the base is bound to the UI class literal before the
            // definition array is handed over.
            this.setDefinition(definition);
        }
        
        // Public so [UI] can be written with no arguments.
        public UIAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.guieffect.qual.UI>.Value)
        {
        }
    }
}
