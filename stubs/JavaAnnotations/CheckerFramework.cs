// Stand-in for the annotation interfaces and enums of the Checker Framework (checker-qual) as IKVM converts them:
// only the elements the attribute classes of 002_org implement, with the defaults those attributes rely on.
using IKVM.Attributes;

namespace org.checkerframework.checker.builder.qual
{
    public interface CalledMethods : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// checker-qual defaults value() to an empty array; this stub declares no default for it.
        /// </summary>
        string[] value();
    }
}

namespace org.checkerframework.checker.compilermsgs.qual
{
    public interface CompilerMessageKey : global::java.lang.annotation.Annotation { }

    public interface UnknownCompilerMessageKey : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.fenum.qual
{
    public interface AwtCursorType : global::java.lang.annotation.Annotation { }

    public interface AwtFlowLayout : global::java.lang.annotation.Annotation { }

    public interface AwtColorSpace : global::java.lang.annotation.Annotation { }

    public interface SwingElementOrientation : global::java.lang.annotation.Annotation { }

    public interface SwingTextOrientation : global::java.lang.annotation.Annotation { }

    public interface SwingHorizontalOrientation : global::java.lang.annotation.Annotation { }

    public interface FenumBottom : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.formatter.qual
{
    public interface Format : global::java.lang.annotation.Annotation
    {
        ConversionCategory[] value();
    }

    public interface FormatMethod : global::java.lang.annotation.Annotation { }

    /// <summary>
    /// checker-qual's enum also gives each constant its accepted Java types and conversion
    /// characters, with helpers such as fromConversionChar, intersect and union; this stub keeps
    /// only the name and ordinal.
    /// </summary>
    public sealed class ConversionCategory : global::java.lang.Enum
    {
        public enum __Enum { GENERAL, CHAR, INT, FLOAT, TIME, CHAR_AND_INT, INT_AND_TIME, NULL, UNUSED }

        private static readonly ConversionCategory[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new ConversionCategory(constant));

        private ConversionCategory(__Enum constant) : base(constant.ToString(), (int)constant) { }

        public static ConversionCategory[] values() => (ConversionCategory[])VALUES.Clone();
    }
}

namespace org.checkerframework.checker.guieffect.qual
{
    public interface PolyUIType : global::java.lang.annotation.Annotation { }

    public interface UI : global::java.lang.annotation.Annotation { }

    public interface UIType : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.i18n.qual
{
    public interface LocalizableKeyBottom : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.i18nformatter.qual
{
    public interface I18nFormat : global::java.lang.annotation.Annotation
    {
        global::org.checkerframework.checker.i18nformatter.qual.I18nConversionCategory[] value();
    }

    public interface I18nInvalidFormat : global::java.lang.annotation.Annotation
    {
        string value();
    }

    public interface I18nChecksFormat : global::java.lang.annotation.Annotation { }

    /// <summary>
    /// Besides name and ordinal, checker-qual's enum holds each constant's accepted types and
    /// format strings and offers intersect and union; none of that exists in this stub.
    /// </summary>
    public sealed class I18nConversionCategory : global::java.lang.Enum
    {
        public enum __Enum { UNUSED, GENERAL, DATE, NUMBER }

        private static readonly I18nConversionCategory[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new I18nConversionCategory(constant));

        private I18nConversionCategory(__Enum constant) : base(constant.ToString(), (int)constant) { }

        public static I18nConversionCategory[] values() => (I18nConversionCategory[])VALUES.Clone();
    }
}

namespace org.checkerframework.checker.index.qual
{
    public interface NonNegative : global::java.lang.annotation.Annotation { }

    public interface SearchIndexUnknown : global::java.lang.annotation.Annotation { }

    public interface LengthOf : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface UpperBoundUnknown : global::java.lang.annotation.Annotation { }

    public interface EnsuresLTLengthOfIf : global::java.lang.annotation.Annotation
    {
        string[] expression();
        bool result();
        string[] targetValue();
        /// <summary>
        /// checker-qual defaults offset() to an empty array; this stub declares no default for it.
        /// </summary>
        string[] offset();
    }

    public interface IndexFor : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface SubstringIndexUnknown : global::java.lang.annotation.Annotation { }

    public interface LTOMLengthOf : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface PolyLowerBound : global::java.lang.annotation.Annotation { }

    public interface PolySameLen : global::java.lang.annotation.Annotation { }

    public interface SameLenUnknown : global::java.lang.annotation.Annotation { }

    public interface UpperBoundBottom : global::java.lang.annotation.Annotation { }

    public interface LowerBoundUnknown : global::java.lang.annotation.Annotation { }

    public interface SameLen : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface GTENegativeOne : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.interning.qual
{
    public interface Interned : global::java.lang.annotation.Annotation { }

