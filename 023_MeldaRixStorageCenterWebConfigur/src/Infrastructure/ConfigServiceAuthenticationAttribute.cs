/*
 * Decides, before MVC runs an action, whether a ConfigService request may proceed; when
 * ValidateApiRequests is off it lets everything through. Otherwise a request carrying any X-Szc
 * header is checked as a signed request: timestamp, nonce, SHA-256 body hash, method, raw target
 * and zone ID go into an expected signature, and then the nonce is claimed in a replay store. A
 * request without those headers is checked against a query-string "h" signature instead. POST and
 * PUT must also run on the primary server, and any refusal ends the request with a 403 HTML page.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using MeldaRix.Libraries.ConfigService;
using System.Globalization;
using System.Security.Cryptography;

namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure
{
	public class ConfigServiceAuthenticationAttribute : Attribute, IAsyncResourceFilter
	{
		public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
		{
			HttpRequest request = context.HttpContext.Request;
			var logger = context.HttpContext.RequestServices
				.GetRequiredService<ILogger<ConfigServiceAuthenticationAttribute>>();
			var configurationOptions = context.HttpContext.RequestServices
				.GetRequiredService<IOptionsSnapshot<ConfigurationServiceOptions>>()
				.Value;
			if (!configurationOptions.ValidateApiRequests)
			{
				await next();
				return;
			}

			IConfigServiceAuthenticationContext authentication = context.HttpContext
				.RequestServices
				.GetRequiredService<IConfigServiceAuthenticationContext>();
			// Anything other than GET, HEAD or OPTIONS counts as a mutation, so DELETE and PATCH
			// fall under the strict signing rule even though only POST and PUT get the
			// primary-server check.
			bool isMutation = !HttpMethods.IsGet(request.Method) &&
				!HttpMethods.IsHead(request.Method) &&
				!HttpMethods.IsOptions(request.Method);
			// This only logs; such a mutation is still refused below, because the signed path
			// needs the enabled flag and a replay directory, and the legacy path rejects mutations
			// when signing is required.
			if (isMutation && configurationOptions.RequireSignedMutations &&
				(!configurationOptions.EnableSignedMutations ||
				string.IsNullOrWhiteSpace(configurationOptions.SignedMutationReplayDirectory)))
			{
				logger.LogError("Strict ConfigService mutation signatures require an enabled shared replay store.");
			}
			bool isAuthorized;
			// Any one of the three headers commits the request to signed validation, so a partial
			// set fails there instead of falling back to the query signature.
			if (request.Headers.ContainsKey("X-Szc-Timestamp") ||
				request.Headers.ContainsKey("X-Szc-Nonce") ||
				request.Headers.ContainsKey("X-Szc-Signature"))
			{
				isAuthorized = configurationOptions.EnableSignedMutations &&
					await ValidateSignedRequest(
						context,
						configurationOptions,
						authentication,
						logger);
			}
			else
			{
				// A legacy signature is accepted for reads, and for mutations only while
				// RequireSignedMutations is off.
				isAuthorized = (!isMutation || !configurationOptions.RequireSignedMutations) &&
					ValidateLegacyRequest(request, authentication);
				if (isAuthorized && isMutation)
				{
					logger.LogWarning("ConfigService validated a legacy mutation signature.");
				}
			}

			if (isAuthorized)
			{
				if (HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method))
				{
					if (!authentication.IsPrimary())
					{
						logger.LogError("ConfigService update called on a non-primary server.");
						isAuthorized = false;
					}
				}
			}

			if (!isAuthorized)
			{
				logger.LogWarning("ConfigService request was not authorized.");

				// Setting Result without calling next short-circuits the pipeline.
				context.Result = new ContentResult
				{
					StatusCode = 403,
					Content = "You do not have permission to view this directory or page.",
					ContentType = "text/html"
				};
				return;
			}

			await next();
		}

		private static bool ValidateLegacyRequest(
			HttpRequest request,
			IConfigServiceAuthenticationContext authentication)
		{
			StringValues signatureValues;
			if (!request.Query.TryGetValue("h", out signatureValues) ||
				signatureValues.Count == 0 ||
				string.IsNullOrEmpty(signatureValues[0]))
			{
				return false;
			}

			string queryString = request.QueryString.Value ?? string.Empty;
			string urlToSign = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{queryString}";
			int queryStartIndex = urlToSign.IndexOf("?&h=", StringComparison.OrdinalIgnoreCase);
			if (queryStartIndex <= 0)
			{
				queryStartIndex = urlToSign.IndexOf("&h=", StringComparison.OrdinalIgnoreCase);
			}

			// Parameters after the signature are not signed, so they are refused.
			if (queryStartIndex <= 0 || urlToSign.IndexOf('&', queryStartIndex + 2) >= 0)
			{
				return false;
			}

			// Query decoding turns '+' into a space, so spaces are restored to '+' before escaping
			// to match the signer's output.
			string requestSignature = Uri.EscapeDataString(signatureValues[0].Replace(" ", "+"));
			string urlBeforeHash = urlToSign.Substring(0, queryStartIndex);
			string passPhrase = authentication.GetPassPhrase();
			string hashedPassphraseSignature = new ConfigServiceUrlSignerUsingHashedPassPhrase()
				.GetHash(urlBeforeHash, passPhrase);
			if (requestSignature == hashedPassphraseSignature)
			{
				return true;
			}

			// The raw-passphrase signer is tried only after the hashed-passphrase one fails, so
			// either form is accepted.
			string rawPassphraseSignature = new ConfigServiceUrlSignerUsingPassPhrase()
				.GetHash(urlBeforeHash, passPhrase);
			return requestSignature == rawPassphraseSignature;
		}

		private static async Task<bool> ValidateSignedRequest(
			ResourceExecutingContext context,
			ConfigurationServiceOptions options,
			IConfigServiceAuthenticationContext authentication,
			ILogger logger)
		{
			HttpRequest request = context.HttpContext.Request;
			StringValues timestampHeader = request.Headers["X-Szc-Timestamp"];
			StringValues nonceHeader = request.Headers["X-Szc-Nonce"];
			StringValues signatureHeader = request.Headers["X-Szc-Signature"];
			// Each header must occur exactly once, and NumberStyles.None admits digits only, so
			// signs, spaces and out-of-range timestamps fail.
			if (timestampHeader.Count != 1 || nonceHeader.Count != 1 || signatureHeader.Count != 1 ||
				!long.TryParse(timestampHeader[0], NumberStyles.None, CultureInfo.InvariantCulture, out long unixSeconds) ||
				unixSeconds < 0 || unixSeconds > 253402300799L)
			{
				return false;
			}

			string nonce = nonceHeader[0]!;
			// The nonce must be exactly 64 lowercase hex characters.
			if (nonce is not { Length: 64 } ||
				nonce.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) ||
				string.IsNullOrEmpty(options.SignedMutationReplayDirectory))
			{
				return false;
			}

			// A registered TimeProvider replaces the system clock.
			TimeProvider timeProvider = context.HttpContext.RequestServices.GetService<TimeProvider>()
				?? TimeProvider.System;
			DateTimeOffset requestTime = timeProvider.GetUtcNow();
			// Allows 300 seconds of skew either way: a timestamp of 1000 passes at clock 1300 but
			// fails at 1301.
			if (Math.Abs(requestTime.ToUnixTimeSeconds() - unixSeconds) > 300L)
			{
				return false;
			}

			byte[] providedSignature;
			try
			{
				providedSignature = Convert.FromBase64String(signatureHeader[0]!);
			}
			catch (FormatException)
			{
				return false;
			}

			// Buffering plus the reset to position 0 after hashing lets model binding read the
			// body again.
			request.EnableBuffering();
			IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			try
			{
				byte[] buffer = new byte[8192];
				int count;
				while ((count = await request.Body.ReadAsync(buffer.AsMemory(0, buffer.Length),
					context.HttpContext.RequestAborted)) != 0)
				{
					hasher.AppendData(buffer, 0, count);
				}

				request.Body.Position = 0;

				// The raw target as received is preferred; the rebuilt escaped form is used only
				// when the server supplies none.
				string? rawTarget = context.HttpContext.Features.Get<IHttpRequestFeature>()?.RawTarget;
				if (string.IsNullOrEmpty(rawTarget))
				{
					rawTarget = $"{request.PathBase.ToUriComponent()}{request.Path.ToUriComponent()}{request.QueryString.ToUriComponent()}";
				}

				string zoneId = context.HttpContext.RequestServices
					.GetRequiredService<IOptionsSnapshot<StorageCenterOptions>>()
					.Value.ZoneId;
				// Blank zone IDs, or zone IDs containing line breaks, are refused before they
				// reach the signing input.
				if (string.IsNullOrWhiteSpace(zoneId) || zoneId.IndexOfAny(['\r', '\n']) >= 0)
				{
					logger.LogError("ConfigService cannot validate signed requests without a valid local zone ID.");
					return false;
				}

				string? expectedSignature = ConfigServiceRequestSignature.SignHashForZone(
					request.Method, rawTarget, hasher.GetHashAndReset(), unixSeconds, nonce,
					authentication.GetPassPhrase(), zoneId);
				// FixedTimeEquals takes the same time whatever bytes differ, once lengths match.
				if (expectedSignature is null ||
					!CryptographicOperations.FixedTimeEquals(
					Convert.FromBase64String(expectedSignature),
					providedSignature))
				{
					return false;
				}

				// The clock is checked again because reading a large body can push the request
				// past the window.
				requestTime = timeProvider.GetUtcNow();
				if (Math.Abs(requestTime.ToUnixTimeSeconds() - unixSeconds) > 300L)
				{
					return false;
				}

				// This runs before the nonce is claimed, so an update refused on a non-primary
				// server leaves its nonce unused.
				if (HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method))
				{
					if (!authentication.IsPrimary())
					{
						logger.LogError("ConfigService update called on a non-primary server.");
						return false;
					}
				}

				// Success depends on TryClaim accepting the nonce; I/O, access and argument errors
				// are logged and refuse the request, while other exceptions propagate.
				try
				{
					var replayStore = new SignedMutationReplayStore(options.SignedMutationReplayDirectory, timeProvider);
					return replayStore.TryClaim(nonce, unixSeconds);
				}
				catch (IOException ex)
				{
					logger.LogError(ex, "ConfigService replay store is unavailable.");
					return false;
				}
				catch (UnauthorizedAccessException ex)
				{
					logger.LogError(ex, "ConfigService replay store access was denied.");
					return false;
				}
				catch (ArgumentException ex)
				{
					logger.LogError(ex, "ConfigService replay store is misconfigured.");
					return false;
				}
			}
			finally
			{
				hasher.Dispose();
			}
		}
	}
}
