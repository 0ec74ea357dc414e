/*
 * Represents SameLen as a .NET attribute for generic parameters, carrying a string array element.
 * The string[] constructor stores it under the key value, and SameLen.value() reads the same key
 * back, cast to string[].
 */
namespace org.checkerframework.checker.index.qual
{
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.index.qual.SameLen")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class SameLenAttribute : global::ikvm.@internal.AnnotationAttributeBase, SameLen
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public SameLenAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is private, so C# usage must supply the string array, for example
        /// [SameLen(new[] { "a", "b" })].
        /// </summary>
        private SameLenAttribute() : base(global::IKVM.Runtime.ClassLiteral<SameLen>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public SameLenAttribute(string[] value) : this()
        {
            this.setValue("value", value);
        }

        /// <summary>
        /// The cast is a reference conversion on the stored object, so a null stored value comes
        /// back as null.
        /// </summary>
        string[] SameLen.value()
        {
            return (string[])this.getValue("value");
        }
    }
}
