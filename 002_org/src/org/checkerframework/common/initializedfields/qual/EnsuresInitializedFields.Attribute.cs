/*
 * Exposes the Java annotation EnsuresInitializedFields as a .NET attribute for constructors and
 * methods, with two string array elements kept under the keys "fields" and "value". The public
 * constructor stores its argument under "fields", which the fields() interface method reads. The
 * value property and the value() interface method share the "value" key. The parameterless
 * constructor is private, so C# code supplies the fields array and may set value by name.
 */
#pragma warning disable 1591

namespace org.checkerframework.common.initializedfields.qual
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] {"org.checkerframework.common.initializedfields.qual.EnsuresInitializedFields"})]
	public sealed partial class EnsuresInitializedFieldsAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.common.initializedfields.qual.EnsuresInitializedFields
	{
		// setDefinition is applied after this() has bound the base to the annotation type.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public EnsuresInitializedFieldsAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		private EnsuresInitializedFieldsAttribute() : base(IKVM.Runtime.ClassLiteral<global::org.checkerframework.common.initializedfields.qual.EnsuresInitializedFields>.Value)
		{
		}
		[global::IKVM.Attributes.HideFromJava]
		public EnsuresInitializedFieldsAttribute(String[] fields) : this()
		{
			// Stored under "fields", so fields() returns this array; value() reads its own
			// separate key.
			this.setValue("fields", fields);
		}
		String[] global::org.checkerframework.common.initializedfields.qual.EnsuresInitializedFields.value()
		{
			return (String[])this.getValue("value");
		}
		[global::IKVM.Attributes.HideFromJava]
		public String[] value
		{
			[global::IKVM.Attributes.HideFromJava]
			get
			{
				return (String[])this.getValue("value");
			}
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				// Settable so that C# attribute syntax can assign value as a named argument.
				this.setValue("value", value);
			}
		}
		String[] global::org.checkerframework.common.initializedfields.qual.EnsuresInitializedFields.fields()
		{
			// Explicit implementation; reads the "fields" entry written by the public constructor.
			return (String[])this.getValue("fields");
		}
	}
}
