/*
 * Declares the Java-side RequiresQualifier annotation contract and its repeatable container, in
 * the same shape as EnsuresQualifier. Metadata on the interface points to
 * RequiresQualifierAttribute by name and marks it documented, runtime-retained and limited to
 * methods and constructors. It also names the nested List as its container. ListAttribute is the
 * .NET attribute holding a RequiresQualifier array, reachable through List.value(). Unlike
 * EnsuresQualifier, neither interface here is marked InheritedAnnotation.
 */
using System;

namespace org.checkerframework.framework.qual
{
	// The AnnotationAttribute name must stay in step with RequiresQualifierAttribute's full name.
	// The Repeatable entry names RequiresQualifier+List, so renaming List means updating it too.
	[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Public | global::IKVM.Attributes.Modifiers.Abstract | global::IKVM.Attributes.Modifiers.Interface | global::IKVM.Attributes.Modifiers.Annotation)]
	[global::IKVM.Attributes.AnnotationAttribute("org.checkerframework.framework.qual.RequiresQualifierAttribute")]
	[global::java.lang.annotation.DocumentedAttribute(new object[] {
		(byte)64,
		"Ljava/lang/annotation/Documented;"
	})]
	[global::java.lang.annotation.RetentionAttribute(new object[] {
		(byte)64,
		"Ljava/lang/annotation/Retention;",
		"value",
		new object[] {
			(byte)101,
			"Ljava/lang/annotation/RetentionPolicy, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;",
			"RUNTIME"
		}
	})]
	[global::java.lang.annotation.TargetAttribute(new object[] {
		(byte)64,
		"Ljava/lang/annotation/Target;",
		"value",
		new object[] {
			(byte)91,
			new object[] {
				(byte)101,
				"Ljava/lang/annotation/ElementType, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;",
				"METHOD"
			},
			new object[] {
				(byte)101,
				"Ljava/lang/annotation/ElementType, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;",
				"CONSTRUCTOR"
			}
		}
	})]
	[global::java.lang.annotation.RepeatableAttribute(new object[] {
		(byte)64,
		"Ljava/lang/annotation/Repeatable;",
		"value",
		new object[] {
			(byte)99,
			"Lorg/checkerframework/framework/qual/RequiresQualifier+List, bioformats_package, Version=8/5/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;"
		}
	})]
	[global::IKVM.Attributes.Implements(new string[] { "java.lang.annotation.Annotation" })]
	public interface RequiresQualifier : global::java.lang.annotation.Annotation
	{
		string[] expression();

		// The generic signature records that qualifier() returns a Class of some Annotation
		// subtype, a detail the raw java.lang.Class return type drops.
		[global::IKVM.Attributes.Signature("()Ljava/lang/Class<+Ljava/lang/annotation/Annotation;>;")]
		global::java.lang.Class qualifier();

		// Implements uses the Java $List form; the .NET side refers to the same type as
		// RequiresQualifier+List.
		[global::IKVM.Attributes.Implements(new string[] { "org.checkerframework.framework.qual.RequiresQualifier$List" })]
		[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Final)]
		[global::System.AttributeUsage(global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method)]
		public sealed class ListAttribute : global::ikvm.@internal.AnnotationAttributeBase, global::org.checkerframework.framework.qual.RequiresQualifier.List
		{
			// This constructor is hidden from IntelliSense, yet it is the only public way to build
			// the container, since the parameterless constructor is private.
			[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
			public ListAttribute(object[] definition) : this()
			{
				this.setDefinition(definition);
			}
			
			private ListAttribute() : base(global::IKVM.Runtime.ClassLiteral<global::org.checkerframework.framework.qual.RequiresQualifier.List>.Value)
			{
			}

			global::org.checkerframework.framework.qual.RequiresQualifier[] global::org.checkerframework.framework.qual.RequiresQualifier.List.value()
			{
				// Casts the stored "value" entry to a RequiresQualifier array; a null entry comes
				// back as null.
				return (global::org.checkerframework.framework.qual.RequiresQualifier[])this.getValue("value");
			}
		}

		// The container copies the outer interface's Documented, runtime Retention and METHOD and
		// CONSTRUCTOR Target, so it can appear wherever repeated RequiresQualifier annotations do.
		// InnerClass records it as a public static nested annotation.
		[global::IKVM.Attributes.Modifiers(global::IKVM.Attributes.Modifiers.Public | global::IKVM.Attributes.Modifiers.Abstract | global::IKVM.Attributes.Modifiers.Interface | global::IKVM.Attributes.Modifiers.Annotation)]
		[global::IKVM.Attributes.AnnotationAttribute("org.checkerframework.framework.qual.RequiresQualifier+ListAttribute")]
		[global::java.lang.annotation.DocumentedAttribute(new object[] {
			(byte)64,
			"Ljava/lang/annotation/Documented;"
		})]
		[global::java.lang.annotation.RetentionAttribute(new object[] {
			(byte)64,
			"Ljava/lang/annotation/Retention;",
			"value",
			new object[] {
				(byte)101,
				"Ljava/lang/annotation/RetentionPolicy, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;",
				"RUNTIME"
			}
		})]
		[global::java.lang.annotation.TargetAttribute(new object[] {
			(byte)64,
			"Ljava/lang/annotation/Target;",
			"value",
			new object[] {
				(byte)91,
				new object[] {
					(byte)101,
					"Ljava/lang/annotation/ElementType, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;",
					"METHOD"
				},
				new object[] {
					(byte)101,
					"Ljava/lang/annotation/ElementType, IKVM/Java, Version=8/15/0/0, Culture=neutral, PublicKeyToken=13235d27fcbfff58;",
					"CONSTRUCTOR"
				}
			}
		})]
		[global::IKVM.Attributes.InnerClass(null, global::IKVM.Attributes.Modifiers.Public | global::IKVM.Attributes.Modifiers.Static | global::IKVM.Attributes.Modifiers.Abstract | global::IKVM.Attributes.Modifiers.Interface | global::IKVM.Attributes.Modifiers.Annotation)]
		[global::IKVM.Attributes.Implements(new string[] { "java.lang.annotation.Annotation" })]
		public interface List : global::java.lang.annotation.Annotation
		{
			// These are the repeated RequiresQualifier annotations grouped by this container.
			global::org.checkerframework.framework.qual.RequiresQualifier[] value();
		}
	}
}
