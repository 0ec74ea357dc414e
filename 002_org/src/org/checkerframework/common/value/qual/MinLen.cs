/*
 * Presents MinLen as a .NET attribute for generic parameters with one int element. The int
 * constructor stores it under the key value, and MinLen.value() reads it through getIntValue.
 */
namespace org.checkerframework.common.value.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.common.value.qual.MinLen")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class MinLenAttribute : global::ikvm.@internal.AnnotationAttributeBase, MinLen
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public MinLenAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is public, so [MinLen] can be written without a number, in which case
        /// nothing is stored under value.
        /// </summary>
        public MinLenAttribute() : base(global::IKVM.Runtime.ClassLiteral<MinLen>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public MinLenAttribute(int value) : this()
        {
            // The int is boxed into an object for setValue, which is why the read side uses
            // getIntValue.
            this.setValue("value", value);
        }

        int MinLen.value()
        {
            return this.getIntValue("value");
        }
    }
}
