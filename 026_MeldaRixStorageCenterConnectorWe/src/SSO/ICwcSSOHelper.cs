/*
 * Declares the contract for turning a platform connector SSO record into an authenticated
 * principal, asynchronously.
 */
using MeldaRix.Api.Client.Models;
using System.Diagnostics.Contracts;
using System.Security.Principal;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.SSO
{
	public interface ICwcSSOHelper
	{
		Task<IPrincipal> AuthenticateAsync(ConnectorSSO connectorSSO);
	}
}
