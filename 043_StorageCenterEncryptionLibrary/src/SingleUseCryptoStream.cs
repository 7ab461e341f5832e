using System;
using System.IO;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary
{
    // This class takes ownership of the transform and owned objects and will dispose them when the CryptoStream is closed.
    internal class SingleUseCryptoStream : CryptoStream
    {
        private readonly ICryptoTransform _transform;
        private readonly IDisposable[] _owned;

        /// <summary>
        /// The base stream is left open because leaveOpen is passed as true; only the transform and
        /// the owned objects are disposed here.
        /// </summary>
        public SingleUseCryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode, params IDisposable[] owned) : base(stream, transform, mode, true)
        {
            _transform = transform;
            _owned = owned;
        }

        protected override void Dispose(bool disposing)
        {
            // The base is disposed first so the final block is flushed through the transform
            // before the transform itself is disposed.
            base.Dispose(disposing);
            if(disposing)
            {
                _transform.Dispose();
                foreach (var item in _owned)
                {
                    item.Dispose();
                }
            }
        }
    }
}
