/*
 * Wraps the marker annotation SwingHorizontalOrientation as a .NET attribute allowed only on
 * generic type parameters. Both constructors lead to the same base call, which carries the
 * SwingHorizontalOrientation class literal.
 */
namespace org.checkerframework.checker.fenum.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.fenum.qual.SwingHorizontalOrientation")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class SwingHorizontalOrientationAttribute : global::ikvm.@internal.AnnotationAttributeBase, SwingHorizontalOrientation
    {
        /// <summary>
        /// This constructor is hidden from IntelliSense. It runs the parameterless constructor
        /// first, so the class literal is set before setDefinition applies the array.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public SwingHorizontalOrientationAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public SwingHorizontalOrientationAttribute() : base(global::IKVM.Runtime.ClassLiteral<SwingHorizontalOrientation>.Value)
        {
        }
    }
}
