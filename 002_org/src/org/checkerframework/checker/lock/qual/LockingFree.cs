/*
 * Marker attribute for the LockingFree annotation, applicable to constructors and methods and
 * carrying no elements. The namespace uses the verbatim @lock identifier because lock is a C#
 * keyword.
 */
using System;

namespace org.checkerframework.checker.@lock.qual
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method)]
	[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.checker.lock.qual.LockingFree" })]
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
	public sealed class LockingFreeAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.checker.@lock.qual.LockingFree
	{
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		public LockingFreeAttribute(object[] definition) : this()
		{
			this.setDefinition(definition);
		}
		
		// This constructor is public so the attribute can be applied bare. The definition
		// constructor chains here before calling setDefinition.
		public LockingFreeAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.checker.@lock.qual.LockingFree>.Value)
		{
		}
	}
}
