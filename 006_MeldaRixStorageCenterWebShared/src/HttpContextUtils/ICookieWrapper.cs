/*
 * Describes one cookie's name, value and attributes as plain settable properties, with SameSite
 * held as an int rather than an enum.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface ICookieWrapper
    {
        string Name { get; set; }
        string Value { get; set; }
        DateTime Expires { get; set; }
        bool Secure { get; set; }
        bool HttpOnly { get; set; }
        string Domain { get; set; }
        string Path { get; set; }
        int SameSite { get; set; }
    }
}
