// Stand-in for the annotation interfaces and enums of Jackson (jackson-annotations) as IKVM converts them:
// only the elements the attribute classes of 002_org implement, with the defaults those attributes rely on.
using IKVM.Attributes;

namespace com.fasterxml.jackson.annotation
{
    public interface JsonGetter : global::java.lang.annotation.Annotation
    {
        string value();
    }

    public interface JsonIgnore : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// Jackson defaults value() to true; this stub declares no AnnotationDefault for it.
        /// </summary>
        bool value();
    }

    public interface JsonAutoDetect : global::java.lang.annotation.Annotation
    {
        [AnnotationDefault(new object[] { (byte)101, "Lcom/fasterxml/jackson/annotation/JsonAutoDetect$Visibility;", "DEFAULT" })]
        JsonAutoDetect.Visibility getterVisibility();
        [AnnotationDefault(new object[] { (byte)101, "Lcom/fasterxml/jackson/annotation/JsonAutoDetect$Visibility;", "DEFAULT" })]
        JsonAutoDetect.Visibility isGetterVisibility();
        [AnnotationDefault(new object[] { (byte)101, "Lcom/fasterxml/jackson/annotation/JsonAutoDetect$Visibility;", "DEFAULT" })]
        JsonAutoDetect.Visibility setterVisibility();
        [AnnotationDefault(new object[] { (byte)101, "Lcom/fasterxml/jackson/annotation/JsonAutoDetect$Visibility;", "DEFAULT" })]
        JsonAutoDetect.Visibility creatorVisibility();
        [AnnotationDefault(new object[] { (byte)101, "Lcom/fasterxml/jackson/annotation/JsonAutoDetect$Visibility;", "DEFAULT" })]
        JsonAutoDetect.Visibility fieldVisibility();

        /// <summary>
        /// Jackson's Visibility also has isVisible(Member), which this stub omits; here it holds
        /// only the constants.
        /// </summary>
        public sealed class Visibility : global::java.lang.Enum
        {
            public enum __Enum { ANY, NON_PRIVATE, PROTECTED_AND_PUBLIC, PUBLIC_ONLY, NONE, DEFAULT }

            private static readonly Visibility[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new Visibility(constant));

            private Visibility(__Enum constant) : base(constant.ToString(), (int)constant) { }

            public static Visibility[] values() => (Visibility[])VALUES.Clone();
        }
    }

    public interface JsonProperty : global::java.lang.annotation.Annotation
    {
        [AnnotationDefault("")]
        string value();
        [AnnotationDefault("")]
        string @namespace();
        [AnnotationDefault(false)]
        bool @required();
        [AnnotationDefault(-1)]
        int index();
        [AnnotationDefault("")]
        string defaultValue();
        [AnnotationDefault(new object[] { (byte)101, "Lcom/fasterxml/jackson/annotation/JsonProperty$Access;", "AUTO" })]
        global::com.fasterxml.jackson.annotation.JsonProperty.Access access();

        public sealed class Access : global::java.lang.Enum
        {
            public enum __Enum { AUTO, READ_ONLY, WRITE_ONLY, READ_WRITE }

            private static readonly Access[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new Access(constant));

            private Access(__Enum constant) : base(constant.ToString(), (int)constant) { }

            public static Access[] values() => (Access[])VALUES.Clone();
        }
    }

    public interface JsonClassDescription : global::java.lang.annotation.Annotation
    {
        string value();
    }

    public interface JsonIdentityReference : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// Jackson defaults alwaysAsId() to false; no default is declared here.
        /// </summary>
        bool alwaysAsId();
    }

    public interface JacksonAnnotationsInside : global::java.lang.annotation.Annotation { }

    public interface JsonRootName : global::java.lang.annotation.Annotation
    {
        string value();
        /// <summary>
        /// Jackson defaults namespace() to an empty string; this stub declares none.
        /// </summary>
        string @namespace();
    }
}
