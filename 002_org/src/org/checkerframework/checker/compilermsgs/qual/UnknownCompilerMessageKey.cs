/*
 * Exposes the marker annotation UnknownCompilerMessageKey as a .NET attribute that AttributeUsage
 * confines to generic type parameters. Since it has no elements, a definition array is the only
 * data it can receive, and that array goes to setDefinition.
 */
namespace org.checkerframework.checker.compilermsgs.qual
{
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    [global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.checker.compilermsgs.qual.UnknownCompilerMessageKey")]
    public sealed class UnknownCompilerMessageKeyAttribute : global::ikvm.@internal.AnnotationAttributeBase, UnknownCompilerMessageKey
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public UnknownCompilerMessageKeyAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This public parameterless constructor allows plain [UnknownCompilerMessageKey] usage and
        /// associates the instance with the annotation's class literal.
        /// </summary>
        public UnknownCompilerMessageKeyAttribute() : base(global::IKVM.Runtime.ClassLiteral<UnknownCompilerMessageKey>.Value)
        {
        }
    }
}
