/*
 * Bundles a Type with a file path and section name, compared by value.
 */
using System;
namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
public record ProductComponentConfigurationStorageItem(Type Type, string FilePath, string SectionName);
