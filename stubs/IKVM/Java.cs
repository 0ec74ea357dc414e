// Stand-in for IKVM.Java's java.lang.Class, java.lang.Enum and java.lang.annotation types,
// as far as the IKVM-converted annotation attributes and their interfaces use them.
namespace java.lang
{
    /// <summary>A Java class object: one instance per .NET type (see ikvm.runtime.Util.getClassFromType).</summary>
    public sealed class Class
    {
        internal Class(Type type) { Type = type; }

        internal Type Type { get; }

        internal string getName() => Type.FullName;

        public override string ToString() => (Type.IsInterface ? "interface " : "class ") + getName();
    }

    /// <summary>Base of a converted Java enum; the constants of enum E are E.values(), mirrored by the .NET enum E.__Enum.</summary>
    public abstract class Enum
    {
        private readonly string _name;
        private readonly int _ordinal;

        protected Enum(string name, int ordinal)
        {
            _name = name;
            _ordinal = ordinal;
        }

        public string name() => _name;

        public int ordinal() => _ordinal;

        public override string ToString() => _name;
    }
}

namespace java.lang.annotation
{
    public interface Annotation
    {
    }

    // Java's meta-annotations as IKVM writes them on annotation interfaces.
    public abstract class MetaAnnotationAttribute : Attribute
    {
        protected MetaAnnotationAttribute(object[] definition) { }
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class RetentionAttribute : MetaAnnotationAttribute { public RetentionAttribute(object[] definition) : base(definition) { } }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class TargetAttribute : MetaAnnotationAttribute { public TargetAttribute(object[] definition) : base(definition) { } }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class DocumentedAttribute : MetaAnnotationAttribute { public DocumentedAttribute(object[] definition) : base(definition) { } }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class RepeatableAttribute : MetaAnnotationAttribute { public RepeatableAttribute(object[] definition) : base(definition) { } }
}
