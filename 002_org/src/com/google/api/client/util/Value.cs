/*
 * Maps the Java annotation Value onto a .NET attribute that AttributeUsage restricts to fields.
 * Its single string element is stored under the key value by the string constructor and read back,
 * cast to string, by Value.value().
 */
namespace com.google.api.client.util
{
    [global::IKVM.Attributes.ImplementsAttribute("com.google.api.client.util.Value")]
    [global::System.AttributeUsage(global::System.AttributeTargets.Field)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class ValueAttribute : global::ikvm.@internal.AnnotationAttributeBase, Value
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ValueAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// Unlike JsonRootName's, this constructor is public, so [Value] may be written with no
        /// argument, and then nothing is stored under value.
        /// </summary>
        public ValueAttribute() : base(global::IKVM.Runtime.ClassLiteral<Value>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public ValueAttribute(string value) : this()
        {
            this.setValue("value", value);
        }

        string Value.value()
        {
            return (string)this.getValue("value");
        }
    }
}
