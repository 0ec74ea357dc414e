/*
 * Exposes a Jackson visibility annotation as a .NET attribute for classes, structs, enums,
 * interfaces and delegates. Every element value lives in the AnnotationAttributeBase store under a
 * string key. The explicit interface methods and the public properties of the same name therefore
 * read and write the same entries. Each of the five visibility elements appears twice. The
 * interface method returns the stored JsonAutoDetect.Visibility object, while the property turns
 * it into the .NET __Enum through its ordinal. Both constructors run the parameterless one first,
 * which hands the annotation's class literal to the base.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace com.fasterxml.jackson.annotation
{
	[Implements(new string[] { "com.fasterxml.jackson.annotation.JsonAutoDetect" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public sealed class JsonAutoDetectAttribute : AnnotationAttributeBase, JsonAutoDetect
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public JsonAutoDetectAttribute(object[] definition)
			: this()
		{
			// The annotation type is already bound by this(), so the definition array is applied
			// only after it.
			base.setDefinition(definition);
		}

		// Public, so the attribute can be applied with no arguments and its elements given as
		// named property arguments.
		public JsonAutoDetectAttribute()
			: base(ClassLiteral<JsonAutoDetect>.Value)
		{
		}

		// Explicit implementation, reachable only through a JsonAutoDetect reference; it returns
		// the Visibility object itself, not an enum number.
		JsonAutoDetect.Visibility JsonAutoDetect.getterVisibility()
		{
			return (JsonAutoDetect.Visibility)base.getValue("getterVisibility");
		}

		[HideFromJava]
		public JsonAutoDetect.Visibility.__Enum getterVisibility
		{
			[HideFromJava]
			get
			{
				// The value is mapped by position, so Visibility constant number n becomes __Enum
				// value n; both must list their constants in the same order.
				return (JsonAutoDetect.Visibility.__Enum)((JsonAutoDetect.Visibility)base.getValue("getterVisibility")).ordinal();
			}
			[HideFromJava]
			set
			{
				// The key must match the one used by the getter above and by the interface method,
				// since all three share this entry.
				base.setValue("getterVisibility", value);
			}
		}

		JsonAutoDetect.Visibility JsonAutoDetect.isGetterVisibility()
		{
			return (JsonAutoDetect.Visibility)base.getValue("isGetterVisibility");
		}

		[HideFromJava]
		public JsonAutoDetect.Visibility.__Enum isGetterVisibility
		{
			[HideFromJava]
			get
			{
				return (JsonAutoDetect.Visibility.__Enum)((JsonAutoDetect.Visibility)base.getValue("isGetterVisibility")).ordinal();
			}
			[HideFromJava]
			set
			{
				base.setValue("isGetterVisibility", value);
			}
		}

		JsonAutoDetect.Visibility JsonAutoDetect.setterVisibility()
		{
			return (JsonAutoDetect.Visibility)base.getValue("setterVisibility");
		}

		[HideFromJava]
		public JsonAutoDetect.Visibility.__Enum setterVisibility
		{
			[HideFromJava]
			get
			{
				return (JsonAutoDetect.Visibility.__Enum)((JsonAutoDetect.Visibility)base.getValue("setterVisibility")).ordinal();
			}
			[HideFromJava]
			set
			{
				base.setValue("setterVisibility", value);
			}
		}

		JsonAutoDetect.Visibility JsonAutoDetect.creatorVisibility()
		{
			return (JsonAutoDetect.Visibility)base.getValue("creatorVisibility");
		}

		[HideFromJava]
		public JsonAutoDetect.Visibility.__Enum creatorVisibility
		{
			[HideFromJava]
			get
			{
				return (JsonAutoDetect.Visibility.__Enum)((JsonAutoDetect.Visibility)base.getValue("creatorVisibility")).ordinal();
			}
			[HideFromJava]
			set
			{
				base.setValue("creatorVisibility", value);
			}
		}

		// Same pattern as the other four elements; only the key differs.
		JsonAutoDetect.Visibility JsonAutoDetect.fieldVisibility()
		{
			return (JsonAutoDetect.Visibility)base.getValue("fieldVisibility");
		}

		[HideFromJava]
		public JsonAutoDetect.Visibility.__Enum fieldVisibility
		{
			[HideFromJava]
			get
			{
				return (JsonAutoDetect.Visibility.__Enum)((JsonAutoDetect.Visibility)base.getValue("fieldVisibility")).ordinal();
			}
			[HideFromJava]
			set
			{
				base.setValue("fieldVisibility", value);
			}
		}
	}
}
