// Stands in for SharePoint's client object model taxonomy (Microsoft.SharePoint.Client.Taxonomy): managed-metadata
// fields, their values, and term lookup in the SharePoint stand-in's term store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>
    /// AllowMultipleValues, Open and TermSetId read the field's data with fallbacks (the field
    /// type, false, Guid.Empty) and skip the not-initialized check, so a field whose data lacks
    /// them gives these defaults where SharePoint's client library throws
    /// PropertyOrFieldNotInitializedException for a property that was not loaded.
    /// </summary>
    public class TaxonomyField : Field
    {
        internal TaxonomyField(ClientRuntimeContext context, JObject data) : base(context, data)
        {
        }

        public bool AllowMultipleValues => Data.Value<bool?>("allowMultipleValues") ?? TypeAsString == "TaxonomyFieldTypeMulti";

        public bool Open => Data.Value<bool?>("open") ?? false;

        public Guid TermSetId => Data.Value<string>("termSetId") is string id ? Guid.Parse(id) : Guid.Empty;

        public void SetFieldValueByValue(ListItem item, TaxonomyFieldValue taxValue)
        {
            item[InternalName] = taxValue;
        }

        public void SetFieldValueByValueCollection(ListItem item, TaxonomyFieldValueCollection taxValueCollection)
        {
            item[InternalName] = taxValueCollection;
        }
    }

    public class TaxonomyFieldValue
    {
        public string Label { get; set; }

        public string TermGuid { get; set; }

        public int WssId { get; set; } = -1;

        internal static TaxonomyFieldValue FromJson(JObject o)
        {
            return new TaxonomyFieldValue { Label = o.Value<string>("label"), TermGuid = o.Value<string>("termGuid"), WssId = o.Value<int?>("wssId") ?? -1 };
        }

        internal JObject ToJson()
        {
            return new JObject { ["label"] = Label, ["termGuid"] = TermGuid, ["wssId"] = WssId };
        }
    }

    public class TaxonomyFieldValueCollection : IEnumerable<TaxonomyFieldValue>
    {
        private readonly List<TaxonomyFieldValue> values;

        internal TaxonomyFieldValueCollection(IEnumerable<TaxonomyFieldValue> values)
        {
            this.values = values.ToList();
        }

        /// <summary>Values from their text form "WssId;#Label|TermGuid;#..." (or "Label|TermGuid;Label|TermGuid").</summary>
        public TaxonomyFieldValueCollection(ClientRuntimeContext context, string fieldValue, Field field)
        {
            values = new List<TaxonomyFieldValue>();
            foreach (var part in (fieldValue ?? string.Empty).Split(new[] { ";#", ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int pipe = part.IndexOf('|');
                if (pipe > 0)
                {
                    values.Add(new TaxonomyFieldValue { Label = part.Substring(0, pipe), TermGuid = part.Substring(pipe + 1) });
                }
            }
        }

        public int Count => values.Count;

        public TaxonomyFieldValue this[int index] => values[index];

        public IEnumerator<TaxonomyFieldValue> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TaxonomySession : ClientObject
    {
        private TaxonomySession(ClientRuntimeContext context) : base(context)
        {
        }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            return new TaxonomySession(context);
        }

        public Term GetTerm(Guid termId)
        {
            return new Term(Context, termId);
        }

        public TermStore GetDefaultSiteCollectionTermStore()
        {
            return new TermStore(Context);
        }

        /// <summary>
        /// Refresh does nothing here or in TermStore and TermSet, so loading a session, store or
        /// set fetches nothing, unlike SharePoint's client library, which loads their properties.
        /// </summary>
        internal override void Refresh()
        {
        }
    }

    public class TermStore : ClientObject
    {
        internal TermStore(ClientRuntimeContext context) : base(context)
        {
        }

        public TermSet GetTermSet(Guid termSetId)
        {
            return new TermSet(Context, termSetId);
        }

        internal override void Refresh()
        {
        }
    }

    public class TermSet : ClientObject
    {
        internal TermSet(ClientRuntimeContext context, Guid id) : base(context)
        {
            Id = id;
            Terms = new ClientObjectCollection<Term>(context, () => ((JArray)context.Call("GET", "terms", new Dictionary<string, string> { ["set"] = id.ToString() }))
                .Select(t => new Term(context, (JObject)t)));
        }

        public Guid Id { get; }

        /// <summary>The terms of the set (TermCollection); load it to read them.</summary>
        public ClientObjectCollection<Term> Terms { get; }

        internal override void Refresh()
        {
        }
    }

    public class Term : ClientObject
    {
        private readonly Guid id;

        internal Term(ClientRuntimeContext context, Guid id) : base(context)
        {
            this.id = id;
        }

        internal Term(ClientRuntimeContext context, JObject data) : this(context, Guid.Parse((string)data["id"]))
        {
            Data = data;
        }

        public Guid Id => id;

        public string Name => Get<string>(nameof(Name));

        internal override void Refresh()
        {
            Data = (JObject)Context.Call("GET", "term", new Dictionary<string, string> { ["id"] = id.ToString() });
        }
    }
}
