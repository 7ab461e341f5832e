using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;


namespace MeldaRix.StorageCenter.Connector.Web.Shared.SSO
{
	/// <summary>
	/// Exchanges a platform sign-on ticket, decrypts it, and logs the user on to Active Directory.
	/// </summary>
	public class CwcSSOHelper : ICwcSSOHelper
	{
		private readonly IMeldaRixClientFactory _meldaRixClientFactory = new MeldaRixClientFactory();
		private static readonly string AD_DOMAIN = "AD-Domain";

		/// <summary>
		/// Implementation of ICwcSSOHelper.AuthenticateAsync
		/// Retriece encrypted SSO creds from API. Decrypt them. And then Authenticate them
		/// and retrieve the CWC SSO user principal
		/// </summary>
		/// <param name="connectorSSO"></param>
		/// <returns></returns>
		public async Task<IPrincipal> AuthenticateAsync(ConnectorSSO connectorSSO)
		{
			// An empty or blank key is rejected before any network call is made.
			if(String.IsNullOrWhiteSpace(connectorSSO.EncryptionKey))
			{
				throw new ArgumentNullException(nameof(connectorSSO));
			}

			//Get The actual SSO creds from the platform
			ConnectorSSOCredentials creds = await this.FetchCwcSsoCredsAsync(connectorSSO.Id);
			
			//Use the encryptionkey to decrypt the creds
			this.DecryptEncryptedCreds(creds, connectorSSO.EncryptionKey);

			//Authenticate and retrieve user principal
			return GetPrincipalContext(creds);
		}


		/// <summary>
		/// Retrieve Encrypted CWC SSO credentials from API, parse the credential to get
		/// username and encrypted password and return it.
		/// </summary>
		/// <param name="ticketId">Platform SSO ticket id</param>
		/// <returns></returns>
		private async Task<ConnectorSSOCredentials> FetchCwcSsoCredsAsync(string ticketId)
		{
			// After the try block this is never null. A missing result throws instead of
			// returning.
			ConnectorSSOCredentials creds = null;
			try
			{
				var client = this._meldaRixClientFactory.CreateSFClient();
				var uri = client.ConnectorSSO.GetEntityUriFromId(ticketId);
				ConnectorSSOCredential ssoCred = await client.ConnectorSSO.Exchange(uri).ExecuteAsync();
				if(ssoCred != null)
				{
					// Reads DsAuthUser without a null check, so a ticket with no user throws and
					// is logged below.
					creds = new ConnectorSSOCredentials { EncryptedCredentials = ssoCred.EncryptedCredentials, ActiveDirectoryUserId = ssoCred.DsAuthUser.UserPrincipalName };
				}
				else
				{
					throw new Exception("Unable to exchange connectorSSOCreds from Platform");
				}
			}
			catch (Exception ex)
			{
				// The error is logged here and then rethrown unchanged, so the caller still sees
				// the original exception.
				LogManager.WriteLog(LogLevel.Error, LogMessageType.SecurityAuditFailure, "SSOUtility/FetchCwcSsoCreds: Exception occurred while fething Encrypted Credential, Exception: " + ex.ToString());				
				throw;
			}

			return creds;
		}


		/// <summary>
		/// Decrypt the encrypted credentials using the SFSSO private Key.
		/// Store the decrypted credentials in the DecryptedCredentials variable of the parameter creds.
		/// </summary>
		/// <param name="creds">encrypted creds</param>
		/// <param name="key">CwcSSO private decryption key</param>
		private void DecryptEncryptedCreds(ConnectorSSOCredentials creds, string key)
		{
			try
			{
				if(creds == null)
				{
					throw new ArgumentNullException(nameof(creds));
				}

				var utf8 = new UTF8Encoding(false);
				byte[] toDecrypt;
				byte[] raw;
				byte[] decryptionKey;
				byte[] decryptionIv;
				bool compressed;
				string decryptedData;
				// The ticket is web-safe Base64 wrapping UTF-8 text, and that text is itself
				// standard Base64 of a flag byte followed by the ciphertext.
				UnpackEncrypted(utf8.GetString(FromWebsafeBase64(creds.EncryptedCredentials)), out toDecrypt, out compressed);
				// The key is decoded from web-safe Base64 and then split into the AES key and the
				// IV.
				SplitKeyData(FromWebsafeBase64(key), out decryptionKey, out decryptionIv);
				raw = Symmetric(toDecrypt, decryptionKey, decryptionIv, false);
				decryptedData = utf8.GetString(raw);


				creds.DecryptedCredentials = decryptedData;
			}
			catch(Exception ex)
			{				
				LogManager.WriteLog(LogLevel.Error, LogMessageType.SecurityAuditFailure, "SSOUtility/DecryptEncryptedCreds Failed to decrypt credentials. Exception: " + ex.ToString());
				throw;
			}
		}


