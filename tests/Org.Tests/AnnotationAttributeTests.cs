/*
 * Checks that the .NET attribute classes made from Java annotations can be cast to the Java
 * annotation interface and answer its element methods. Values come from attributes applied in code
 * and read back by reflection, from constructors and object initializers, and from object[]
 * definition arrays. Elements left unset return the annotation's default. Java enums come back as
 * enum objects whose name() gives the constant, and classes come back as IKVM class literals.
 */
using System.Reflection;
using com.fasterxml.jackson.annotation;
using com.google.errorprone.annotations;
using io.minio.http;
using javax.annotation;
using org.checkerframework.checker.mustcall.qual;
using org.checkerframework.checker.nullness.qual;
using org.checkerframework.checker.units.qual;
using org.checkerframework.framework.qual;

namespace Org.Tests;

// The converted Java annotations carry their values as .NET attributes and give them back through their Java interfaces.
public class AnnotationAttributeTests
{
    /// <summary>
    /// Attributes are applied on a type, a generic parameter, a field, a method and a parameter,
    /// and each is read back in the first test.
    /// </summary>
    [JsonAutoDetect, DoNotMock("use a real slide")]
    private sealed class Annotated<[radians(Prefix.__Enum.kilo)] T>
    {
        [JsonProperty("name"), Header("x-amz-meta-name")] public string Name;

        [EnsuresNonNullIf(new[] { "Name" }, true)]
        public bool HasName() => Name != null;

        public void Read([Nonnull] string path) { }
    }

    [Fact]
    public void AppliedAttributesGiveTheirValuesAndDefaultsThroughTheirInterfaces()
    {
        Type type = typeof(Annotated<>);
        FieldInfo name = type.GetField("Name");

        // The kilo prefix is read from the attribute on the generic parameter T, not from the
        // type.
        Assert.Equal("kilo", ((radians)type.GetGenericArguments()[0].GetCustomAttribute<radiansAttribute>()).value().name());
        EnsuresNonNullIf ensures = type.GetMethod("HasName").GetCustomAttribute<EnsuresNonNullIfAttribute>();
        Assert.Equal(new[] { "Name" }, ensures.expression());
        Assert.True(ensures.result());
        JsonProperty property = name.GetCustomAttribute<JsonPropertyAttribute>();
        Assert.Equal("name", property.value());
        // index and access are not set on Name, so they give their defaults of -1 and AUTO.
        Assert.Equal(-1, property.index());
        Assert.Equal("AUTO", property.access().name());
        Assert.Equal("x-amz-meta-name", ((Header)name.GetCustomAttribute<HeaderAttribute>()).value());
        // JsonAutoDetect is applied with no arguments, so fieldVisibility returns its default.
        Assert.Equal("DEFAULT", ((JsonAutoDetect)type.GetCustomAttribute<JsonAutoDetectAttribute>()).fieldVisibility().name());
        Assert.Equal("use a real slide", ((DoNotMock)type.GetCustomAttribute<DoNotMockAttribute>()).value());
        // Nonnull sets no when, so the default ALWAYS comes back.
        Assert.Equal("ALWAYS", ((Nonnull)type.GetMethod("Read").GetParameters()[0].GetCustomAttribute<NonnullAttribute>()).when().name());
    }

    [Fact]
    public void ElementsSetInCodeComeBackAsJavaValues()
    {
        // Named arguments take the .NET enum form (__Enum), and the interface methods return the
        // Java enum object.
        var property = new JsonPropertyAttribute("id") { index = 3, access = JsonProperty.Access.__Enum.READ_ONLY };
        Assert.Equal(3, ((JsonProperty)property).index());
        // Same instance as values()[1], so access() returns the shared constant itself.
        Assert.Same(JsonProperty.Access.values()[1], ((JsonProperty)property).access());
        var detect = new JsonAutoDetectAttribute { fieldVisibility = JsonAutoDetect.Visibility.__Enum.ANY };
        // Read as an attribute property, the value stays an __Enum. getterVisibility is never set,
        // so it reads DEFAULT.
        Assert.Equal(JsonAutoDetect.Visibility.__Enum.ANY, detect.fieldVisibility);
        Assert.Equal(JsonAutoDetect.Visibility.__Enum.DEFAULT, detect.getterVisibility);

        TargetLocations locations = new TargetLocationsAttribute(new[] { TypeUseLocation.__Enum.FIELD, TypeUseLocation.__Enum.RETURN });
        Assert.Equal(new[] { "FIELD", "RETURN" }, locations.value().Select(location => location.name()));
        ch.qos.logback.core.joran.spi.DefaultClass defaultClass = new ch.qos.logback.core.joran.spi.DefaultClassAttribute(typeof(string));
        // typeof(string) comes back as the single class literal held for string.
        Assert.Same(IKVM.Runtime.ClassLiteral<string>.Value, defaultClass.value());
        Immutable immutable = new ImmutableAttribute { containerOf = new[] { "T" } };
        Assert.Equal(new[] { "T" }, immutable.containerOf());
    }

    [Fact]
    public void DefinitionArraysDecodeArraysEnumsClassesAndNestedAnnotations()
    {
        // A definition array is a leading tag byte, the annotation's descriptor, then element
        // name/value pairs. A value that is itself an object[] starts with its own tag byte; here
        // the one holding "a" and "b" comes back as the string array.
        org.checkerframework.checker.index.qual.SameLen sameLen = new org.checkerframework.checker.index.qual.SameLenAttribute(new object[]
            { (byte)64, "Lorg/checkerframework/checker/index/qual/SameLen;", "value", new object[] { (byte)91, "a", "b" } });
        Assert.Equal(new[] { "a", "b" }, sameLen.value());
        // The nested enum array gives the Prefix descriptor and the constant name milli, which
        // value() returns as that enum.
        mPERs speed = new mPERsAttribute(new object[]
            { (byte)64, "Lorg/checkerframework/checker/units/qual/mPERs;", "value", new object[] { (byte)101, "Lorg/checkerframework/checker/units/qual/Prefix;", "milli" } });
        Assert.Equal("milli", speed.value().name());
        // The class value names the nested type with a .NET assembly-qualified name using '+'
        // instead of a descriptor using '$', and it still resolves to the List class literal.
        MonotonicQualifier monotonic = new MonotonicQualifierAttribute(new object[] { (byte)64, "Lorg/checkerframework/framework/qual/MonotonicQualifier;", "value",
            new object[] { (byte)99, "Lorg/checkerframework/checker/mustcall/qual/CreatesMustCallFor+List, bioformats_package, Version=8/5/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;" } });
        Assert.Same(IKVM.Runtime.ClassLiteral<CreatesMustCallFor.List>.Value, monotonic.value());

        // Nested annotation values use the same tag and layout as the outer definition.
        CreatesMustCallFor.List list = new CreatesMustCallFor.ListAttribute(new object[]
        {
            (byte)64, "Lorg/checkerframework/checker/mustcall/qual/CreatesMustCallFor$List;", "value", new object[]
            {
                (byte)91,
                new object[] { (byte)64, "Lorg/checkerframework/checker/mustcall/qual/CreatesMustCallFor;", "value", "this.stream" },
                new object[] { (byte)64, "Lorg/checkerframework/checker/mustcall/qual/CreatesMustCallFor;" },
            }
        });
        // The second nested annotation sets no value, so it reports its default "this".
        Assert.Equal(new[] { "this.stream", "this" }, list.value().Select(creates => creates.value()));
    }
}
