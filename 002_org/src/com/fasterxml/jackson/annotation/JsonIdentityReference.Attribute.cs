/*
 * Exposes the Java annotation JsonIdentityReference as a .NET attribute usable on types, methods,
 * fields, parameters and delegates. Its one boolean element is kept under "alwaysAsId" in the base
 * class. The public property and the explicit interface method both read that key, so a value set
 * in C# attribute syntax is what the interface later reports.
 */
#pragma warning disable 1591

namespace com.fasterxml.jackson.annotation
{
	using System;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Implements(new string[] {"com.fasterxml.jackson.annotation.JsonIdentityReference"})]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate)]
	public sealed partial class JsonIdentityReferenceAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::com.fasterxml.jackson.annotation.JsonIdentityReference
	{
		// Chains to this() so the base is bound to the annotation type before setDefinition
		// applies the packed definition array.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public JsonIdentityReferenceAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public JsonIdentityReferenceAttribute() : base(IKVM.Runtime.ClassLiteral<global::com.fasterxml.jackson.annotation.JsonIdentityReference>.Value)
		{
		}
		Boolean global::com.fasterxml.jackson.annotation.JsonIdentityReference.alwaysAsId()
		{
			// Reachable only through a JsonIdentityReference reference because the interface is
			// implemented explicitly; it reads the same key as the property below.
			return this.getBooleanValue("alwaysAsId");
		}
		[global::IKVM.Attributes.HideFromJava]
		public Boolean alwaysAsId
		{
			[global::IKVM.Attributes.HideFromJava]
			get
			{
				return this.getBooleanValue("alwaysAsId");
			}
			[global::IKVM.Attributes.HideFromJava]
			set
			{
				// A public settable property lets C# attribute syntax such as alwaysAsId = true
				// assign this element by name.
				this.setValue("alwaysAsId", value);
			}
		}
	}
}
