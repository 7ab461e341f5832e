/*
 * Ordered name-value collection: a dictionary holds the values and a parallel list records keys in
 * insertion order, so ToArray returns alternating key and value entries in that order. Keys added
 * with a structure name are packed as "key{name", a form that callers split again on '{'.
 */
using System.Collections.Generic;

namespace MeldaRix.Api.Common
{
    public class CompoundResponse
    {
        Dictionary<string, object> data;
        List<string> keyOrder;
        public CompoundResponse()
        {
            data = new Dictionary<string, object>();
            keyOrder = new List<string>();
        }

        /// <summary>
        /// Arguments alternate key, value; an odd count fails when reading the missing last value,
        /// and a repeated key makes Dictionary.Add throw.
        /// </summary>
        public CompoundResponse(params object[] nameValuePairs)
            : this()
        {
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string key = (string)nameValuePairs[i++];
                object value = nameValuePairs[i++];
                keyOrder.Add(key);
                data.Add(key, value);
            }
        }

        public CompoundResponse(Dictionary<string, object> dict)
            : this()
        {
            foreach (KeyValuePair<string, object> kvp in dict)
            {
                keyOrder.Add(kvp.Key);
            }
            // The given dictionary is kept by reference, and its enumeration order at this point
            // becomes the key order.
            this.data = dict;
        }

        public void Add(string key, object value)
        {
            keyOrder.Add(key);
            data.Add(key, value);
        }

        public void Add(string key, string structureName, IEnumerable<CompoundResponse> value)
        {
            // NOTE: stupid, but we have to pack the key and the structure name together since we only store a KeyValuePair
            string keyPlus = key + "{" + structureName;
            // E.g. Add("items", "item", list) stores the key "items{item".
            keyOrder.Add(keyPlus);
            data.Add(keyPlus, value);
        }

        public object[] ToArray()
        {
            List<object> nameValuePairs = new List<object>();
            foreach (string key in keyOrder)
            {
                nameValuePairs.Add(key);
                nameValuePairs.Add(data[key]);
            }
            return nameValuePairs.ToArray();
        }

        public Dictionary<string, object> GetAll()
        {
            // Round-trips through ToArray, so the caller gets a new dictionary built in key order
            // rather than the internal one.
            return (new CompoundResponse(this.ToArray()).data);
        }

        public object GetValue(string key)
        {
            object valueOut;
            if (!data.TryGetValue(key, out valueOut))
            {
                // A missing key gives null, the same result as a key stored with a null value.
                return null;
            }
            else
            {
                return valueOut;
            }
        }
    }
}
