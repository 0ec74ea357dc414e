// Stand-in for the annotation interfaces and enums of single annotations of logback, cisd base, google-api-client, minio, org.json and commons-lang3 as IKVM converts them:
// only the elements the attribute classes of 002_org implement, with the defaults those attributes rely on.
using IKVM.Attributes;

namespace ch.qos.logback.core.joran.spi
{
    public interface DefaultClass : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class value();
    }
}

namespace ch.systemsx.cisd.@base.annotation
{
    public interface JsonObject : global::java.lang.annotation.Annotation
    {
        string value();
    }
}

namespace com.google.api.client.util
{
    public interface Value : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// value() has no default here, unlike in google-api-client.
        /// </summary>
        string value();
    }
}

namespace io.minio.http
{
    public interface Header : global::java.lang.annotation.Annotation
    {
        string value();
        string setter();
    }
}

namespace org.apache.commons.lang3.builder
{
    public interface HashCodeExclude : global::java.lang.annotation.Annotation { }

    public interface ToStringSummary : global::java.lang.annotation.Annotation { }
}

namespace org.json
{
    public interface JSONPropertyName : global::java.lang.annotation.Annotation
    {
        string value();
    }
}
