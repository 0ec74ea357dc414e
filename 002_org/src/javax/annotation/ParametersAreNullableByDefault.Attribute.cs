/*
 * Exposes the Java marker annotation ParametersAreNullableByDefault as a .NET attribute with no
 * elements. Instances are created empty or from a packed definition array, and the only state is
 * the annotation type handed to the base.
 */
#pragma warning disable 1591

namespace javax.annotation
{
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using IKVM.Runtime;
	using IKVM.Attributes;

	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	[global::IKVM.Attributes.Implements(new string[] {"javax.annotation.ParametersAreNullableByDefault"})]
	public sealed partial class ParametersAreNullableByDefaultAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::javax.annotation.ParametersAreNullableByDefault
	{
		// Hidden from editor completion; the definition array is loaded only after this() has
		// bound the base to the annotation type.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public ParametersAreNullableByDefaultAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		public ParametersAreNullableByDefaultAttribute() : base(IKVM.Runtime.ClassLiteral<global::javax.annotation.ParametersAreNullableByDefault>.Value)
		{
		}
	}
}
