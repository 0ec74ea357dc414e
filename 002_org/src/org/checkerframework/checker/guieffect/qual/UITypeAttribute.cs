/*
 * Marker attribute for UIType, which has no elements. It may be placed on classes, structs, enums,
 * interfaces and delegates, but not on members, once per type and inherited by derived types.
 */
namespace org.checkerframework.checker.guieffect.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.guieffect.qual.UIType" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, Inherited = true, AllowMultiple = false)]
    public sealed class UITypeAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.guieffect.qual.UIType
    {
        
        // EditorBrowsableState.Never hides this array-taking constructor from IntelliSense,
        // steering C# users to the parameterless form.
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public UITypeAttribute(object[] definition) : 
                this()
        {
            // The chained this() has already passed the UIType class literal to the base before
            // this call.
            this.setDefinition(definition);
        }
        
        public UITypeAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.guieffect.qual.UIType>.Value)
        {
        }
    }
}
