/*
 * Presents JsonRootName as a .NET attribute for classes, structs, enums, interfaces and delegates,
 * holding a string value and an optional namespace. Constructors and the namespace setter store
 * each element by key with setValue. The explicit interface methods read them back with getValue
 * under the same keys, so renaming a key in one place means renaming it in the other.
 */
namespace com.fasterxml.jackson.annotation
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("com.fasterxml.jackson.annotation.JsonRootName")]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    public sealed class JsonRootNameAttribute : global::ikvm.@internal.AnnotationAttributeBase, JsonRootName
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public JsonRootNameAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is private, so C# attribute syntax has to pass either the value string
        /// or a definition array.
        /// </summary>
        private JsonRootNameAttribute() : base(global::IKVM.Runtime.ClassLiteral<JsonRootName>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public JsonRootNameAttribute(string value) : this()
        {
            this.setValue("value", value);
        }

        string JsonRootName.value()
        {
            return (string)this.getValue("value");
        }

        /// <summary>
        /// Returns whatever was stored under the namespace key, cast to string.
        /// </summary>
        string JsonRootName.@namespace()
        {
            return (string)this.getValue("namespace");
        }

        /// <summary>
        /// The property is write-only, so it serves as a named argument, as in [JsonRootName("a",
        /// namespace = "b")]. Reads go through JsonRootName.@namespace().
        /// </summary>
        [global::IKVM.Attributes.HideFromJava]
        public string @namespace
        {
            [global::IKVM.Attributes.HideFromJava]
            set
            {
                this.setValue("namespace", value);
            }
        }
    }
}
