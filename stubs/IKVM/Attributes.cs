// Stand-in for IKVM.Runtime's IKVM.Attributes: the metadata attributes IKVM writes on converted Java types.
// They only carry what IKVM records; nothing here reads them back.
namespace IKVM.Attributes
{
    [Flags]
    public enum Modifiers : ushort
    {
        Public = 0x0001,
        Private = 0x0002,
        Static = 0x0008,
        Final = 0x0010,
        Interface = 0x0200,
        Abstract = 0x0400,
        Annotation = 0x2000,
    }

    [Flags]
    public enum HideFromJavaFlags
    {
        Reflection = 1,
        StackWalk = 2,
        StackTrace = 4,
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ModifiersAttribute : Attribute
    {
        /// <summary>
        /// This stub ignores the modifiers, while IKVM's ModifiersAttribute stores them for
        /// reflection.
        /// </summary>
        public ModifiersAttribute(Modifiers modifiers) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ImplementsAttribute : Attribute
    {
        public ImplementsAttribute(string[] interfaces) { }
        public ImplementsAttribute(string @interface) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class HideFromJavaAttribute : Attribute
    {
        public HideFromJavaAttribute() { }
        public HideFromJavaAttribute(HideFromJavaFlags flags) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NameSigAttribute : Attribute
    {
        public NameSigAttribute(string name, string sig) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class LineNumberTableAttribute : Attribute
    {
        public LineNumberTableAttribute(ushort lineNumber) { }
        public LineNumberTableAttribute(byte[] table) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class SignatureAttribute : Attribute
    {
        public SignatureAttribute(string signature) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class InnerClassAttribute : Attribute
    {
        public InnerClassAttribute(string innerClassName, Modifiers modifiers) { }
    }

    /// <summary>Names the .NET attribute class that stands for a Java annotation interface.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class AnnotationAttributeAttribute : Attribute
    {
        public AnnotationAttributeAttribute(string attributeType) { }
    }

    /// <summary>Default value of an annotation element, in IKVM's definition encoding (read by AnnotationAttributeBase.getValue).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AnnotationDefaultAttribute : Attribute
    {
        public AnnotationDefaultAttribute(object defaultValue) { Value = defaultValue; }
        public object Value { get; }
    }
}
