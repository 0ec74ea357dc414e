/*
 * Exposes the mPERs annotation, with its single Prefix element, as an attribute on generic type
 * parameters. It can be applied bare through the public parameterless constructor, or with an enum
 * argument stored under "value". The explicit interface method reads that same key back as a
 * Prefix.
 */
namespace org.checkerframework.checker.units.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.units.qual.mPERs" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter, Inherited = true, AllowMultiple = false)]
    public sealed class mPERsAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::org.checkerframework.checker.units.qual.mPERs
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public mPERsAttribute(object[] definition) : 
                this()
        {
            this.setDefinition(definition);
        }
        
        public mPERsAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.units.qual.mPERs>.Value)
        {
        }
        
        // Hidden from Java, this overload takes the .NET-side Prefix.__Enum so C# can pass the
        // prefix as an attribute argument.
        [global::IKVM.Attributes.HideFromJava()]
        public mPERsAttribute(global::org.checkerframework.checker.units.qual.Prefix.__Enum value) : 
                this()
        {
            this.setValue("value", value);
        }

        org.checkerframework.checker.units.qual.Prefix mPERs.value(){
            // The cast yields null when the bare constructor was used and no value was stored.
            return (org.checkerframework.checker.units.qual.Prefix)this.getValue("value");
        }
    }
}
