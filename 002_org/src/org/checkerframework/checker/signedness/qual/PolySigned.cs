/*
 * Declares two element-less marker attributes for generic type parameters:
 * SignedPositiveAttribute, bound to the SignedPositive annotation, and PolySignedAttribute, bound
 * to PolySigned. Each one has a public parameterless constructor that passes its own class literal
 * to the base. Each also has an array constructor that chains to it and then calls setDefinition.
 * The two classes share no state, and each instance is tied only to the interface named in its own
 * class literal.
 */
namespace org.checkerframework.checker.signedness.qual
{
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.signedness.qual.SignedPositive")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class SignedPositiveAttribute : global::ikvm.@internal.AnnotationAttributeBase, SignedPositive
    {
        /// <summary>
        /// The chained this() call binds the SignedPositive literal before setDefinition runs.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public SignedPositiveAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public SignedPositiveAttribute() : base(global::IKVM.Runtime.ClassLiteral<SignedPositive>.Value)
        {
        }
    }

    /// <summary>
    /// This attribute follows the same pattern as SignedPositiveAttribute but implements PolySigned
    /// and is bound to the PolySigned class literal.
    /// </summary>
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.signedness.qual.PolySigned")]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    public sealed class PolySignedAttribute : global::ikvm.@internal.AnnotationAttributeBase, PolySigned
    {
        /// <summary>
        /// The chained this() call binds the PolySigned literal before setDefinition applies the
        /// array.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public PolySignedAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        public PolySignedAttribute() : base(global::IKVM.Runtime.ClassLiteral<PolySigned>.Value)
        {
        }
    }
}
