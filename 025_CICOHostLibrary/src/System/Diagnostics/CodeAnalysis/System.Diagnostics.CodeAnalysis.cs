/*
 * Supplies the AllowNull nullable-analysis marker attribute locally; it has no behavior.
 */
using System;

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property,
        Inherited = false)]
    internal sealed class AllowNullAttribute : Attribute
    {
    }
}
