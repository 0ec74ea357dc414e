/*
 * Exposes DefaultQualifierForUse as a .NET attribute for type declarations, with one array
 * element. On the .NET side the array is built from System.Type values, while the Java-facing
 * interface method returns java.lang.Class values. Both sides use the key value for the stored
 * array.
 */
namespace org.checkerframework.framework.qual
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    [global::IKVM.Attributes.ImplementsAttribute("org.checkerframework.framework.qual.DefaultQualifierForUse")]
    [global::IKVM.Attributes.ModifiersAttribute(global::IKVM.Attributes.Modifiers.Annotation|global::IKVM.Attributes.Modifiers.Public|global::IKVM.Attributes.Modifiers.Interface)]
    public sealed class DefaultQualifierForUseAttribute : global::ikvm.@internal.AnnotationAttributeBase, DefaultQualifierForUse
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public DefaultQualifierForUseAttribute(object[] definition) : this()
        {
            this.setDefinition(definition);
        }

        /// <summary>
        /// This constructor is public, so [DefaultQualifierForUse] can appear without types, and
        /// nothing is then stored under value.
        /// </summary>
        public DefaultQualifierForUseAttribute() : base(global::IKVM.Runtime.ClassLiteral<DefaultQualifierForUse>.Value)
        {
        }

        /// <summary>
        /// C# attribute syntax takes types as typeof expressions, so this constructor accepts a
        /// System.Type array, for example new[] { typeof(A) }. The constructor is hidden from the
        /// Java view.
        /// </summary>
        [global::IKVM.Attributes.HideFromJava]
        public DefaultQualifierForUseAttribute(global::System.Type[] value) : this()
        {
            this.setValue("value", value);
        }

        /// <summary>
        /// The stored object is cast to java.lang.Class[], and that cast throws
        /// InvalidCastException if the stored object is not a Class array.
        /// </summary>
        global::java.lang.Class[] DefaultQualifierForUse.value()
        {
            return (global::java.lang.Class[])this.getValue("value");
        }
    }
}
