using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.Common.MeldaRixSDK;

/// <summary>
/// The kind of value a metadata field of a connected document library holds.
/// </summary>
public enum MetadataTagType
{
    Text,
    MultiLineText,
    Number,
    Currency,
    Boolean,
    Date,
    Dropdown,
    Radiobutton,
    MultiChoice,
    Taxonomy,
    TaxonomyMultipleValues
}

/// <summary>
/// One metadata field (a name and value, as Metadata) of an item in a connected document library, with how the
/// library defines the field.
/// </summary>
public class MetadataTag : Metadata
{
    public string? DefaultValue { get; set; }
    public string? InternalName { get; set; }
    public string? DateFormat { get; set; }
    public string? MaximumValue { get; set; }
    public string? MinimumValue { get; set; }
    public bool IsHidden { get; set; }
    public bool IsRequired { get; set; }
    public bool? AllowMultipleValues { get; set; }
    public bool? AllowUserInput { get; set; }
    public bool? IsPercentage { get; set; }
    public int? MaxLength { get; set; }
    public int? DecimalPlaces { get; set; }
    public int? LocaleId { get; set; }
    public MetadataTagType FieldType { get; set; }
}
