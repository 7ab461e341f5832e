using System.Collections;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Web.Shared.ApiCommon
{
    /// <summary>
    /// Name/value response that keeps keys in insertion order, since the dictionary alone does not
    /// promise an order.
    /// </summary>
    public class CompoundResponse : IEnumerable
    {
        private Dictionary<string, object> data;
        private List<string> keyOrder;

        public CompoundResponse()
        {
            data = new Dictionary<string, object>();
            keyOrder = new List<string>();
        }

        /// <summary>
        /// Arguments alternate key, value. An odd count throws when reading the missing value, a
        /// non-string key throws on the cast, and a repeated key throws from Dictionary.Add.
        /// </summary>
        public CompoundResponse(params object[] nameValuePairs)
            : this()
        {
            // The index moves forward inside the body, two steps per pair: ("a", 1, "b", 2) gives
            // keys a then b.
            for (int i = 0; i < nameValuePairs.Length; )
            {
                var key = (string)nameValuePairs[i++];
                var value = nameValuePairs[i++];

                keyOrder.Add(key);
                data.Add(key, value);
            }
        }

        /// <summary>
        /// The given dictionary is kept, not copied, so later changes to it show up here, and keys
        /// added to it afterwards are missing from keyOrder.
        /// </summary>
        public CompoundResponse(Dictionary<string, object> dict)
            : this()
        {
            foreach (var pair in dict)
                keyOrder.Add(pair.Key);

            data = dict;
        }

        /// <summary>
        /// A duplicate key throws only after it has been added to keyOrder, so keyOrder then holds
        /// it twice.
        /// </summary>
        public void Add(string key, object value)
        {
            keyOrder.Add(key);
            data.Add(key, value);
        }

        public void Add(string key, string structureName, IEnumerable<CompoundResponse> value)
        {
            // The structure name is folded into the key, so "files" with "file" is stored under
            // "files{file", and GetValue needs that full key.
            key = key + "{" + structureName;
            keyOrder.Add(key);
            data.Add(key, value);
        }

        /// <summary>
        /// Flattens to alternating key, value in insertion order, the same shape the params
        /// constructor accepts.
        /// </summary>
        public object[] ToArray()
        {
            var list = new List<object>();

            foreach (var key in keyOrder)
            {
                list.Add(key);
                list.Add(data[key]);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Rebuilds through ToArray, so the dictionary returned is a fresh one, separate from this
        /// instance.
        /// </summary>
        public Dictionary<string, object> GetAll()
        {
            var all = new CompoundResponse(ToArray());
            return all.data;
        }

        /// <summary>
        /// Lets a collection initializer fill the response with Add(key, value) pairs.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetAll().GetEnumerator();
        }

        /// <summary>
        /// Tries to get the value for the given key.  If we can't find it, null is returned.
        /// </summary>
        /// <param name="key">the key to look for (the "name" of the name value pair added with .Add())</param>
        /// <returns></returns>
        public object GetValue(string key)
        {
            object val;

            if (!this.data.TryGetValue(key, out val))
            {
                return null;
            }

            return val;
        }
    }
}
