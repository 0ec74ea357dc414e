/*
 * Makes the element-less Java annotation JacksonAnnotationsInside available as a .NET attribute,
 * which AttributeUsage limits to interfaces. Each constructor ends up binding the instance to the
 * JacksonAnnotationsInside class literal.
 */
namespace com.fasterxml.jackson.annotation
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("com.fasterxml.jackson.annotation.JacksonAnnotationsInside")]
    public sealed class JacksonAnnotationsInsideAttribute : global::ikvm.@internal.AnnotationAttributeBase, JacksonAnnotationsInside
    {
        /// <summary>
        /// This constructor is hidden from IntelliSense. The chained this() call binds the class
        /// literal first, and only then is the definition array handed to setDefinition.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public JacksonAnnotationsInsideAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public JacksonAnnotationsInsideAttribute() : base(global::IKVM.Runtime.ClassLiteral<JacksonAnnotationsInside>.Value)
        {
        }
    }
}
