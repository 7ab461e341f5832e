/*
 * Copies a cookie description into CookieOptions and appends it as a Set-Cookie header on the
 * current response.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class CurrentResponseCookieWrapper : ICurrentResponseCookieWrapper
    {
        public void Set(ICookieWrapper cookie)
        {
#pragma warning disable RCS1197
            // SameSite passes through its string form into Enum.Parse, which accepts a member name
            // or a number, so an int 1 becomes SameSiteMode.Lax.
            var options = new CookieOptions
            {
                Domain = cookie.Domain,
                Expires = cookie.Expires,
                Secure = cookie.Secure,
                HttpOnly = cookie.HttpOnly,
                Path = cookie.Path,
                SameSite = (SameSiteMode)Enum.Parse(typeof(SameSiteMode), cookie.SameSite.ToString())
            };
#pragma warning restore RCS1197

            HttpContextWrapper.Current.Response.Cookies.Append(cookie.Name, cookie.Value, options);
        }
    }
}
