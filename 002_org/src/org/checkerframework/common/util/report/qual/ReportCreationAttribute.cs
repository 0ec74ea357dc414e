/*
 * Marker attribute for ReportCreation, which has no elements. It may be placed on classes,
 * structs, enums, interfaces, delegates and constructors, but not on ordinary methods or fields.
 * It may appear once per target and is inherited.
 */
namespace org.checkerframework.common.util.report.qual
{
    [global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.common.util.report.qual.ReportCreation" })]
    [global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, Inherited = true, AllowMultiple = false)]
    public sealed class ReportCreationAttribute : global::ikvm.@internal.AnnotationAttributeBase
    , global::org.checkerframework.common.util.report.qual.ReportCreation
    {
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ReportCreationAttribute(object[] definition) : 
                this()
        {
            // Called after this() supplies the ReportCreation class literal, so the definition is
            // interpreted for that annotation type.
            this.setDefinition(definition);
        }
        
        // Public, so the attribute can be written bare on any of the targets listed above.
        public ReportCreationAttribute() : 
                base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.util.report.qual.ReportCreation>.Value)
        {
        }
    }
}
