/*
 * Represents EnumVal as a .NET attribute on generic parameters, carrying a string array. The
 * string[] constructor stores the array under the key value, and EnumVal.value() reads that key
 * back, cast to string[].
 */
namespace org.checkerframework.common.value.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.common.value.qual.EnumVal")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class EnumValAttribute : global::ikvm.@internal.AnnotationAttributeBase, EnumVal
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public EnumValAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is private, so C# attribute syntax must provide the names, for example
        /// [EnumVal(new[] { "A", "B" })].
        /// </summary>
        private EnumValAttribute() : base(global::IKVM.Runtime.ClassLiteral<EnumVal>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public EnumValAttribute(string[] value) : this()
        {
            this.setValue("value", value);
        }

        /// <summary>
        /// A null stored value passes through the cast as null.
        /// </summary>
        string[] EnumVal.value()
        {
            return (string[])this.getValue("value");
        }
    }
}
