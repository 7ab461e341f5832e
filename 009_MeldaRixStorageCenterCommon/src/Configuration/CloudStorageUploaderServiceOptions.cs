/*
 * Holds the Azure and S3 connection settings for the cloud storage uploader. Each string setting
 * has an init accessor for object initialisation and a Set method for later changes, and both
 * write the same backing field. SetOption routes a setting name to the matching Set method, so
 * callers can apply key/value pairs without knowing the property. The retry count and backoff time
 * are init-only.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class CloudStorageUploaderServiceOptions : ComponentOptionsBase
{
    private string? _azureAccountName;
    private string? _azureContainerName;
    private string? _azureEndpointSuffix;
    private string? _azureSecretKey;
    private string? _s3AccessKey;
    private string? _s3EndpointAddress;
    /// <summary>
    /// Kept as text; nothing in this type parses or checks it.
    /// </summary>
    private string? _s3ForcePathStyle;
    private string? _s3SecretKey;
    private string? _s3BucketName;

    public string? AzureAccountName
    {
        get => _azureAccountName;
        init => _azureAccountName = value;
    }

    public string? AzureContainerName
    {
        get => _azureContainerName;
        init => _azureContainerName = value;
    }

    public string? AzureEndpointSuffix
    {
        get => _azureEndpointSuffix;
        init => _azureEndpointSuffix = value;
    }

    public string? AzureSecretKey
    {
        get => _azureSecretKey;
        init => _azureSecretKey = value;
    }

    public string? S3AccessKey
    {
        get => _s3AccessKey;
        init => _s3AccessKey = value;
    }

    public string? S3BucketName
    {
        get => _s3BucketName;
        init => _s3BucketName = value;
    }

    public string? S3EndpointAddress
    {
        get => _s3EndpointAddress;
        init => _s3EndpointAddress = value;
    }

    public string? S3ForcePathStyle
    {
        get => _s3ForcePathStyle;
        init => _s3ForcePathStyle = value;
    }

    public string? S3SecretKey
    {
        get => _s3SecretKey;
        init => _s3SecretKey = value;
    }

    /// <summary>
    /// SetOption cannot reach these two values; only object initialisation sets them.
    /// </summary>
    public int AzureNumberOfRetries { get; init; }
    public TimeSpan AzureRetryBackoffTime { get; init; }

    /// <summary>
    /// Each Set method returns the string it assigned, which is implicitly converted to
    /// VoidCallResult.
    /// </summary>
    public VoidCallResult SetAzureAccountName(string? value) => _azureAccountName = value;

    public VoidCallResult SetAzureContainerName(string? value) => _azureContainerName = value;
        
    public VoidCallResult SetAzureEndpointSuffix(string? value) => _azureEndpointSuffix = value;

    public VoidCallResult SetAzureSecretKey(string? value) => _azureSecretKey = value;

    public VoidCallResult SetS3AccessKey(string? value) => _s3AccessKey = value;

    public VoidCallResult SetS3BucketName(string? value) => _s3BucketName = value;

    public VoidCallResult SetS3EndpointAddress(string? value) => _s3EndpointAddress = value;

    public VoidCallResult SetS3ForcePathStyle(string? value) => _s3ForcePathStyle = value;

    public VoidCallResult SetS3SecretKey(string? value) => _s3SecretKey = value;

    /// <summary>
    /// Keys must match the property names exactly, including case, because each case is a nameof
    /// string. "S3BucketName" calls SetS3BucketName, while "s3bucketname" or "AzureNumberOfRetries"
    /// throws ArgumentException with the key as the parameter name.
    /// </summary>
    public VoidCallResult SetOption(string key, string? value)
    {
        return key switch
        {
            nameof(AzureAccountName) => SetAzureAccountName(value),
            nameof(AzureContainerName) => SetAzureContainerName(value),
            nameof(AzureEndpointSuffix) => SetAzureEndpointSuffix(value),
            nameof(AzureSecretKey) => SetAzureSecretKey(value),
            nameof(S3AccessKey) => SetS3AccessKey(value),
            nameof(S3BucketName) => SetS3BucketName(value),
            nameof(S3EndpointAddress) => SetS3EndpointAddress(value),
            nameof(S3ForcePathStyle) => SetS3ForcePathStyle(value),
            nameof(S3SecretKey) => SetS3SecretKey(value),
            _ => throw new ArgumentException("Unsupported option for CloudStorageUploaderServiceOptions", key)
        };
    }
}
