// Stands in for MeldaRix.Extensions.Security.Hashing.MD5Managed of the maker's security library (not served): a
// managed MD5 (RFC 1321), usable on machines in FIPS mode, whose running state can be saved with ToString() and
// restored with FromString() so that a hash over an upload can resume later.
using System;
using System.Globalization;
using System.Text;

namespace MeldaRix.Extensions.Security.Hashing
{
    public class MD5Managed : MD5Base
    {
        private static readonly int[] S =
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21,
        };

        private static readonly uint[] K =
        {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391,
        };

        private readonly uint[] _state = new uint[4];
        private readonly byte[] _buffer = new byte[64];
        private readonly uint[] _x = new uint[16];
        private int _bufferCount;
        private long _totalBytes;

        public MD5Managed()
        {
            Initialize();
        }

        public override void Initialize()
        {
            _state[0] = 0x67452301;
            _state[1] = 0xefcdab89;
            _state[2] = 0x98badcfe;
            _state[3] = 0x10325476;
            _bufferCount = 0;
            _totalBytes = 0;
            Array.Clear(_buffer, 0, _buffer.Length);
        }

        protected override void AppendData(byte[] array, int ibStart, int cbSize)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (ibStart < 0 || cbSize < 0 || ibStart > array.Length - cbSize)
            {
                throw new ArgumentOutOfRangeException(nameof(cbSize));
            }

            _totalBytes += cbSize;

            if (_bufferCount > 0)
            {
                int take = Math.Min(64 - _bufferCount, cbSize);
                Buffer.BlockCopy(array, ibStart, _buffer, _bufferCount, take);
                _bufferCount += take;
                ibStart += take;
                cbSize -= take;
                if (_bufferCount < 64)
                {
                    return;
                }

                ProcessBlock(_buffer, 0);
                _bufferCount = 0;
            }

            while (cbSize >= 64)
            {
                ProcessBlock(array, ibStart);
                ibStart += 64;
                cbSize -= 64;
            }

            if (cbSize > 0)
            {
                Buffer.BlockCopy(array, ibStart, _buffer, 0, cbSize);
                _bufferCount = cbSize;
            }
        }

        protected override byte[] FinishHash()
        {
            long bitLength = _totalBytes * 8;
            int padLength = (_bufferCount < 56 ? 56 : 120) - _bufferCount;
            var padding = new byte[padLength + 8];
            padding[0] = 0x80;
            for (int i = 0; i < 8; i++)
            {
                padding[padLength + i] = (byte)(bitLength >> (8 * i));
            }

            long total = _totalBytes;
            AppendData(padding, 0, padding.Length);
            _totalBytes = total;

            var hash = new byte[16];
            for (int i = 0; i < 4; i++)
            {
                hash[i * 4] = (byte)_state[i];
                hash[i * 4 + 1] = (byte)(_state[i] >> 8);
                hash[i * 4 + 2] = (byte)(_state[i] >> 16);
                hash[i * 4 + 3] = (byte)(_state[i] >> 24);
            }

            return hash;
        }

        /// <summary>
        /// The running state: four state words, the byte count and the pending bytes, as
        /// "aaaaaaaa.bbbbbbbb.cccccccc.dddddddd.count.pendinghex".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var word in _state)
            {
                sb.Append(word.ToString("x8", CultureInfo.InvariantCulture)).Append('.');
            }

            sb.Append(_totalBytes.ToString(CultureInfo.InvariantCulture)).Append('.');
            for (int i = 0; i < _bufferCount; i++)
            {
                sb.Append(_buffer[i].ToString("x2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Restores a running state saved by ToString.
        /// </summary>
        public void FromString(string state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            var parts = state.Split('.');
            if (parts.Length != 6)
            {
                throw new FormatException("Invalid MD5 state.");
            }

            var words = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                words[i] = uint.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            long totalBytes = long.Parse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture);
            string pending = parts[5];
            if (pending.Length % 2 != 0 || pending.Length / 2 >= 64 || totalBytes % 64 != pending.Length / 2)
            {
                throw new FormatException("Invalid MD5 state.");
            }

            Initialize();
            Array.Copy(words, _state, 4);
            _totalBytes = totalBytes;
            _bufferCount = pending.Length / 2;
            for (int i = 0; i < _bufferCount; i++)
            {
                _buffer[i] = byte.Parse(pending.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
        }

        private void ProcessBlock(byte[] block, int offset)
        {
            for (int i = 0; i < 16; i++)
            {
                int j = offset + i * 4;
                _x[i] = (uint)(block[j] | block[j + 1] << 8 | block[j + 2] << 16 | block[j + 3] << 24);
            }

            uint a = _state[0], b = _state[1], c = _state[2], d = _state[3];
            for (int i = 0; i < 64; i++)
            {
                uint f;
                int g;
                if (i < 16)
                {
                    f = (b & c) | (~b & d);
                    g = i;
                }
                else if (i < 32)
                {
                    f = (d & b) | (~d & c);
                    g = (5 * i + 1) % 16;
                }
                else if (i < 48)
                {
                    f = b ^ c ^ d;
                    g = (3 * i + 5) % 16;
                }
                else
                {
                    f = c ^ (b | ~d);
                    g = (7 * i) % 16;
                }

                uint temp = d;
                d = c;
                c = b;
                uint sum = a + f + K[i] + _x[g];
                b = b + ((sum << S[i]) | (sum >> (32 - S[i])));
                a = temp;
            }

            _state[0] += a;
            _state[1] += b;
            _state[2] += c;
            _state[3] += d;
        }

    }
}
