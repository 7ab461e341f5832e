/*
 * Thin extension wrappers over Convert for Base64; null input and malformed text throw as Convert
 * does.
 */
using System;

namespace MeldaRix.Libraries.Common.Extensions
{
    public static class Base64Extensions
    {
        public static string ToBase64(this byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] FromBase64(this string base64)
        {
            return Convert.FromBase64String(base64);
        }
    }
}
