/*
 * Marker attribute for FormatMethod, which has no elements. Its AttributeUsage allows it on
 * methods and constructors, once per target, and lets overriding members inherit it.
 */
namespace org.checkerframework.checker.formatter.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.formatter.qual.FormatMethod" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class FormatMethodAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.formatter.qual.FormatMethod
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public FormatMethodAttribute(object[] definition) : 
                this()
        {
            // The this() call runs first, so the base already holds the FormatMethod class literal
            // when the encoded definition is applied.
            this.setDefinition(definition);
        }
        
        // Public, so the attribute can be written as a bare marker, and the constructor does
        // nothing beyond naming the annotation type to the base.
        public FormatMethodAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.formatter.qual.FormatMethod>.Value)
        {
        }
    }
}
