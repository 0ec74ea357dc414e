/*
 * The .NET attribute behind EnsuresQualifier, for constructors and methods. Its public value
 * constructor writes both elements, "expression" and "qualifier", and the explicit interface
 * methods read them back under those keys. The parameterless constructor is private, so neither
 * element can be left out when the attribute is applied from C#.
 */
using System;

namespace org.checkerframework.framework.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.framework.qual.EnsuresQualifier" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class EnsuresQualifierAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.framework.qual.EnsuresQualifier
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public EnsuresQualifierAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		[global::IKVM.Attributes.HideFromJava]
		public EnsuresQualifierAttribute(string[] expression, global::System.Type qualifier) : this()
		{
			this.setValue("expression", expression);
			this.setValue("qualifier", qualifier);
		}

		// This runs before either setValue or setDefinition, binding the EnsuresQualifier class
		// literal.
		private EnsuresQualifierAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.EnsuresQualifier>.Value)
		{
		}
		
		string[] global::org.checkerframework.framework.qual.EnsuresQualifier.expression()
		{
			// Casts to string[]; a null entry yields null.
			return (string[])this.getValue("expression");
		}
		
		global::java.lang.Class global::org.checkerframework.framework.qual.EnsuresQualifier.qualifier()
		{
			return (global::java.lang.Class)this.getValue("qualifier");
		}
	}
}
