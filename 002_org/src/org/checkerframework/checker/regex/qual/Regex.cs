/*
 * Maps the Regex annotation onto a .NET attribute for generic parameters, with one int element.
 * The int constructor stores it under the key value, and Regex.value() returns it through
 * getIntValue.
 */
namespace org.checkerframework.checker.regex.qual
{
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.regex.qual.Regex")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class RegexAttribute : global::ikvm.@internal.AnnotationAttributeBase, Regex
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public RegexAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is public, so [Regex] can be written without a number, and then no
        /// value is stored.
        /// </summary>
        public RegexAttribute() : base(global::IKVM.Runtime.ClassLiteral<Regex>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public RegexAttribute(int value) : this()
        {
            // The int is boxed when it is passed to setValue, so reads go through getIntValue
            // rather than a direct cast.
            this.setValue("value", value);
        }

        int Regex.value()
        {
            return this.getIntValue("value");
        }
    }
}
