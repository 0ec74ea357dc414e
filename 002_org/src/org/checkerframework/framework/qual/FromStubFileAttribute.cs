/*
 * Wraps a marker annotation without elements as a .NET attribute for classes, structs, enums,
 * interfaces, delegates, constructors and methods. Both constructors bind the class literal, and
 * the array form then applies its definition.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.framework.qual
{
	[Implements(new string[] { "org.checkerframework.framework.qual.FromStubFile" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public sealed class FromStubFileAttribute : AnnotationAttributeBase, FromStubFile
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public FromStubFileAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public FromStubFileAttribute()
			: base(ClassLiteral<FromStubFile>.Value)
		{
		}
	}
}
