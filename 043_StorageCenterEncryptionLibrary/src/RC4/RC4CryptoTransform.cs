/*
 * Generates an RC4 keystream and XORs it onto data, so the same TransformBlock call both encrypts
 * and decrypts. The 256-byte state permutation and the two indices x and y make up the whole
 * cipher position. They can be read out and set back to resume a stream.
 */
using System;

namespace StorageCenter.EncryptionLibrary.RC4
{
    public class RC4CryptoTransform : IDisposable
    {
        private byte[] _state;
		private byte _x;
		private byte _y;

		public byte X
		{
			get { return _x; }
		}

		public byte Y
		{
			get { return _y; }
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the live state through it.
		/// </summary>
		public byte[] State
		{
			get { return (byte[])_state.Clone(); }
		}

		public RC4CryptoTransform(byte[] key)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			SetKey(key, key.Length);
		}

		/// <summary>
		/// Runs the key schedule first, then replaces its result with the given indices and state
		/// to resume a saved position. The state array is used as given, not copied.
		/// </summary>
		public RC4CryptoTransform(byte[] key, byte x, byte y, byte[] state)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			SetKey(key, key.Length);

			_x = x;
			_y = y;
			_state = state;
		}

		/// <summary>
		/// Zeroes the state and indices and drops the state array, so the object cannot transform
		/// data afterwards.
		/// </summary>
		public void Dispose()
		{
			Reset();
			if (_state != null)
			{
				Array.Clear(_state, 0, _state.Length);
			}

			_state = null;
		} 

		/// <summary>
		/// Byte arithmetic wraps modulo 256, so x cycles through 1..255 and back to 0, and every
		/// index stays inside the 256-byte state. The method returns inputCount. Zero input
		/// produces no output and leaves the position unchanged.
		/// </summary>
		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			ValidateInput(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);

			for (int i = 0; i < inputCount; i++)
			{
				_x++;
				_y = (byte)(_state[_x] + _y);

				Swap(_state, _x, _y);

				byte t = (byte)(_state[_x] + _state[_y]);
				outputBuffer[outputOffset + i] = (byte)(inputBuffer[inputOffset + i] ^ _state[t]);
			}

			return inputCount;
		}
		
		/// <summary>
		/// Keeps the caller's array itself, so later changes to that array affect this transform.
		/// </summary>
		public void SetTransformState(byte x, byte y, byte[] state) {
			_x = x;
			_y = y;
			_state = state;
		}

		/// <summary>
		/// Fills the state with 0..255, then swaps entries driven by the key bytes, repeating the
		/// key when it is shorter than 256 bytes. An empty key makes i % length divide by zero.
		/// </summary>
		private void SetKey(byte[] key, int length)
		{
			if (_state == null)
			{
				_state = new byte[256];
			}

			int i;
			for (i = 0; i < 256; i++)
			{
				_state[i] = (byte)i;
			}

			int j = 0;
			for (i = 0; i < 256; i++)
			{
				j = (j + key[i % length] + _state[i]) & 255;
				Swap(_state, i, j);
			}

			Reset();
		}

		private static void Swap(byte[] s, int i, int j)
		{
			byte c = s[i];

			s[i] = s[j];
			s[j] = c;
		}

		private void Reset()
		{
			_x = _y = 0;
		}

		/// <summary>
		/// Checks that both buffers can hold inputCount bytes from their offsets; for example,
		/// offset 8 with count 4 needs a buffer of at least 12 bytes.
		/// </summary>
		private static void ValidateInput(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			if (inputBuffer == null)
				throw new ArgumentNullException("inputBuffer");

			if (inputOffset < 0)
				throw new ArgumentOutOfRangeException("inputOffset", "< 0");

			if (inputCount < 0)
				throw new ArgumentOutOfRangeException("inputCount", "< 0");

			if (inputOffset > (inputBuffer.Length - inputCount))
				throw new ArgumentException("inputBuffer", "inputBuffer");

			if (outputBuffer == null)
				throw new ArgumentNullException("outputBuffer");

			if (outputOffset < 0)
				throw new ArgumentOutOfRangeException("outputOffset", "< 0");
			
			if (outputOffset > (outputBuffer.Length - inputCount))
				throw new ArgumentException("outputBuffer", "outputBuffer");
		} 
    }
}
