namespace NetworkShareConnector.Util
{
    using System.Security.Principal;
    using System.Web;

    /// <summary>
    /// Callers must pass the returned context to UnImpersonate to end impersonation.
    /// </summary>
    public static class AuthLegacy
	{
		/// <summary>
		/// Performs impersonation based on the current identity of the HttpContext
		/// </summary>
		public static WindowsImpersonationContext Impersonate()
		{
			// use the current windows principal identity to impersonate windows user
			if (HttpContext.Current.User.Identity is WindowsIdentity windowsIdentity && windowsIdentity.IsAuthenticated)
			{
				return windowsIdentity.Impersonate();
			}

			// Null means no impersonation took place; UnImpersonate accepts null.
			return null;
		}

		/// <summary>
		/// Revert any impersonation if impersonated
		/// </summary>
		/// <param name="context"></param>
		public static void UnImpersonate(WindowsImpersonationContext context)
		{
			context?.Undo();
		}
	}
}
