/*
 * Plain data describing a response cookie, which CurrentResponseCookieWrapper.Set turns into
 * CookieOptions.
 */
using System;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class ResponseCookie : ICookieWrapper
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Holds the number of a SameSiteMode member, for example 2 for Strict.
        /// </summary>
        public int SameSite { get; set; }
    }
}
