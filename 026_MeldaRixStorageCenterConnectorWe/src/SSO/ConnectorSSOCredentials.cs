/*
 * Holds one user's SSO credentials: the directory user id, plus encrypted and decrypted forms.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared.SSO
{
	public class ConnectorSSOCredentials
	{
		public string ActiveDirectoryUserId { get; set; }
		public string EncryptedCredentials { get; set; }
		public string DecryptedCredentials { get; set; }		
	}
}
