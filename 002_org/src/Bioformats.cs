/*
 * Lets .NET custom attributes stand for Java annotation types through IKVM. Each sealed class
 * derives from AnnotationAttributeBase, implements one annotation interface, and passes that
 * interface's class literal to the base, so an instance reports which annotation it represents.
 * Element values arrive in one of two ways. The object[] definition constructor hands the whole
 * encoded definition to setDefinition, while typed constructors store each element with setValue
 * under its element name. The explicit interface methods read those same names back with getValue
 * or getBooleanValue and cast the result, so the string keys written and read must match.
 * CreatesMustCallFor is also declared here as a repeatable annotation interface, with a nested
 * List container that holds the repeated instances.
 */
using System;

using System.ComponentModel;

using IKVM.Attributes;

using IKVM.Runtime;

using com.google.common.eventbus;

using com.google.common.math;

using javax.annotation;

using org.apache.commons.lang3.builder;

using org.checkerframework.checker.compilermsgs.qual;

using org.checkerframework.checker.fenum.qual;

using org.checkerframework.checker.index.qual;

using org.checkerframework.checker.interning.qual;

using org.checkerframework.checker.@lock.qual;

using org.checkerframework.checker.mustcall.qual;

using org.checkerframework.checker.nullness.qual;

using org.checkerframework.checker.propkey.qual;

using org.checkerframework.checker.signedness.qual;

using org.checkerframework.checker.units.qual;

using org.checkerframework.common.util.report.qual;

using org.checkerframework.common.value.qual;

