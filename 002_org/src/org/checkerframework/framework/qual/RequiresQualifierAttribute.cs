/*
 * Represents RequiresQualifier as a .NET attribute for constructors and methods, with a string
 * array stored under expression and a single type stored under qualifier. On the .NET side the
 * type is a System.Type. The interface method for qualifier returns it as a java.lang.Class,
 * reading the same key.
 */
namespace org.checkerframework.framework.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.framework.qual.RequiresQualifier")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class RequiresQualifierAttribute : global::ikvm.@internal.AnnotationAttributeBase, RequiresQualifier
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public RequiresQualifierAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is private, so C# usage must supply both elements, as in
        /// [RequiresQualifier(new[] { "x" }, typeof(Q))].
        /// </summary>
        private RequiresQualifierAttribute() : base(global::IKVM.Runtime.ClassLiteral<RequiresQualifier>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public RequiresQualifierAttribute(string[] expression, global::System.Type qualifier) : this()
        {
            this.setValue("expression", expression);
            // The qualifier is stored under its own key, qualifier, which is separate from
            // expression, so the two elements are read back independently.
            this.setValue("qualifier", qualifier);
        }

        string[] RequiresQualifier.expression()
        {
            return (string[])this.getValue("expression");
        }

        /// <summary>
        /// The cast throws InvalidCastException if the object under qualifier is not a
        /// java.lang.Class.
        /// </summary>
        global::java.lang.Class RequiresQualifier.qualifier()
        {
            return (global::java.lang.Class)this.getValue("qualifier");
        }
    }
}
