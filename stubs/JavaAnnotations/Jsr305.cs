// Stand-in for the annotation interfaces and enums of JSR-305 (jsr305, javax.annotation) as IKVM converts them:
// only the elements the attribute classes of 002_org implement, with the defaults those attributes rely on.
using IKVM.Attributes;

namespace javax.annotation
{
    public interface CheckForSigned : global::java.lang.annotation.Annotation { }

    public interface OverridingMethodsMustInvokeSuper : global::java.lang.annotation.Annotation { }

    public interface ParametersAreNullableByDefault : global::java.lang.annotation.Annotation { }

    public interface WillClose : global::java.lang.annotation.Annotation { }

    public interface Detainted : global::java.lang.annotation.Annotation { }

    public interface WillNotClose : global::java.lang.annotation.Annotation { }

    public interface PropertyKey : global::java.lang.annotation.Annotation
    {
        [AnnotationDefault(new object[] { (byte)101, "Ljavax/annotation/meta/When;", "ALWAYS" })]
        global::javax.annotation.meta.When when();
    }

    public interface CheckForNull : global::java.lang.annotation.Annotation { }

    public interface Nonnull : global::java.lang.annotation.Annotation
    {
        [AnnotationDefault(new object[] { (byte)101, "Ljavax/annotation/meta/When;", "ALWAYS" })]
        global::javax.annotation.meta.When when();
    }

    public interface Nullable : global::java.lang.annotation.Annotation { }

    public interface ParametersAreNonnullByDefault : global::java.lang.annotation.Annotation { }
}

namespace javax.annotation.meta
{
    public interface TypeQualifier : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// JSR-305 defaults applicableTo() to Object.class; this stub declares no AnnotationDefault
        /// for it.
        /// </summary>
        global::java.lang.Class applicableTo();
    }

    public sealed class When : global::java.lang.Enum
    {
        public enum __Enum { ALWAYS, UNKNOWN, MAYBE, NEVER }

        private static readonly When[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new When(constant));

        private When(__Enum constant) : base(constant.ToString(), (int)constant) { }

        public static When[] values() => (When[])VALUES.Clone();
    }
}
