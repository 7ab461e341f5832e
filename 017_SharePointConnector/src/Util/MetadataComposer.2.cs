using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using MeldaRix.Api.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

namespace SharePointConnector.Util
{
    public class MetadataComposer
    {
        /// <summary>
        /// Builds one tag per editable field of the file's list item. Hidden, read-only and
        /// computed fields are skipped. All tags share one ODataContext built from the current
        /// request URL, so this needs a live HttpContext. It also needs file.ListItemAllFields to
        /// be loaded.
        /// </summary>
        public static List<Metadata> ComposeMetadataListForItem(List<Field> itemFields, Microsoft.SharePoint.Client.File file)
        {
            List<Metadata> metadataList = new List<Metadata>();
            var context = new ODataContext(HttpContext.Current.Request.Url, null);

            foreach (Field field in itemFields)
            {
                if ((field.Hidden) || (field.ReadOnlyField))
                {
                    continue;
                }

                // Computed fields are skipped
                if (field.FieldTypeKind.Equals(FieldType.Computed))
                {
                    continue;
                }

                MetadataTag metadataTag = ComposeMetadataTagFromSharePointField(field, file.ListItemAllFields);
                if (metadataTag != null)
                {
                    metadataTag.Context = context;
                    metadataList.Add(metadataTag);
                }
            }
            return metadataList;
        }

        public static MetadataTag ComposeMetadataTagFromSharePointField(Field spField, ListItem allFields = null)
        {
            if (spField == null)
            {
                return null;
            }
            MetadataTag metadataTag = new MetadataTag();

            // Populate the common attributes for all fields
            metadataTag.DefaultValue = spField.DefaultValue ?? string.Empty;
            metadataTag.Name = spField.Title;
            metadataTag.IsHidden = spField.Hidden;
            metadataTag.IsRequired = spField.Required;
            metadataTag.InternalName = spField.InternalName;
            metadataTag.Properties.Add("InternalName", spField.InternalName);
            // Values are looked up by InternalName, not Title. With no list item, every field gets
            // "".
            var fieldValue = allFields == null ? null : allFields[spField.InternalName];

            // If the value is null, we populate it with an empty string to prevent 
            // crashes downstream.
            if (fieldValue == null)
            {
                // Empty string rather than null is the contract the helpers rely on.
                // UpdateDateField compares against string.Empty, and the choice helpers' "as
                // string" then yield "" instead of null.
                fieldValue = String.Empty;
            }
            var valueToUpdate = fieldValue;

            // Branch order matters. In the client object model FieldCurrency derives from
            // FieldNumber, and FieldChoice derives from FieldMultiChoice. Each subtype must
            // therefore be tested before its base, or currency fields become plain numbers and
            // single choices become multi-choice.
            if (spField.FieldTypeKind.Equals(FieldType.Attachments))
            {
                // Illustrates what to do when the name on the sharepoint field isn't obvious
                // (this is really a yes no field, and should be shown as a switch in the UI
                metadataTag.Value = valueToUpdate.ToString();
                // The value is whatever ToString gives for the item's value, or "" when it is
                // missing.
                metadataTag.FieldType = MetadataTagType.Boolean;
            }
            else if (spField is FieldText)
            {
                // Text holds basic types of up to 255 characters
                FieldText fieldText = (FieldText)spField;
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.MaxLength = fieldText.MaxLength;
                metadataTag.FieldType = MetadataTagType.Text;
            }
            else if (spField is FieldMultiLineText)
            {
                // Note holds complex types of 255 or more characters
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.FieldType = MetadataTagType.MultiLineText;
            }
            else if (spField is FieldCurrency)
            {
                // Currency holds currency types, extracting info such as type of currency and 
                // formatting, decimal places for display
                FieldCurrency fieldCurrency = (FieldCurrency)spField;
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.LocaleId = fieldCurrency.CurrencyLocaleId;
                // InvariantCulture keeps the decimal point fixed, so 1.5 is written "1.5" whatever
                // the server culture is.
                metadataTag.MaximumValue = fieldCurrency.MaximumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.MinimumValue = fieldCurrency.MinimumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.FieldType = MetadataTagType.Currency;
                ParseXmlToUpdateNumberField(fieldCurrency.SchemaXml, metadataTag);
            }
            else if (spField is FieldNumber)
            {
                // Number holds percentage data and such, extracting info such as percent sign 
                // and decimal places
                FieldNumber fieldNumber = (FieldNumber)spField;
                metadataTag.Value = valueToUpdate.ToString();
                metadataTag.MinimumValue = fieldNumber.MinimumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.MaximumValue = fieldNumber.MaximumValue.ToString(CultureInfo.InvariantCulture);
                metadataTag.FieldType = MetadataTagType.Number;
                ParseXmlToUpdateNumberField(fieldNumber.SchemaXml, metadataTag);
            }
            else if (spField is TaxonomyField)
            {
                // Taxonomy fields require extra work to get the term guid
                TaxonomyField taxonomyField = (TaxonomyField)spField;
                UpdateTaxonomyField(valueToUpdate, taxonomyField, metadataTag);
            }
            else if (spField is FieldChoice)
            {
                // Choice field in this case is not a multi choice
                FieldChoice fieldChoice = (FieldChoice)spField;
                UpdateChoiceField(valueToUpdate, fieldChoice, metadataTag);
            }
            else if (spField is FieldMultiChoice)
            {
                // MultiChoice field is any variation where multiple values are allowed
                FieldMultiChoice fieldMultiChoice = (FieldMultiChoice)spField;
                UpdateMultiChoiceField(valueToUpdate, fieldMultiChoice, metadataTag);
            }
            else if (spField is FieldDateTime)
            {
                // DateTime may have information such as format and specific date values which
                // need to be collected
                FieldDateTime fieldDate = (FieldDateTime)spField;
                UpdateDateField(valueToUpdate, fieldDate, metadataTag);
            }

            // Fields of any other type, such as lookup, user or boolean, still return a tag with
            // only the common attributes. Their Value and FieldType stay unset.
            return metadataTag;
        }

