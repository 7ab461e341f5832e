// Stands in for SharePoint's client object model fields (Microsoft.SharePoint.Client.Field and its typed kinds): the
// columns of a list as the SharePoint stand-in describes them.
using System;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum FieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8,
        Number = 9, Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16,
        Calculated = 17, File = 18, Attachments = 19, User = 20, Recurrence = 21, CrossProjectLink = 22, ModStat = 23,
        Error = 24, ContentTypeId = 25, PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28, AllDayEvent = 29,
        WorkflowEventType = 30, Geolocation = 31, OutcomeChoice = 32, MaxItems = 33,
    }

    public enum ChoiceFormatType
    {
        Dropdown = 0,
        RadioButtons = 1,
    }

    public enum DateTimeFieldFormatType
    {
        DateOnly = 0,
        DateTime = 1,
    }

    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, JObject data) : base(context)
        {
            Data = data;
        }

        public string InternalName => Get<string>(nameof(InternalName));

        public string Title => Get<string>(nameof(Title));

        /// <summary>
        /// A value missing from the data gives false here. In the client object model a property
        /// that was not loaded throws PropertyOrFieldNotInitializedException instead.
        /// </summary>
        public bool Required => Data.Value<bool?>("required") ?? false;

        public bool Hidden => Data.Value<bool?>("hidden") ?? false;

        public bool ReadOnlyField => Data.Value<bool?>("readOnlyField") ?? false;

        public string DefaultValue => Data.Value<string>("defaultValue");

        public FieldType FieldTypeKind => Get<FieldType>(nameof(FieldTypeKind));

        public string TypeAsString => Data.Value<string>("typeAsString") ?? FieldTypeKind.ToString();

        /// <summary>The field's schema: the stand-in's own schemaXml, or one made of the field's name, title and type.</summary>
        public string SchemaXml => Data.Value<string>("schemaXml")
            ?? new System.Xml.Linq.XElement("Field", new System.Xml.Linq.XAttribute("Name", InternalName),
                new System.Xml.Linq.XAttribute("DisplayName", Title), new System.Xml.Linq.XAttribute("Type", TypeAsString)).ToString();

        /// <summary>
        /// Loading a field does nothing here, so it keeps the values it was built from; client
        /// object model code would fetch them again from the server.
        /// </summary>
        internal override void Refresh()
        {
        }

        internal static Field FromJson(ClientRuntimeContext context, JObject data)
        {
            string type = data.Value<string>("typeAsString");
            if (type == "TaxonomyFieldType" || type == "TaxonomyFieldTypeMulti")
            {
                return new TaxonomyField(context, data);
            }
            switch (data["fieldTypeKind"].ToObject<FieldType>())
            {
                case FieldType.Text: return new FieldText(context, data);
                case FieldType.Note: return new FieldMultiLineText(context, data);
                case FieldType.Number: return new FieldNumber(context, data);
                case FieldType.Currency: return new FieldCurrency(context, data);
                case FieldType.Choice: return new FieldChoice(context, data);
                case FieldType.MultiChoice: return new FieldMultiChoice(context, data);
                case FieldType.DateTime: return new FieldDateTime(context, data);
                default: return new Field(context, data);
            }
        }
    }

    public class FieldText : Field
    {
        internal FieldText(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public int MaxLength => Data.Value<int?>("maxLength") ?? 255;
    }

    public class FieldMultiLineText : Field
    {
        internal FieldMultiLineText(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }
    }

    public class FieldNumber : Field
    {
        internal FieldNumber(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public double MinimumValue => Data.Value<double?>("minimumValue") ?? double.MinValue;

        public double MaximumValue => Data.Value<double?>("maximumValue") ?? double.MaxValue;
    }

    public class FieldCurrency : FieldNumber
    {
        internal FieldCurrency(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public int CurrencyLocaleId => Data.Value<int?>("currencyLocaleId") ?? 1033;
    }

    public class FieldMultiChoice : Field
    {
        internal FieldMultiChoice(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public bool FillInChoice => Data.Value<bool?>("fillInChoice") ?? false;

        public string[] Choices => Data["choices"]?.ToObject<string[]>() ?? new string[0];
    }

    public class FieldChoice : FieldMultiChoice
    {
        internal FieldChoice(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public ChoiceFormatType EditFormat => Data["editFormat"]?.ToObject<ChoiceFormatType>() ?? ChoiceFormatType.Dropdown;
    }

    public class FieldDateTime : Field
    {
        internal FieldDateTime(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public DateTimeFieldFormatType DisplayFormat => Data["displayFormat"]?.ToObject<DateTimeFieldFormatType>() ?? DateTimeFieldFormatType.DateOnly;
    }
}
