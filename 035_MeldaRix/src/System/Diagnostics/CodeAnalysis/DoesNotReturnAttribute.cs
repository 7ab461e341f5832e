using System;
using System.Diagnostics.CodeAnalysis;
// This workaround is necessary because the framework targeted by this project
// doesn't define System.Diagnostics.CodeAnalysis.DoesNotReturnAttribute.  If
// the framework is ever updated to one where that attribute is available,
// have consumers stop failing with conflicting-type errors by removing this
// file.  The consumers will then find the framework's definition.
//
// Subnote: it looks like Microsoft.TemplateEngine.Abstractions contains a
// definition of this type (just like most 2.1+ SDKs), so references to that
// assembly should eliminate this problem untill updating to a 3.1+ SDK.
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// A local definition of the framework attribute of the same name. It is internal, so it does
    /// not clash with definitions in other assemblies.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [SuppressMessage("Microsoft.Usage", "CA2243:AttributeStringLiteralsShouldParseCorrectly", Justification = "No intent to store or parse strings.")]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
        public DoesNotReturnAttribute()
        {
        }
    }
}
