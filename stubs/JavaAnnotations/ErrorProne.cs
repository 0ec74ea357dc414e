// Stand-in for the annotation interfaces and enums of Error Prone (error_prone_annotations) as IKVM converts them:
// only the elements the attribute classes of 002_org implement, with the defaults those attributes rely on.
using IKVM.Attributes;

namespace com.google.errorprone.annotations
{
    public interface CheckReturnValue : global::java.lang.annotation.Annotation { }

    public interface DoNotMock : global::java.lang.annotation.Annotation
    {
        string value();
    }

    public interface Immutable : global::java.lang.annotation.Annotation
    {
        string[] containerOf();
    }
}
