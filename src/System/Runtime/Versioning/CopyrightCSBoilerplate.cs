/*
 * Declares attribute types in the System namespaces that the compiler looks up by full name. This
 * lets newer language and nullable analysis features compile against .NET Standard 2.1, which
 * lacks them. Each type has no access modifier, so it is internal to this assembly.
 */
using System.Diagnostics.CodeAnalysis;

#pragma warning disable

namespace System.Runtime.Versioning {
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Constructor |
					AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field |
					AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Module |
					AttributeTargets.Property | AttributeTargets.Struct, Inherited = false)]
	[ExcludeFromCodeCoverage]
	sealed class RequiresPreviewFeaturesAttribute : Attribute {
		public RequiresPreviewFeaturesAttribute() { }
		/// <summary>
		/// Message is set only through this constructor. Url can be set as a named argument.
		/// </summary>
		public RequiresPreviewFeaturesAttribute(string? message) => Message = message;
		public string? Message { get; }
		public string? Url { get; set; }
	}
}
namespace System.Runtime.CompilerServices {
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute;
}
namespace System.Diagnostics.CodeAnalysis {
	[AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
	[ExcludeFromCodeCoverage]
	sealed class SetsRequiredMembersAttribute : Attribute {
		public SetsRequiredMembersAttribute() { }
	}
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter |
					AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	[ExcludeFromCodeCoverage]
	sealed class UnscopedRefAttribute : Attribute {
		public UnscopedRefAttribute() { }
	}
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
	[ExcludeFromCodeCoverage]
	sealed class MemberNotNullAttribute : Attribute {
		/// <summary>
		/// Wraps a single name in a one-element array through a collection expression.
		/// </summary>
		public MemberNotNullAttribute(string member) => Members = [member];
		public MemberNotNullAttribute(params string[] members) => Members = members;
		public string[] Members { get; }
	}
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
	[ExcludeFromCodeCoverage]
	sealed class MemberNotNullWhenAttribute : Attribute {
		/// <summary>
		/// Nullable analysis treats the listed members as non-null only when the method's return
		/// equals ReturnValue.
		/// </summary>
		public MemberNotNullWhenAttribute(bool returnValue, string member) {
			ReturnValue = returnValue;
			Members = [member];
		}
		public MemberNotNullWhenAttribute(bool returnValue, params string[] members) {
			ReturnValue = returnValue;
			Members = members;
		}
		public bool ReturnValue { get; }
		public string[] Members { get; }
	}
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Constructor |
					AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field |
					AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Module |
					AttributeTargets.Property | AttributeTargets.Struct, Inherited = false)]
	[ExcludeFromCodeCoverage]
	sealed class ExperimentalAttribute : Attribute {
		/// <summary>
		/// Uses of the marked code raise the diagnostic with this id.
		/// </summary>
		public ExperimentalAttribute(string diagnosticId) => DiagnosticId = diagnosticId;
		public string DiagnosticId { get; }
		public string? UrlFormat { get; set; }
	}
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	[ExcludeFromCodeCoverage]
	sealed class ConstantExpectedAttribute : Attribute {
		/// <summary>
		/// Optional bounds for the constant that is expected in the marked parameter.
		/// </summary>
		public object? Min { get; set; }
		public object? Max { get; set; }
	}
}
