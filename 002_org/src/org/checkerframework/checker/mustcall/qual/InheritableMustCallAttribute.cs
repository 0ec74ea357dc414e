/*
 * Presents InheritableMustCall as a .NET attribute for type declarations, with a string array
 * element. The string[] constructor stores that array under the key value, and
 * InheritableMustCall.value() reads it back from the same key, cast to string[].
 */
namespace org.checkerframework.checker.mustcall.qual
{
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.mustcall.qual.InheritableMustCall")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    public sealed class InheritableMustCallAttribute : global::ikvm.@internal.AnnotationAttributeBase, InheritableMustCall
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public InheritableMustCallAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is public, unlike SameLen's, so [InheritableMustCall] may be written
        /// without an array, leaving nothing stored under value.
        /// </summary>
        public InheritableMustCallAttribute() : base(global::IKVM.Runtime.ClassLiteral<InheritableMustCall>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public InheritableMustCallAttribute(string[] value) : this()
        {
            this.setValue("value", value);
        }

        /// <summary>
        /// A null stored value passes through the cast as null.
        /// </summary>
        string[] InheritableMustCall.value()
        {
            return (string[])this.getValue("value");
        }
    }
}
