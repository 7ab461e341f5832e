/*
 * Registers the library's options and singleton services with Microsoft dependency injection. The
 * configuration overload binds the configuration to EncryptionOptions and passes it to the options
 * overload. Values are applied through Configure, so each non-null value overrides what earlier
 * configuration set, and a null options object changes nothing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace StorageCenter.EncryptionLibrary
{
	public static class DependencyInjectionExtensions
	{
		#region Public Interface

		public static void AddStorageCenterEncryption(this IServiceCollection services, IConfiguration configuration)
		{
			// Get returns null when the configuration has nothing to bind, and the other overload
			// accepts that.
			AddStorageCenterEncryption(services, configuration.Get<EncryptionOptions>());
		}

		public static void AddStorageCenterEncryption(this IServiceCollection services, EncryptionOptions options)
		{
			// The lambda runs when the options are first resolved, not here, and it reads the
			// captured object at that time.
			services.Configure<EncryptionOptions>(opts =>
			{
				opts.AwsKmsAccessKey = options?.AwsKmsAccessKey ?? opts.AwsKmsAccessKey;
				opts.AwsKmsSecretKey = options?.AwsKmsSecretKey ?? opts.AwsKmsSecretKey;
				opts.DisableEncryption = options?.DisableEncryption ?? opts.DisableEncryption;
				opts.FipsOnly = options?.FipsOnly ?? opts.FipsOnly;
				opts.SecretS3EncryptionValue = options?.SecretS3EncryptionValue ?? opts.SecretS3EncryptionValue;
				opts.SharedEncryptionSecretKey = options?.SharedEncryptionSecretKey ?? opts.SharedEncryptionSecretKey;
			});

			// Add our required services
			services.AddSingleton<KMS.IKmsProviderFactory, KMS.KmsProviderFactory>();
			// Singletons, so a single Encryption and EncryptionWrapper per container share the
			// configured options.
			services.AddSingleton<IEncryption, Encryption>();
			services.AddSingleton<IEncryptionWrapper, EncryptionWrapper>();
		}

		#endregion
	}
}
