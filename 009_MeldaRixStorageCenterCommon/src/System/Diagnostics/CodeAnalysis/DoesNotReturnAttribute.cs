#nullable enable
namespace System.Diagnostics.CodeAnalysis;

/// <summary>
/// Specifies that a method doesn't return.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="DoesNotReturnAttribute"/> class.
/// </remarks>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
internal sealed class DoesNotReturnAttribute() : Attribute;
#nullable restore