        /// <summary>
        /// Null or empty input gives an empty list. Otherwise there is one Metadata per value, all
        /// sharing the same Name, in input order.
        /// </summary>
        public static List<Metadata> CreateMetadataList(IEnumerable<string> metadataValues, string propertyName, ODataContext context)
        {
            List<Metadata> metadataList = new List<Metadata>();
            if (metadataValues != null)
            {
                if (metadataValues.Any())
                {
                    foreach (var value in metadataValues)
                    {
                        metadataList.Add(new Metadata(null, context)
                        {
                            Name = propertyName,
                            Value = value
                        });
                    }
                }
            }
            return metadataList;
        }

        #region Private ComposeMetadataTagFromSharePointField Helpers

        /// <summary>
        /// Extracts metadata property details from the SharePoint Xml Schema of a number
        /// </summary>
        /// <param name="metadataTag">The Metadata Tag object to store extracted properties</param>
        /// <param name="xmlSchema">The source SharePoint Xml Schema with the properties</param>
        private static void ParseXmlToUpdateNumberField(string xmlSchema, MetadataTag metadataTag)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws XmlException on malformed schema. "Field" matches only a root element
            // of that name, so any other root leaves the tag untouched. int.Parse throws if
            // Decimals is not an integer. bool.Parse accepts "TRUE" or "false" in any case but
            // throws on "1".
            xmlDoc.LoadXml(xmlSchema);
            XmlNode fieldNode = xmlDoc.SelectSingleNode("Field");
            if (fieldNode != null)
            {
                XmlAttribute decimalsAttr = fieldNode.Attributes["Decimals"];
                if (decimalsAttr != null)
                {
                    metadataTag.DecimalPlaces = int.Parse(decimalsAttr.Value);
                }
                XmlAttribute percentageAttr = fieldNode.Attributes["Percentage"];
                if (percentageAttr != null)
                {
                    metadataTag.IsPercentage = bool.Parse(percentageAttr.Value);
                }
            }
        }

