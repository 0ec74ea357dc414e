/*
 * Exposes the PreconditionAnnotation annotation, with its single qualifier element, as an
 * attribute allowed only on interfaces. A .NET Type passed to the one-argument constructor is
 * stored under "qualifier". The Java-side qualifier() reads that entry and casts it to
 * java.lang.Class.
 */
namespace org.checkerframework.framework.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.framework.qual.PreconditionAnnotation" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Interface, Inherited = true, AllowMultiple = false)]
    public sealed class PreconditionAnnotationAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::org.checkerframework.framework.qual.PreconditionAnnotation
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public PreconditionAnnotationAttribute(object[] definition) : 
                this()
        {
            this.setDefinition(definition);
        }
        
        // Private, so the attribute can't be used without a qualifier. It only supplies the class
        // literal that the other constructors chain through.
        private PreconditionAnnotationAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.PreconditionAnnotation>.Value)
        {
        }

        [global::IKVM.Attributes.HideFromJava()]
        public PreconditionAnnotationAttribute(global::System.Type qualifier) : 
                this()
        {
            // The key "qualifier" must match the one read in qualifier() below.
            this.setValue("qualifier", qualifier);
        }

        java.lang.Class org.checkerframework.framework.qual.PreconditionAnnotation.qualifier()
        {
            // The cast yields null if nothing was stored, and it throws InvalidCastException if
            // the stored object isn't a java.lang.Class.
            return (java.lang.Class)this.getValue("qualifier");
        }
    }
}