		/// <summary>
		/// Authenticate the decrypted encrytpted credentials to active directory and retrieve the user principal
		/// This is the web user that will actually be authenticated on the CWC instance.
		/// </summary>
		/// <param name="creds"></param>
		/// <returns></returns>
		private static IPrincipal GetPrincipalContext(ConnectorSSOCredentials creds)
		{
			// A configured domain takes priority. When none is configured, the domain of the
			// process account is used.
			string adDomain = Configuration.Get(AD_DOMAIN);
			if(string.IsNullOrEmpty(adDomain))
			{
				adDomain = Environment.UserDomainName;
			}

			var identity = ADAuthenticationSSO.GetWindowsIdentity(
				adDomain,
				creds.ActiveDirectoryUserId,
				creds.DecryptedCredentials,
				ADAuthenticationSSO.LogonSessionType.NetworkCleartext,
				ADAuthenticationSSO.LogonProvider.Default);

			if(identity != null)
			{
				return new System.Security.Principal.WindowsPrincipal(identity);
			}

			// A null identity means the logon failed. The reason was already logged in
			// ADAuthenticationSSO.
			throw new UnauthorizedAccessException();
		}


		/// <summary>
		/// The layout is byte 0 for the flag and bytes 1 to n for the payload. Empty input throws
		/// when the arrays are sized.
		/// </summary>
		private static void UnpackEncrypted(string packed, out byte[] toDecrypt, out bool compressed)
		{
			var unpacked = Convert.FromBase64String(packed);
			toDecrypt = new byte[unpacked.Length - 1];
			Array.Copy(unpacked, 1, toDecrypt, 0, toDecrypt.Length);
			compressed = Convert.ToBoolean(unpacked[0]);
		}


		private static void SplitKeyData(byte[] newKeyData, out byte[] key, out byte[] iv)
		{
			if(newKeyData == null)
			{
				throw new ArgumentNullException(nameof(newKeyData));
			}

			// The input needs at least the 4-byte length prefix plus one more byte.
			if(newKeyData.Length <= 4)
			{
				throw new ArgumentException("too short");
			}

			// The format is a little-endian Int32 key length, then the key bytes, then the IV,
			// which takes all remaining bytes. For example, 4+16+16=36 bytes gives a 16-byte key
			// and a 16-byte IV.
			var keyLength = BitConverter.ToInt32(newKeyData, 0);
			var ivLength = newKeyData.Length - (keyLength + 4);
			key = new byte[keyLength];
			iv = new byte[ivLength];
			Array.Copy(newKeyData, 4, key, 0, keyLength);
			Array.Copy(newKeyData, keyLength + 4, iv, 0, ivLength);
		}

		/// <summary>
		/// Uses AES with the provider defaults, which are CBC mode and PKCS7 padding. Decryption
		/// therefore throws on a wrong key or on altered data.
		/// </summary>
		private static byte[] Symmetric(byte[] data, byte[] key, byte[] iv, bool encrypt)
		{
			using(var symAlgo = new AesCryptoServiceProvider())
			using(var transform = encrypt
									? symAlgo.CreateEncryptor(key, iv)
									: symAlgo.CreateDecryptor(key, iv))
			{
				return ApplyCryptoTransform(transform, data);
			}
		}

		private static byte[] ApplyCryptoTransform(ICryptoTransform transform, byte[] toTransform)
		{
			if(transform == null)
			{
				throw new ArgumentNullException(nameof(transform));
			}

			if(toTransform == null)
			{
				throw new ArgumentNullException(nameof(toTransform));
			}

			using(var ms = new System.IO.MemoryStream())
			{
				// Disposing the CryptoStream flushes the final padded block, so ToArray has to be
				// called after this using block ends.
				using(var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
				{
					cs.Write(toTransform, 0, toTransform.Length);
				}
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Null input returns null and empty input returns an empty array. Any other input is
		/// converted to standard Base64 and decoded.
		/// </summary>
		private static byte[] FromWebsafeBase64(string websafeBase64)
		{
			if(websafeBase64 == null)
			{
				return null;
			}

			if(websafeBase64.Length == 0)
			{
				return new byte[] { };
			}

			var builder = new StringBuilder(websafeBase64);
			// The web-safe alphabet maps back as follows: '*' becomes '=', '_' becomes '/', and
			// '-' becomes '+'.
			builder.Replace('*', '=');
			builder.Replace('_', '/');
			builder.Replace('-', '+');
			// Restores padding that was stripped. A length of 6 gives 18%4=2, so "==" is appended.
			// A length of 7 gives 21%4=1, so "=" is appended. Either way the result is 8
			// characters.
			switch(3 * builder.Length % 4)
			{
				case 1:
					builder.Append("=");
					break;
				case 2:
					builder.Append("==");
					break;
			}
			return Convert.FromBase64String(builder.ToString());
		}
	}
}
