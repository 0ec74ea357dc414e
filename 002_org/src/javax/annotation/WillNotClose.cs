/*
 * Wraps the marker annotation WillNotClose as an element-less .NET attribute. It declares no
 * AttributeUsage, so any target is accepted, and construction does nothing beyond binding the
 * WillNotClose class literal.
 */
namespace javax.annotation
{
    [global::IKVM.Attributes.ImplementsAttribute("javax.annotation.WillNotClose")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class WillNotCloseAttribute : global::ikvm.@internal.AnnotationAttributeBase, WillNotClose
    {
        /// <summary>
        /// The chained this() call binds the class literal before setDefinition receives the array.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public WillNotCloseAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public WillNotCloseAttribute() : base(global::IKVM.Runtime.ClassLiteral<WillNotClose>.Value)
        {
        }
    }
}