namespace org.checkerframework.checker.units.qual
{
	/// <summary>
	/// Marker attribute with no elements. Besides its annotation type it carries nothing, and
	/// AttributeUsage lets C# place it only on generic type parameters.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Implements(new string[] { "org.checkerframework.checker.units.qual.Angle" })]
	[Modifiers(Modifiers.Final)]
	public sealed class AngleAttribute : ikvm.@internal.AnnotationAttributeBase, Angle
	{
		// Receives the annotation's encoded definition as one object array and forwards it whole
		// to setDefinition. It chains through the parameterless constructor first, so the
		// annotation type is fixed before any values land. EditorBrowsable(Never) keeps it out of
		// editor completion lists.
		[EditorBrowsable(EditorBrowsableState.Never)]
		public AngleAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		// Gives the base the class literal of Angle, which is how this attribute identifies its
		// Java annotation type. Every other constructor of the class reaches the base through
		// here.
		public AngleAttribute() : base(ClassLiteral<Angle>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.index.qual
{
	/// <summary>
	/// Same marker shape as AngleAttribute, bound to NonNegative. Being sealed and limited to
	/// generic parameters, it cannot be put on fields, methods or parameters from C#.
	/// </summary>
	[Implements(new string[] { "org.checkerframework.checker.index.qual.NonNegative" })]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Modifiers(Modifiers.Final)]
	public sealed class NonNegativeAttribute : ikvm.@internal.AnnotationAttributeBase, NonNegative
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public NonNegativeAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public NonNegativeAttribute() : base(ClassLiteral<NonNegative>.Value)
		{
		}
	}
}
namespace org.apache.commons.lang3.builder
{
	/// <summary>
	/// Unlike the generic-parameter markers, this one is restricted to fields, so C# can attach it
	/// to a field declaration and have it read as the HashCodeExclude annotation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	[Implements(new string[] { "org.apache.commons.lang3.builder.HashCodeExclude" })]
	[Modifiers(Modifiers.Final)]
	public sealed class HashCodeExcludeAttribute : ikvm.@internal.AnnotationAttributeBase, HashCodeExclude
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public HashCodeExcludeAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public HashCodeExcludeAttribute() : base(ClassLiteral<HashCodeExclude>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.signedness.qual
{
	/// <summary>
	/// Element-less marker for SignednessBottom with the usual pair of constructors. The definition
	/// array is accepted, but no accessor reads anything back from it.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Implements(new string[] { "org.checkerframework.checker.signedness.qual.SignednessBottom" })]
	[Modifiers(Modifiers.Final)]
	public sealed class SignednessBottomAttribute : ikvm.@internal.AnnotationAttributeBase, SignednessBottom
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SignednessBottomAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public SignednessBottomAttribute() : base(ClassLiteral<SignednessBottom>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.fenum.qual
{
	/// <summary>
	/// The attributes are listed in a different order than in the classes above, which has no
	/// effect. The members follow the same two-constructor pattern with no element accessors.
	/// </summary>
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.fenum.qual.AwtCursorType" })]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class AwtCursorTypeAttribute : ikvm.@internal.AnnotationAttributeBase, AwtCursorType
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public AwtCursorTypeAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public AwtCursorTypeAttribute() : base(ClassLiteral<AwtCursorType>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.interning.qual
{
	/// <summary>
	/// Marker bound to Interned. Both constructors end in the same base call, so an instance built
	/// from a definition and one built empty report the same annotation type.
	/// </summary>
	[Implements(new string[] { "org.checkerframework.checker.interning.qual.Interned" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class InternedAttribute : ikvm.@internal.AnnotationAttributeBase, Interned
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public InternedAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public InternedAttribute() : base(ClassLiteral<Interned>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.nullness.qual
{
	/// <summary>
	/// Carries three elements, result, expression and map, and may be placed on constructors and
	/// methods. Values come from the definition array or from the typed constructor below.
	/// </summary>
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.nullness.qual.EnsuresKeyForIf" })]
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
	public sealed class EnsuresKeyForIfAttribute : ikvm.@internal.AnnotationAttributeBase, EnsuresKeyForIf
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public EnsuresKeyForIfAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		// Private, so C# code cannot create an instance with none of its three elements set. Both
		// public constructors chain through it to fix the annotation type before they store
		// anything.
		private EnsuresKeyForIfAttribute() : base(ClassLiteral<EnsuresKeyForIf>.Value)
		{
		}

		// Stores each argument under the element name that the matching accessor reads.
		// HideFromJava keeps this overload out of the Java-facing view, which leaves the
		// definition constructor as the other way in.
		[HideFromJava]
		public EnsuresKeyForIfAttribute(bool result, string[] expression, string[] map) : this()
		{
			// These keys must stay identical to those used in result(), expression() and map().
			// Renaming one side would make an accessor look up a name that was never stored.
			setValue("result", result);
			setValue("expression", expression);
			setValue("map", map);
		}

		// Explicit interface implementation, so the flag is reachable only through an
		// EnsuresKeyForIf reference, and getBooleanValue hands it back as a bool.
		bool EnsuresKeyForIf.result()
		{
			return getBooleanValue("result");
		}

		// Casts the stored object back to string[]. A definition that stored some other type under
		// this name would throw InvalidCastException here rather than at construction.
		string[] EnsuresKeyForIf.expression()
		{
			return (string[])getValue("expression");
		}

		// Reads the separate map key, so the map and expression arrays stay apart even when a
		// caller passes equal contents for both.
		string[] EnsuresKeyForIf.map()
		{
			return (string[])getValue("map");
		}
	}
}
namespace org.checkerframework.checker.units.qual
{
	/// <summary>
	/// Element-less marker for Area, limited to generic type parameters like the other units
	/// markers here.
	/// </summary>
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.units.qual.Area" })]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class AreaAttribute : ikvm.@internal.AnnotationAttributeBase, Area
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public AreaAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public AreaAttribute() : base(ClassLiteral<Area>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.index.qual
{
	/// <summary>
	/// Marker for SearchIndexUnknown. It has no elements, so setDefinition is the only place a
	/// definition is consumed.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Implements(new string[] { "org.checkerframework.checker.index.qual.SearchIndexUnknown" })]
	[Modifiers(Modifiers.Final)]
	public sealed class SearchIndexUnknownAttribute : ikvm.@internal.AnnotationAttributeBase, SearchIndexUnknown
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SearchIndexUnknownAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public SearchIndexUnknownAttribute() : base(ClassLiteral<SearchIndexUnknown>.Value)
		{
		}
	}
}
namespace org.checkerframework.common.util.report.qual
{
	/// <summary>
	/// Method-only marker. It records no elements, just the ReportCall annotation type passed to
	/// the base.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.common.util.report.qual.ReportCall" })]
	public sealed class ReportCallAttribute : ikvm.@internal.AnnotationAttributeBase, ReportCall
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ReportCallAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public ReportCallAttribute() : base(ClassLiteral<ReportCall>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.signedness.qual
{
	/// <summary>
	/// Marker for SignedPositiveFromUnsigned, limited to generic parameters and holding no element
	/// values.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Implements(new string[] { "org.checkerframework.checker.signedness.qual.SignedPositiveFromUnsigned" })]
	[Modifiers(Modifiers.Final)]
	public sealed class SignedPositiveFromUnsignedAttribute : ikvm.@internal.AnnotationAttributeBase, SignedPositiveFromUnsigned
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SignedPositiveFromUnsignedAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public SignedPositiveFromUnsignedAttribute() : base(ClassLiteral<SignedPositiveFromUnsigned>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.compilermsgs.qual
{
	/// <summary>
	/// Marker for CompilerMessageKey with the same two constructors and no accessors.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.compilermsgs.qual.CompilerMessageKey" })]
	public sealed class CompilerMessageKeyAttribute : ikvm.@internal.AnnotationAttributeBase, CompilerMessageKey
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public CompilerMessageKeyAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public CompilerMessageKeyAttribute() : base(ClassLiteral<CompilerMessageKey>.Value)
		{
		}
	}
}
namespace org.checkerframework.common.value.qual
{
	/// <summary>
	/// Holds one element, value, an array of doubles, yet may only be applied to generic type
	/// parameters.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Implements(new string[] { "org.checkerframework.common.value.qual.DoubleVal" })]
	[Modifiers(Modifiers.Final)]
	public sealed class DoubleValAttribute : ikvm.@internal.AnnotationAttributeBase, DoubleVal
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DoubleValAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		// Private for the same reason as in EnsuresKeyForIfAttribute: an instance should not exist
		// without its value element.
		private DoubleValAttribute() : base(ClassLiteral<DoubleVal>.Value)
		{
		}

		// For example, new DoubleValAttribute(new double[] { 1.5, 2.0 }) stores that array under
		// value, and DoubleVal.value() then yields 1.5 and 2.0 as a double[].
		[HideFromJava]
		public DoubleValAttribute(double[] value) : this()
		{
			setValue("value", value);
		}

		// The cast expects a double[] under value. Any other stored type fails here with
		// InvalidCastException.
		double[] DoubleVal.value()
		{
			return (double[])getValue("value");
		}
	}
}
namespace org.checkerframework.common.util.report.qual
{
	/// <summary>
	/// Method-only marker for ReportOverride, built the same way as ReportCallAttribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.common.util.report.qual.ReportOverride" })]
	public sealed class ReportOverrideAttribute : ikvm.@internal.AnnotationAttributeBase, ReportOverride
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ReportOverrideAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public ReportOverrideAttribute() : base(ClassLiteral<ReportOverride>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.mustcall.qual
{
	/// <summary>
	/// Declares the annotation itself as a .NET interface. The Java metadata above marks it for
	/// methods, runtime retention, inheritance, and repetition through the nested List.
	/// AnnotationAttribute names CreatesMustCallForAttribute by its full name, so moving or
	/// renaming that class would need this string changed too.
	/// </summary>
	[java.lang.annotation.Target(new object[] { (byte)64, "Ljava/lang/annotation/Target;", "value", new object[] { (byte)91, new object[] { (byte)101, "Ljava/lang/annotation/ElementType, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;", "METHOD" } } })]
	[org.checkerframework.framework.qual.InheritedAnnotation(new object[] { (byte)64, "Lorg/checkerframework/framework/qual/InheritedAnnotation;" })]
	[Implements(new string[] { "java.lang.annotation.Annotation" })]
	[java.lang.annotation.Retention(new object[] { (byte)64, "Ljava/lang/annotation/Retention;", "value", new object[] { (byte)101, "Ljava/lang/annotation/RetentionPolicy, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;", "RUNTIME" } })]
	[Modifiers(Modifiers.Public | Modifiers.Interface | Modifiers.Abstract | Modifiers.Annotation)]
	[java.lang.annotation.Repeatable(new object[] { (byte)64, "Ljava/lang/annotation/Repeatable;", "value", new object[] { (byte)99, "Lorg/checkerframework/checker/mustcall/qual/CreatesMustCallFor+List, bioformats_package, Version=8/5/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;" } })]
	[AnnotationAttribute("org.checkerframework.checker.mustcall.qual.CreatesMustCallForAttribute")]
	public interface CreatesMustCallFor : java.lang.annotation.Annotation
	{
		// The single element is a string naming an expression. When it is omitted it defaults to
		// this, as AnnotationDefault records.
		[org.checkerframework.framework.qual.JavaExpression(new object[] { (byte)64, "Lorg/checkerframework/framework/qual/JavaExpression;" })]
		[AnnotationDefault("this")]
		string value();

		// Attribute form of the List container: it holds the repeated CreatesMustCallFor
		// annotations of one method together in a single value array.
		[Implements(new string[] { "org.checkerframework.checker.mustcall.qual.CreatesMustCallFor$List" })]
		[AttributeUsage(AttributeTargets.Method)]
		[Modifiers(Modifiers.Final)]
		public sealed class ListAttribute : ikvm.@internal.AnnotationAttributeBase, CreatesMustCallFor.List
		{
			[EditorBrowsable(EditorBrowsableState.Never)]
			public ListAttribute(object[] definition) : this()
			{
				setDefinition(definition);
			}

			// Private, so a container is obtained only from a definition, never empty from C#.
			private ListAttribute() : base(ClassLiteral<CreatesMustCallFor.List>.Value)
			{
			}

			// Returns the stored contents cast to CreatesMustCallFor[]. With no typed constructor
			// in this class, the array arrives through the definition constructor.
			CreatesMustCallFor[] CreatesMustCallFor.List.value()
			{
				return (CreatesMustCallFor[])getValue("value");
			}
		}

		// Metadata for the container mirrors the outer annotation's target, retention and
		// inheritance, and adds Documented. InnerClass marks List as a static member interface of
		// CreatesMustCallFor.
		[java.lang.annotation.Documented(new object[] { (byte)64, "Ljava/lang/annotation/Documented;" })]
		[java.lang.annotation.Target(new object[] { (byte)64, "Ljava/lang/annotation/Target;", "value", new object[] { (byte)91, new object[] { (byte)101, "Ljava/lang/annotation/ElementType, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;", "METHOD" } } })]
		[AnnotationAttribute("org.checkerframework.checker.mustcall.qual.CreatesMustCallFor+ListAttribute")]
		[Implements(new string[] { "java.lang.annotation.Annotation" })]
		[java.lang.annotation.Retention(new object[] { (byte)64, "Ljava/lang/annotation/Retention;", "value", new object[] { (byte)101, "Ljava/lang/annotation/RetentionPolicy, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;", "RUNTIME" } })]
		[org.checkerframework.framework.qual.InheritedAnnotation(new object[] { (byte)64, "Lorg/checkerframework/framework/qual/InheritedAnnotation;" })]
		[Modifiers(Modifiers.Public | Modifiers.Interface | Modifiers.Abstract | Modifiers.Annotation)]
		[InnerClass(null, Modifiers.Public | Modifiers.Static | Modifiers.Interface | Modifiers.Abstract | Modifiers.Annotation)]
		public interface List : java.lang.annotation.Annotation
		{
			// Each entry is one repeated CreatesMustCallFor, which ListAttribute's accessor
			// returns.
			CreatesMustCallFor[] value();
		}
	}

	/// <summary>
	/// Unlike ListAttribute, this class keeps a public parameterless constructor, which fits an
	/// element that has a declared default.
	/// </summary>
	[Implements(new string[] { "org.checkerframework.checker.mustcall.qual.CreatesMustCallFor" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CreatesMustCallForAttribute : ikvm.@internal.AnnotationAttributeBase, CreatesMustCallFor
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public CreatesMustCallForAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public CreatesMustCallForAttribute() : base(ClassLiteral<CreatesMustCallFor>.Value)
		{
		}

		// Sets the one element. For example, new CreatesMustCallForAttribute("this") stores "this"
		// under value for the accessor below.
		[HideFromJava]
		public CreatesMustCallForAttribute(string value) : this()
		{
			setValue("value", value);
		}

		// Reads the value key and casts it to string. The key must match the one the typed
		// constructor writes.
		string CreatesMustCallFor.value()
		{
			return (string)getValue("value");
		}
	}
}
namespace org.checkerframework.checker.propkey.qual
{
	/// <summary>
	/// Marker for UnknownPropertyKey, limited to generic type parameters and carrying no elements.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.propkey.qual.UnknownPropertyKey" })]
	public sealed class UnknownPropertyKeyAttribute : ikvm.@internal.AnnotationAttributeBase, UnknownPropertyKey
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public UnknownPropertyKeyAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public UnknownPropertyKeyAttribute() : base(ClassLiteral<UnknownPropertyKey>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.units.qual
{
	/// <summary>
	/// Same element-less pattern, bound to the m3 annotation interface and limited to generic type
	/// parameters.
	/// </summary>
	[Implements(new string[] { "org.checkerframework.checker.units.qual.m3" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class m3Attribute : ikvm.@internal.AnnotationAttributeBase, m3
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public m3Attribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public m3Attribute() : base(ClassLiteral<m3>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.nullness.qual
{
	/// <summary>
	/// Method-only attribute with one string[] element. Like the other classes whose parameterless
	/// constructor is private, it is built either from a definition or from explicit values.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.nullness.qual.AssertNonNullIfNonNull" })]
	public sealed class AssertNonNullIfNonNullAttribute : ikvm.@internal.AnnotationAttributeBase, AssertNonNullIfNonNull
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public AssertNonNullIfNonNullAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		private AssertNonNullIfNonNullAttribute() : base(ClassLiteral<AssertNonNullIfNonNull>.Value)
		{
		}

		[HideFromJava]
		public AssertNonNullIfNonNullAttribute(string[] value) : this()
		{
			setValue("value", value);
		}

		// Casts the value element to string[], reading the same key the typed constructor writes.
		string[] AssertNonNullIfNonNull.value()
		{
			return (string[])getValue("value");
		}
	}
}
namespace org.checkerframework.checker.mustcall.qual
{
	/// <summary>
	/// Marker for MustCallUnknown with the standard two constructors.
	/// </summary>
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.mustcall.qual.MustCallUnknown" })]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	public sealed class MustCallUnknownAttribute : ikvm.@internal.AnnotationAttributeBase, MustCallUnknown
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public MustCallUnknownAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public MustCallUnknownAttribute() : base(ClassLiteral<MustCallUnknown>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.@lock.qual
{
	/// <summary>
	/// Marker for the lock checker's NewObject annotation, limited to generic type parameters.
	/// </summary>
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Modifiers(Modifiers.Final)]
	[Implements(new string[] { "org.checkerframework.checker.lock.qual.NewObject" })]
	public sealed class NewObjectAttribute : ikvm.@internal.AnnotationAttributeBase, NewObject
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public NewObjectAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public NewObjectAttribute() : base(ClassLiteral<NewObject>.Value)
		{
		}
	}
}
namespace org.checkerframework.checker.fenum.qual
{
	/// <summary>
	/// Marker for AwtFlowLayout, the second fenum marker here after AwtCursorTypeAttribute.
	/// </summary>
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.GenericParameter)]
	[Implements(new string[] { "org.checkerframework.checker.fenum.qual.AwtFlowLayout" })]
	public sealed class AwtFlowLayoutAttribute : ikvm.@internal.AnnotationAttributeBase, AwtFlowLayout
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public AwtFlowLayoutAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public AwtFlowLayoutAttribute() : base(ClassLiteral<AwtFlowLayout>.Value)
		{
		}
	}
}
namespace javax.annotation
{
	/// <summary>
	/// Has no AttributeUsage of its own, so the .NET default applies and C# may place it on any
	/// target. The other classes here narrow their targets.
	/// </summary>
	[Implements(new string[] { "javax.annotation.CheckForSigned" })]
	[Modifiers(Modifiers.Final)]
	public sealed class CheckForSignedAttribute : ikvm.@internal.AnnotationAttributeBase, CheckForSigned
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public CheckForSignedAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public CheckForSignedAttribute() : base(ClassLiteral<CheckForSigned>.Value)
		{
		}
	}
}
namespace com.google.common.math
{
	/// <summary>
	/// Declared internal, so only its own assembly can apply it. Unlike the public classes here it
	/// carries no Modifiers attribute, and it may go on methods, fields and parameters.
	/// </summary>
	[Implements(new string[] { "com.google.common.math.ParametricNullness" })]
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Parameter)]
	internal sealed class ParametricNullnessAttribute : ikvm.@internal.AnnotationAttributeBase, ParametricNullness
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ParametricNullnessAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public ParametricNullnessAttribute() : base(ClassLiteral<ParametricNullness>.Value)
		{
		}
	}
}
namespace com.google.common.eventbus
{
	/// <summary>
	/// Method-only marker bound to AllowConcurrentEvents. It records nothing beyond its annotation
	/// type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	[Implements(new string[] { "com.google.common.eventbus.AllowConcurrentEvents" })]
	[Modifiers(Modifiers.Final)]
	public sealed class AllowConcurrentEventsAttribute : ikvm.@internal.AnnotationAttributeBase, AllowConcurrentEvents
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public AllowConcurrentEventsAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}

		public AllowConcurrentEventsAttribute() : base(ClassLiteral<AllowConcurrentEvents>.Value)
		{
		}
	}
}
