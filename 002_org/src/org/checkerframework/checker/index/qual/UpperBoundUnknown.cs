/*
 * Marker attribute for the UpperBoundUnknown qualifier, limited to generic parameters and without
 * elements. The definition-array constructor binds the annotation type through the parameterless
 * constructor and then passes the array to setDefinition.
 */
using System;

namespace org.checkerframework.checker.index.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.GenericParameter)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.index.qual.UpperBoundUnknown" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class UpperBoundUnknownAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.index.qual.UpperBoundUnknown
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public UpperBoundUnknownAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is also used directly when the attribute is applied without arguments.
		public UpperBoundUnknownAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.index.qual.UpperBoundUnknown>.Value)
		{
		}
	}
}