        /// <summary>
        /// Labels are joined with commas and no trailing separator. Labels A, B, C give "A,B,C",
        /// and an empty collection gives "".
        /// </summary>
        private static string ConvertTaxonomyLabelCollectionToDelimitedString(TaxonomyFieldValueCollection fieldValueCollection)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < fieldValueCollection.Count; ++i)
            {
                stringBuilder.Append(fieldValueCollection[i].Label);
                if (i < fieldValueCollection.Count - 1)
                {
                    stringBuilder.Append(",");
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Update the metadata tag object with date field properties
        /// </summary>
        /// <param name="valueToUpdate">Value to store for the metadata tag object</param>
        /// <param name="spDateTime">Metadata field containing the properties that will be written to the tag</param>
        /// <param name="metadataTag">Metadata tag object to insert/update/persist to database</param>
        private static void UpdateDateField(object valueToUpdate, FieldDateTime spDateTime, MetadataTag metadataTag)
        {
            DateTimeFieldFormatType formatType = spDateTime.DisplayFormat;
            metadataTag.DateFormat = formatType.ToString();

            if (string.IsNullOrEmpty(metadataTag.DefaultValue))
            {
                metadataTag.DefaultValue = null;
            }
            else
            {
                DateTime value;
                // "[today]" is resolved when the tag is composed. It is formatted "g" (date and
                // short time) for DateTime fields and "d" (short date) otherwise. A default that
                // neither matches nor parses is kept as it is.
                if (metadataTag.DefaultValue.Equals("[today]"))
                {
                    value = DateTime.Today;
                    metadataTag.DefaultValue = value.ToString(
                        formatType.Equals(DateTimeFieldFormatType.DateTime) ? "g" : "d");
                }
                else if (DateTime.TryParse(metadataTag.DefaultValue, out value))
                {
                    metadataTag.DefaultValue = value.ToString(
                        formatType.Equals(DateTimeFieldFormatType.DateTime) ? "g" : "d");
                }
            }

            // The value round-trips through text in the server's current culture. DateTime.Parse
            // throws FormatException if the value is not date text.
            metadataTag.Value = valueToUpdate.Equals(string.Empty)
                ? string.Empty
                : DateTime.Parse(valueToUpdate.ToString()).ToString(
                    formatType.Equals(DateTimeFieldFormatType.DateTime) ? "g" : "d");
            metadataTag.FieldType = MetadataTagType.Date;
        }

        /// <summary>
        /// Update the metadata tag object with multi-choice field properties
        /// </summary>
        /// <param name="valueToUpdate">Value to store for the metadata tag object</param>
        /// <param name="spMultiChoice">Metadata field containing the properties that will be written to the tag</param>
        /// <param name="metadataTag">Metadata tag object to insert/update/persist to database</param>
        private static void UpdateMultiChoiceField(object valueToUpdate, FieldMultiChoice spMultiChoice, MetadataTag metadataTag)
        {
            metadataTag.AllowUserInput = spMultiChoice.FillInChoice;
            metadataTag.AllowMultipleValues = true;
            metadataTag.FieldType = MetadataTagType.MultiChoice;
            // A string[] is joined with commas, so {"Red","Blue"} becomes "Red,Blue". Any other
            // non-string value sets Value to null.
            metadataTag.Value = (valueToUpdate is string[])
                ? string.Join(",", valueToUpdate as string[]) : valueToUpdate as string;
        }

        /// <summary>
        /// Update the metadata tag object with choice field properties
        /// </summary>
        /// <param name="valueToUpdate">Value to store for the metadata tag object</param>
        /// <param name="spChoice">Metadata field containing the properties that will be written to the tag</param>
        /// <param name="metadataTag">Metadata tag object to insert/update/persist to database</param>
        private static void UpdateChoiceField(object valueToUpdate, FieldChoice spChoice, MetadataTag metadataTag)
        {
            // A non-string value sets Value to null.
            metadataTag.Value = valueToUpdate as string;

            // Dropdown is a choice type, radio buttons have their own type
            metadataTag.FieldType = spChoice.EditFormat.Equals(ChoiceFormatType.Dropdown)
                ? MetadataTagType.Choice : MetadataTagType.RadioButtons;

            metadataTag.AllowUserInput = spChoice.FillInChoice;
            metadataTag.AllowMultipleValues = false;
        }

        /// <summary>
        /// Update the metadata tag object with taxonomy field properties
        /// </summary>
        /// <param name="valueToUpdate">Value to store for the metadata tag object</param>
        /// <param name="spTaxonomyField">Metadata field containing the properties that will be written to the tag</param>
        /// <param name="metadataTag">Metadata tag object to insert/update/persist to database</param>
        public static void UpdateTaxonomyField(object valueToUpdate, TaxonomyField spTaxonomyField, MetadataTag metadataTag)
        {
            // If a default value exists, it needs to be converted to a string so Chrome can display it as
            // plain text in the web part
            var defaultValue = metadataTag.DefaultValue;

            // Default value is in GUID format.  Needs to be parsed and converted 
            // to a term using the Term Store.
            int indexOfPipe = defaultValue.IndexOf("|");
            // The default is expected as "label|guid". Only the text after the first pipe goes to
            // the term store, so "x|y" passes "y". Without a pipe the default stays unchanged.
            // IndexOf throws if DefaultValue is null. ComposeMetadataTagFromSharePointField never
            // passes null, but other callers of this public method must avoid it.
            if (indexOfPipe != -1)
            {
                string strActualGuid = defaultValue.Substring(indexOfPipe + 1);
                var taxonomyFieldValue = SharePointUtility.GetTaxonomyFieldValueForGuid(spTaxonomyField.Context, spTaxonomyField, strActualGuid);
                metadataTag.DefaultValue = taxonomyFieldValue.Label;
            }

            // If the Term Store for a taxonomy field specifies allow special values, SIMS2.0 propagates that to the metadata's allow user input field
            // Any other type of user input is likely to cause trouble, so we just treat it similar to a regular uneditable field
            metadataTag.AllowMultipleValues = spTaxonomyField.AllowMultipleValues;
            metadataTag.AllowUserInput = spTaxonomyField.Open;
            // An unset AllowMultipleValues counts as false, giving a single Taxonomy tag.
            metadataTag.FieldType = metadataTag.AllowMultipleValues.GetValueOrDefault()
                ? MetadataTagType.MultiTaxonomy : MetadataTagType.Taxonomy;

            // Any other value, including the empty string used for a missing value, leaves Value
            // unset.
            if (valueToUpdate is TaxonomyFieldValue)
            {
                metadataTag.Value = ((TaxonomyFieldValue)valueToUpdate).Label;

            }
            else if (valueToUpdate is TaxonomyFieldValueCollection)
            {
                metadataTag.Value = ConvertTaxonomyLabelCollectionToDelimitedString(valueToUpdate as TaxonomyFieldValueCollection);
            }
        }

        #endregion Private ComposeMetadataTagFromSharePointField Helpers
    }
}