    public interface InternMethod : global::java.lang.annotation.Annotation { }

    public interface CompareToMethod : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.@lock.qual
{
    public interface NewObject : global::java.lang.annotation.Annotation { }

    public interface LockingFree : global::java.lang.annotation.Annotation { }

    public interface ReleasesNoLocks : global::java.lang.annotation.Annotation { }

    public interface GuardedByBottom : global::java.lang.annotation.Annotation { }

    public interface Holding : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface MayReleaseLocks : global::java.lang.annotation.Annotation { }

    public interface EnsuresLockHeldIf : global::java.lang.annotation.Annotation
    {
        string[] expression();
        bool result();
    }
}

namespace org.checkerframework.checker.mustcall.qual
{
    public interface MustCallUnknown : global::java.lang.annotation.Annotation { }

    public interface PolyMustCall : global::java.lang.annotation.Annotation { }

    public interface MustCall : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// value() defaults to an empty array in checker-qual; no default is declared in this stub.
        /// </summary>
        string[] value();
    }

    public interface NotOwning : global::java.lang.annotation.Annotation { }

    public interface InheritableMustCall : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// As with MustCall, checker-qual defaults value() to an empty array, which this stub
        /// leaves undeclared.
        /// </summary>
        string[] value();
    }
}

namespace org.checkerframework.checker.nullness.qual
{
    public interface EnsuresKeyForIf : global::java.lang.annotation.Annotation
    {
        bool result();
        string[] expression();
        string[] map();
    }

    public interface AssertNonNullIfNonNull : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface KeyForBottom : global::java.lang.annotation.Annotation { }

    public interface PolyKeyFor : global::java.lang.annotation.Annotation { }

    public interface EnsuresNonNullIf : global::java.lang.annotation.Annotation
    {
        string[] expression();
        bool result();
    }

    public interface PolyNull : global::java.lang.annotation.Annotation { }

    public interface RequiresNonNull : global::java.lang.annotation.Annotation
    {
        string[] value();
    }
}

namespace org.checkerframework.checker.optional.qual
{
    public interface OptionalBottom : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.propkey.qual
{
    public interface UnknownPropertyKey : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.regex.qual
{
    public interface UnknownRegex : global::java.lang.annotation.Annotation { }

    public interface Regex : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// checker-qual defaults value(), the group count, to 0; this stub declares no default.
        /// </summary>
        int value();
    }
}

namespace org.checkerframework.checker.signature.qual
{
    public interface BinaryNameOrPrimitiveType : global::java.lang.annotation.Annotation { }

    public interface PrimitiveType : global::java.lang.annotation.Annotation { }

    public interface BinaryName : global::java.lang.annotation.Annotation { }

    public interface FqBinaryName : global::java.lang.annotation.Annotation { }

    public interface PolySignature : global::java.lang.annotation.Annotation { }

    public interface InternalForm : global::java.lang.annotation.Annotation { }

    public interface MethodDescriptor : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.signedness.qual
{
    public interface SignednessBottom : global::java.lang.annotation.Annotation { }

    public interface SignedPositiveFromUnsigned : global::java.lang.annotation.Annotation { }

    public interface SignedPositive : global::java.lang.annotation.Annotation { }

    public interface PolySigned : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.tainting.qual
{
    public interface PolyTainted : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.checker.units.qual
{
    public interface Angle : global::java.lang.annotation.Annotation { }

    public interface Area : global::java.lang.annotation.Annotation { }

    public interface m3 : global::java.lang.annotation.Annotation { }

    public interface Luminance : global::java.lang.annotation.Annotation { }

    public interface Time : global::java.lang.annotation.Annotation { }

    public interface kN : global::java.lang.annotation.Annotation { }

    public interface kmPERh : global::java.lang.annotation.Annotation { }

    public interface Length : global::java.lang.annotation.Annotation { }

    public interface mPERs : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// checker-qual defaults value() to Prefix.one; no default is declared in this stub.
        /// </summary>
        global::org.checkerframework.checker.units.qual.Prefix value();
    }

    public interface radians : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// As for mPERs, the Prefix.one default that checker-qual declares is missing here.
        /// </summary>
        global::org.checkerframework.checker.units.qual.Prefix value();
    }

    /// <summary>
    /// Constants are reached here only through values(); the IKVM-converted enum also exposes each
    /// constant as a static member and has valueOf.
    /// </summary>
    public sealed class Prefix : global::java.lang.Enum
    {
        public enum __Enum { yotta, zetta, exa, peta, tera, giga, mega, kilo, hecto, deka, one, deci, centi, milli, micro, nano, pico, femto, atto, zepto, yocto }

        private static readonly Prefix[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new Prefix(constant));

