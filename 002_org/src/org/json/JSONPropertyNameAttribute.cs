/*
 * Maps JSONPropertyName onto a .NET attribute that AttributeUsage limits to methods, with one
 * string element. The string constructor stores it under the key value, and
 * JSONPropertyName.value() reads that key back, cast to string.
 */
namespace org.json
{
    [global::IKVM.Attributes.ImplementsAttribute("org.json.JSONPropertyName")]
    [global::System.AttributeUsage(global::System.AttributeTargets.Method)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class JSONPropertyNameAttribute : global::ikvm.@internal.AnnotationAttributeBase, JSONPropertyName
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public JSONPropertyNameAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is private, so C# usage has to name the property, as in
        /// [JSONPropertyName("id")], or pass a definition array.
        /// </summary>
        private JSONPropertyNameAttribute() : base(global::IKVM.Runtime.ClassLiteral<JSONPropertyName>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public JSONPropertyNameAttribute(string value) : this()
        {
            this.setValue("value", value);
        }

        string JSONPropertyName.value()
        {
            return (string)this.getValue("value");
        }
    }
}
