/*
 * Tags a class with a single WopiTokenFamily, exposed as Family; it applies only to classes and is
 * not inherited by subclasses.
 */
using System;

namespace MeldaRix.StorageCenter.Wopi.Security;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class WopiTokenFamilyAttribute : Attribute
{
    public WopiTokenFamilyAttribute(WopiTokenFamily family)
    {
        Family = family;
    }

    public WopiTokenFamily Family { get; }
}