        private Prefix(__Enum constant) : base(constant.ToString(), (int)constant) { }

        public static Prefix[] values() => (Prefix[])VALUES.Clone();
    }
}

namespace org.checkerframework.common.aliasing.qual
{
    public interface LeakedToResult : global::java.lang.annotation.Annotation { }

    public interface Unique : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.common.initializedfields.qual
{
    public interface InitializedFieldsBottom : global::java.lang.annotation.Annotation { }

    public interface EnsuresInitializedFields : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// checker-qual defaults value() to {"this"}; this stub declares no default for it.
        /// </summary>
        string[] value();
        string[] fields();
    }
}

namespace org.checkerframework.common.reflection.qual
{
    public interface Invoke : global::java.lang.annotation.Annotation { }

    public interface MethodVal : global::java.lang.annotation.Annotation
    {
        string[] className();
        string[] methodName();
        int[] @params();
    }

    public interface ClassVal : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface ClassValBottom : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.common.util.report.qual
{
    public interface ReportCall : global::java.lang.annotation.Annotation { }

    public interface ReportOverride : global::java.lang.annotation.Annotation { }

    public interface ReportReadWrite : global::java.lang.annotation.Annotation { }

    public interface ReportUse : global::java.lang.annotation.Annotation { }

    public interface ReportCreation : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.common.value.qual
{
    public interface DoubleVal : global::java.lang.annotation.Annotation
    {
        double[] value();
    }

    public interface UnknownVal : global::java.lang.annotation.Annotation { }

    public interface StringVal : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface EnumVal : global::java.lang.annotation.Annotation
    {
        string[] value();
    }

    public interface MinLen : global::java.lang.annotation.Annotation
    {
        /// <summary>
        /// checker-qual defaults value() to 0; this stub declares no default, so MinLen here has no
        /// interface default.
        /// </summary>
        int value();
    }
}

namespace org.checkerframework.dataflow.qual
{
    public interface Deterministic : global::java.lang.annotation.Annotation { }

    public interface SideEffectFree : global::java.lang.annotation.Annotation { }
}

namespace org.checkerframework.framework.qual
{
    public interface MonotonicQualifier : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class value();
    }

    public interface NoQualifierParameter : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class[] value();
    }

    public interface FieldInvariant : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class[] qualifier();
        string[] @field();
    }

    public interface FromStubFile : global::java.lang.annotation.Annotation { }

    public interface DefaultQualifierForUse : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class[] value();
    }

    public interface NoDefaultQualifierForUse : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class[] value();
    }

    public interface Unused : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class @when();
    }

    public interface PreconditionAnnotation : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class qualifier();
    }

    public interface SubtypeOf : global::java.lang.annotation.Annotation
    {
        global::java.lang.Class[] value();
    }

    public interface TargetLocations : global::java.lang.annotation.Annotation
    {
        global::org.checkerframework.framework.qual.TypeUseLocation[] value();
    }

    public sealed class TypeUseLocation : global::java.lang.Enum
    {
        public enum __Enum { FIELD, LOCAL_VARIABLE, RESOURCE_VARIABLE, EXCEPTION_PARAMETER, RECEIVER, PARAMETER, RETURN, CONSTRUCTOR_RESULT, LOWER_BOUND, EXPLICIT_LOWER_BOUND, IMPLICIT_LOWER_BOUND, UPPER_BOUND, EXPLICIT_UPPER_BOUND, IMPLICIT_UPPER_BOUND, OTHERWISE, ALL }

        private static readonly TypeUseLocation[] VALUES = System.Array.ConvertAll(System.Enum.GetValues<__Enum>(), constant => new TypeUseLocation(constant));

        private TypeUseLocation(__Enum constant) : base(constant.ToString(), (int)constant) { }

        public static TypeUseLocation[] values() => (TypeUseLocation[])VALUES.Clone();
    }

    // Meta-annotations of the Checker Framework that the converted interfaces of 002 carry.
    public interface InheritedAnnotation : global::java.lang.annotation.Annotation { }

    public interface JavaExpression : global::java.lang.annotation.Annotation { }

    public sealed class InheritedAnnotationAttribute : global::ikvm.@internal.AnnotationAttributeBase, InheritedAnnotation
    {
        public InheritedAnnotationAttribute(object[] definition) : base(global::IKVM.Runtime.ClassLiteral<InheritedAnnotation>.Value) { setDefinition(definition); }
    }

    public sealed class JavaExpressionAttribute : global::ikvm.@internal.AnnotationAttributeBase, JavaExpression
    {
        public JavaExpressionAttribute(object[] definition) : base(global::IKVM.Runtime.ClassLiteral<JavaExpression>.Value) { setDefinition(definition); }
    }
}
