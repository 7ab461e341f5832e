/*
 * Turns SharePoint client field definitions and a list item's values into MetadataTag objects for
 * the API model. ComposeMetadataListForItem filters a file's fields and passes each one to
 * ComposeMetadataTagFromSharePointField. That method fills the common properties and then branches
 * on the field's CSOM type to a per-type helper, which sets Value, FieldType and type-specific
 * limits or formats. Values are read from an already loaded list item, and the field properties
 * used must already be loaded on the client context. CreateMetadataList is a separate path that
 * builds plain Metadata entries from a list of strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Common.MeldaRixSDK;
using File = Microsoft.SharePoint.Client.File;


namespace SharePointConnector.Util
{
    public class MetadataComposer
    {
        /// <summary>
        /// Hidden, read-only and computed fields are skipped. Every tag that is kept shares one
        /// ODataContext built from the current request URL, so this needs an active HTTP request.
        /// </summary>
        public static List<Metadata> ComposeMetadataListForItem(List<Field> itemFields, File file)
        {
            var meta = new List<Metadata>();
            var oDataContext = new ODataContext(HttpContext.Current.Request.Url, null);

		    foreach (Field field in itemFields)
		    {
		        if (field.Hidden || field.ReadOnlyField)
		            continue;

		        if (field.FieldTypeKind.Equals(FieldType.Computed))
		            continue;

		        var metadataTag = ComposeMetadataTagFromSharePointField(field, file.ListItemAllFields);

		        if(metadataTag == null)
		            continue;

                metadataTag.Context = oDataContext;
                meta.Add(metadataTag);
		    }
            return meta;
        }

        /// <summary>
        /// Returns null only for a null field. Fields of a type not handled below still yield a tag
        /// with the common properties, but no Value or FieldType is assigned.
        /// </summary>
        public static MetadataTag ComposeMetadataTagFromSharePointField(Field spField, ListItem allFields = null)
        {
            if(spField == null)
                return null;

            var metadataTag = new MetadataTag()
            {
                DefaultValue = spField.DefaultValue ?? string.Empty,
                Name = spField.Title,
                IsHidden = spField.Hidden,
                IsRequired = spField.Required,
                InternalName = spField.InternalName
            };
            metadataTag.Properties.Add("InternalName", spField.InternalName);

            // Without a list item, or when the item has no value for the field, the value is an
            // empty string. The date and taxonomy helpers depend on that empty-string case.
            var valueToUpdate = allFields?[spField.InternalName] ?? string.Empty;

            if (spField.FieldTypeKind.Equals(FieldType.Boolean))
            {
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.FieldType = MetadataTagType.Boolean;
            }
            else if (spField is FieldText)
            {
                var spText = (FieldText)spField;
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.MaxLength = spText.MaxLength;
                metadataTag.FieldType = MetadataTagType.Text;
            }
            else if (spField is FieldMultiLineText)
            {
            
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.FieldType = MetadataTagType.MultiLineText;		        
            }
            else if (spField is FieldCurrency)
            {
                var spCurrency = (FieldCurrency)spField;
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.LocaleId = spCurrency.CurrencyLocaleId;
                metadataTag.MaximumValue = spCurrency.MaximumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.MinimumValue = spCurrency.MinimumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.FieldType = MetadataTagType.Currency;
                ParseXmlToUpdateNumberField(spCurrency.SchemaXml, metadataTag);		        
            }
            else if (spField is FieldNumber)
            {
                var spNumber = (FieldNumber)spField;
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.MinimumValue = spNumber.MinimumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.MaximumValue = spNumber.MaximumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.FieldType = MetadataTagType.Number;
                ParseXmlToUpdateNumberField(spNumber.SchemaXml, metadataTag);		        
            }
            else if (spField is TaxonomyField)
            {
                var taxonomyField = (TaxonomyField)spField;
                UpdateTaxonomyField(valueToUpdate, taxonomyField, metadataTag);
            }
            else if (spField is FieldChoice)
            {
                var spChoice = (FieldChoice)spField;
                UpdateChoiceField(valueToUpdate, spChoice, metadataTag);
            }
            else if (spField is FieldMultiChoice)
            {
                var spMultiChoice = (FieldMultiChoice)spField;
                UpdateMultiChoiceField(valueToUpdate, spMultiChoice, metadataTag);
            }
            else if (spField is FieldDateTime)
            {
                var spDateTime = (FieldDateTime)spField;
                UpdateDateField(valueToUpdate, spDateTime, metadataTag);
            }
            return metadataTag;
        }

        /// <summary>
        /// Creates one Metadata per value, all with the same name and context, in input order. A
        /// null or empty sequence gives an empty list.
        /// </summary>
        public static List<Metadata> CreateMetadataList(
            IEnumerable<string> metadataValues, 
            string propertyName,
            ODataContext context)
        {
            var metadata = new List<Metadata>();
            
            if (metadataValues != null && metadataValues.Any())
            {
                foreach (var mv in metadataValues)
                {
                    metadata.Add(new Metadata(null, context)
                    {
                        Name = propertyName,
                        Value = mv
                    });
                }
            }
            return metadata;
        }

        /// <summary>
        /// Reads the Decimals and Percentage attributes of the field's root Field element.
        /// Malformed XML or a non-numeric Decimals value throws. bool.Parse ignores case, so "TRUE"
        /// is accepted. A missing attribute leaves the property as it was.
        /// </summary>
        private static void ParseXmlToUpdateNumberField(string xmlSchema, MetadataTag metadataTag)
        {
            var xdoc = new XmlDocument();
            xdoc.LoadXml(xmlSchema);
            var field = xdoc.SelectSingleNode("Field");

            if (field == null)
                return;

            var decimals = field.Attributes?["Decimals"];

            if (decimals != null)
            {
                metadataTag.DecimalPlaces = int.Parse(decimals.Value);
            }
            var percentage = field.Attributes?["Percentage"];

            if (percentage != null)
            {
                metadataTag.IsPercentage = bool.Parse(percentage.Value);
            }              
        }

        /// <summary>
        /// Joins the labels with commas and no trailing comma: labels A, B and C give "A,B,C", and
        /// an empty collection gives "".
        /// </summary>
        private static string ConvertTaxonomyLabelCollectionToDelimitedString(TaxonomyFieldValueCollection fieldValueCollection)
        {
            var delimitedLabelBuilder = new StringBuilder();
            for (var i = 0; i < fieldValueCollection.Count; i++)
            {
                delimitedLabelBuilder.Append(fieldValueCollection[i].Label);
                if (i < fieldValueCollection.Count - 1)
                {
                    delimitedLabelBuilder.Append(",");
                }
            }

            return delimitedLabelBuilder.ToString();
        }
        /// <summary>
        /// Dates are shown in the current culture. "g" (short date and time) is used when the
        /// display format is DateTime, and "d" (short date) otherwise.
        /// </summary>
        private static void UpdateDateField(
            object valueToUpdate, 
            FieldDateTime spDateTime, 
            MetadataTag metadataTag)
        {
            var displayFormat = spDateTime.DisplayFormat;
            metadataTag.DateFormat = displayFormat.ToString();

            // An empty default becomes null, so the client sees no default rather than an empty
            // date.
            if (string.IsNullOrEmpty(metadataTag.DefaultValue))
            {
                metadataTag.DefaultValue = null;
            }
            else
            {
                // The literal token "[today]" is replaced by today's date at midnight, formatted
                // for the field.
                if (metadataTag.DefaultValue.Equals("[today]"))
                {
                    var now = DateTime.Today;
                    metadataTag.DefaultValue = now.ToString(displayFormat.Equals(DateTimeFieldFormatType.DateTime) ? "g" : "d");
                }
                else
                {
                    // A default that cannot be parsed is left as its original text.
                    if (DateTime.TryParse(metadataTag.DefaultValue, out DateTime parsedDateTime))
                    {
                        metadataTag.DefaultValue = parsedDateTime.ToString(displayFormat.Equals(DateTimeFieldFormatType.DateTime) ? "g" : "d");
                    }
                }
            }

            // A non-empty value is converted to text and parsed back with DateTime.Parse in the
            // current culture, then reformatted. Text that does not parse throws here.
            metadataTag.Value = (!valueToUpdate.Equals(string.Empty)) 
                ? DateTime.Parse(valueToUpdate.ToString()).ToString(displayFormat.Equals(DateTimeFieldFormatType.DateTime) ? "g" : "d")
                : string.Empty;

            metadataTag.FieldType = MetadataTagType.Date;
        }

        /// <summary>
        /// The value is always a single string: an array such as {"Red","Blue"} becomes "Red,Blue".
        /// Any other non-string value becomes null.
        /// </summary>
        private static void UpdateMultiChoiceField(
            object valueToUpdate, 
            FieldMultiChoice spMultiChoice, 
            MetadataTag metadataTag)
        {
            metadataTag.AllowUserInput = spMultiChoice.FillInChoice;
            metadataTag.AllowMultipleValues = true;
            metadataTag.FieldType = MetadataTagType.MultiChoice;
            const string delimiter = ",";
            metadataTag.Value = (valueToUpdate as string[] != null) ? string.Join(delimiter, valueToUpdate as string[]) : valueToUpdate as string;
        }

        /// <summary>
        /// Only the Dropdown edit format maps to Dropdown; every other format maps to Radiobutton.
        /// A non-string value becomes null.
        /// </summary>
        private static void UpdateChoiceField(
            object valueToUpdate, 
            FieldChoice spChoice, 
            MetadataTag metadataTag)
        {
            metadataTag.Value = valueToUpdate as string;
            metadataTag.FieldType = spChoice.EditFormat.Equals(ChoiceFormatType.Dropdown) 
                ? MetadataTagType.Dropdown 
                : MetadataTagType.Radiobutton;

            metadataTag.AllowUserInput = spChoice.FillInChoice;
            metadataTag.AllowMultipleValues = false;
        }

        /// <summary>
        /// The field's default is expected to hold a term reference with a pipe separator. The text
        /// after the first pipe is used as the term GUID, so "x|y" looks up "y", and the default is
        /// replaced by that term's label. Without a pipe the default is kept unchanged.
        /// </summary>
        public static void UpdateTaxonomyField(
            object valueToUpdate, 
            TaxonomyField spTaxonomyField, 
            MetadataTag metadataTag)
        {

            var guidLabelPair = metadataTag.DefaultValue;
            var pipeIndex = guidLabelPair.IndexOf("|");

            if (pipeIndex != -1)
            {
                var defaultTermGuid = guidLabelPair.Substring(pipeIndex + 1);
                var fieldValue = SharePointUtility.GetTaxonomyFieldValueForGuid(
                    spTaxonomyField.Context, 
                    spTaxonomyField, 
                    defaultTermGuid);

                metadataTag.DefaultValue = fieldValue.Label;
            }
            
            metadataTag.AllowMultipleValues = spTaxonomyField.AllowMultipleValues;
            metadataTag.AllowUserInput = spTaxonomyField.Open;
            // A null AllowMultipleValues counts as false, so such fields get the single-value
            // Taxonomy type.
            metadataTag.FieldType = metadataTag.AllowMultipleValues.GetValueOrDefault()
                ? MetadataTagType.TaxonomyMultipleValues
                : MetadataTagType.Taxonomy;

            
            // A single term gives its label and a collection gives comma-joined labels. Any other
            // value, including the empty string used when there is no item, leaves Value unset.
            if (valueToUpdate is TaxonomyFieldValue)
            {
                metadataTag.Value = ((TaxonomyFieldValue)valueToUpdate).Label;
            }
            else if (valueToUpdate is TaxonomyFieldValueCollection)
            {
                metadataTag.Value = ConvertTaxonomyLabelCollectionToDelimitedString(valueToUpdate as TaxonomyFieldValueCollection);
            }

        }
    }
}
