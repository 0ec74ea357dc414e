/*
 * Wraps a marker annotation without elements as a .NET attribute for methods and constructors. The
 * definition-array constructor first runs the public parameterless one, which binds the class
 * literal.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;

namespace org.checkerframework.checker.@lock.qual
{
	[Implements(new string[] { "org.checkerframework.checker.lock.qual.ReleasesNoLocks" })]
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class ReleasesNoLocksAttribute : AnnotationAttributeBase, ReleasesNoLocks
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ReleasesNoLocksAttribute(object[] definition)
			: this()
		{
			base.setDefinition(definition);
		}

		public ReleasesNoLocksAttribute()
			: base(ClassLiteral<ReleasesNoLocks>.Value)
		{
		}
	}
}
