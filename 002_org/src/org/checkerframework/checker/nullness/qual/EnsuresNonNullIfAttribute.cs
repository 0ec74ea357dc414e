/*
 * Exposes EnsuresNonNullIf as a .NET attribute for constructors and methods, with two elements: a
 * string array stored under expression and a bool stored under result. The explicit interface
 * methods read each element back under the same key. The string array comes back as a cast
 * reference, and the bool is read through the typed getBooleanValue accessor.
 */
namespace org.checkerframework.checker.nullness.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.nullness.qual.EnsuresNonNullIf")]
    [global::System.AttributeUsage(global::System.AttributeTargets.Constructor|global::System.AttributeTargets.Method)]
    public sealed class EnsuresNonNullIfAttribute : global::ikvm.@internal.AnnotationAttributeBase, EnsuresNonNullIf
    {
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public EnsuresNonNullIfAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is private, so C# usage must give both elements, as in
        /// [EnsuresNonNullIf(new[] { "x" }, true)].
        /// </summary>
        private EnsuresNonNullIfAttribute() : base(global::IKVM.Runtime.ClassLiteral<EnsuresNonNullIf>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava]
        public EnsuresNonNullIfAttribute(string[] expression, bool result) : this()
        {
            this.setValue("expression", expression);
            // The bool parameter is passed to setValue, which takes an object, so it is boxed.
            this.setValue("result", result);
        }

        string[] EnsuresNonNullIf.expression()
        {
            return (string[])this.getValue("expression");
        }

        /// <summary>
        /// The value comes back through getBooleanValue rather than a cast on getValue.
        /// </summary>
        bool EnsuresNonNullIf.result()
        {
            return this.getBooleanValue("result");
        }
    }
}
