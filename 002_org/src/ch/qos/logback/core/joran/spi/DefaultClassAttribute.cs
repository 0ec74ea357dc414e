/*
 * Lets .NET code put the Java annotation DefaultClass on a method and read it back through that
 * annotation interface. Every public constructor first runs the private one, which binds the base
 * to the annotation's class literal, and then stores values by name.
 */
using System;
using System.ComponentModel;
using IKVM.Attributes;
using IKVM.Runtime;
using ikvm.@internal;
using ikvm.runtime;
namespace ch.qos.logback.core.joran.spi {
	[Modifiers(Modifiers.Final)]
	[AttributeUsage(AttributeTargets.Method)]
        [Implements(new string[] { "ch.qos.logback.core.joran.spi.DefaultClass" })]
	public sealed class DefaultClassAttribute : AnnotationAttributeBase, ch.qos.logback.core.joran.spi.DefaultClass
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DefaultClassAttribute(object[] definition) : this()
		{
			setDefinition(definition);
		}
		
		 private DefaultClassAttribute():base(ClassLiteral<ch.qos.logback.core.joran.spi.DefaultClass>.Value)
		{
			
        }
		
		[HideFromJava]
		public DefaultClassAttribute(Type value):this()
		{
			setValue("value", value);
		}
		
		// Reads the entry stored under "value", so this key must stay the same as the one the Type
		// constructor writes.
		java.lang.Class ch.qos.logback.core.joran.spi.DefaultClass.value()
		{
			return (java.lang.Class)getValue("value");
		}
	}
}
