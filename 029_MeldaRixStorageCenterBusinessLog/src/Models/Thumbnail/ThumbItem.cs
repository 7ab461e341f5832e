/*
 * A named thumbnail payload that reports its serialized size and sorts by the length of its data.
 */
using System;
using System.Text;
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Thumbnail
{
    public class ThumbItem : IComparable
    {
        string _filename;
        byte[] _data;

        public ThumbItem(string filename, byte[] data)
        {
            _filename = filename;
            _data = data;
        }

        public int SerializedLength
        {
            get
            {
                // The layout is a two-byte name length, the UTF-8 name, a four-byte data length,
                // then the data. For example, "a.jpg" with 100 bytes gives 2+5+4+100 = 111. A null
                // name or null data throws here, unlike Length.
                return sizeof(Int16) + Encoding.UTF8.GetByteCount(_filename) //filename and its length
                    + sizeof(Int32) + _data.Length; //data and its length
            }
        }

        public string Filename { get { return _filename; } set { _filename = value; } }

        public byte[] Data { get { return _data; } set { _data = value; } }

        public int Length
        {
            get
            {
                // A null payload counts as length 0, so it ties with an empty payload and sorts
                // before any longer one.
                if (_data == null)
                {
                    return 0;
                }
                return _data.Length;
            }
        }

        /// <summary>
        /// Sorting uses data length only and ignores the name; a null argument or one that is not a
        /// ThumbItem compares as equal and returns 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            var compareToItem = obj as ThumbItem;
            if (compareToItem == null)
            {
                return 0;
            }

            return Length.CompareTo(compareToItem.Length);
        }

    }
}
