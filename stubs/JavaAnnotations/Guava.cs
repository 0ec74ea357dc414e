// Stand-in for the annotation interfaces and enums of Guava (its package-private annotations) as IKVM converts them:
// only the elements the attribute classes of 002_org implement, with the defaults those attributes rely on.
using IKVM.Attributes;

namespace com.google.common.cache
{
    public interface ElementTypesAreNonnullByDefault : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.collect
{
    public interface ElementTypesAreNonnullByDefault : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.escape
{
    public interface ParametricNullness : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.eventbus
{
    public interface AllowConcurrentEvents : global::java.lang.annotation.Annotation { }

    public interface ParametricNullness : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.graph
{
    public interface ElementTypesAreNonnullByDefault : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.hash
{
    public interface ElementTypesAreNonnullByDefault : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.math
{
    public interface ParametricNullness : global::java.lang.annotation.Annotation { }
}

namespace com.google.common.util.concurrent
{
    public interface ElementTypesAreNonnullByDefault : global::java.lang.annotation.Annotation { }

    public interface ParametricNullness : global::java.lang.annotation.Annotation { }
}
