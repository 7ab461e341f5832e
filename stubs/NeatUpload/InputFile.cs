// Stands in for NeatUpload's InputFile control (Brettle.Web.NeatUpload.InputFile): a file field on a Web Forms page
// whose posted file is kept in a temporary file, hashed (MD5) while it is written there.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Brettle.Web.NeatUpload
{
    public class InputFile : HtmlInputFile
    {
        private FileInfo _tmpFile;
        private string _finalHash;
        private Stream _fileContent;

        private HttpPostedFile Posted
        {
            get
            {
                var request = Context?.Request;
                if (request == null || request.Files.Count == 0)
                {
                    return null;
                }
                return request.Files[UniqueID] ?? request.Files[ID];
            }
        }

        /// <summary>True when the request carried a file (with a name) for this field.</summary>
        public bool HasFile
        {
            get { var posted = Posted; return posted != null && !string.IsNullOrEmpty(posted.FileName); }
        }

        /// <summary>The client's file name without any client-side folder.</summary>
        public string FileName
        {
            get
            {
                var name = Posted?.FileName;
                return name == null ? null : name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            }
        }

        public long ContentLength => Posted?.ContentLength ?? 0;

        public string ContentType => Posted?.ContentType;

        /// <summary>The temporary file holding the upload; written on first use.</summary>
        public FileInfo TmpFile
        {
            get
            {
                if (_tmpFile == null && HasFile)
                {
                    var dir = Path.Combine(Path.GetTempPath(), "NeatUpload");
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, Guid.NewGuid().ToString("N"));
                    using (var md5 = MD5.Create())
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    {
                        var input = Posted.InputStream;
                        input.Position = 0;
                        var buffer = new byte[81920];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            md5.TransformBlock(buffer, 0, read, null, 0);
                            output.Write(buffer, 0, read);
                        }
                        md5.TransformFinalBlock(buffer, 0, 0);
                        _finalHash = BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
                    }
                    _tmpFile = new FileInfo(path);
                }
                return _tmpFile;
            }
        }

        /// <summary>MD5 of the upload as lower-case hex.</summary>
        public string FinalHash
        {
            get { var _ = TmpFile; return _finalHash; }
        }

        /// <summary>The upload's content, read from the temporary file.</summary>
        public Stream FileContent
        {
            get
            {
                if (_fileContent == null && TmpFile != null)
                {
                    _fileContent = new FileStream(TmpFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                return _fileContent;
            }
        }

        /// <summary>Moves the uploaded file to <paramref name="path"/>; with Overwrite an existing file there is replaced.</summary>
        public void MoveTo(string path, MoveToOptions options)
        {
            var tmp = TmpFile ?? throw new InvalidOperationException("No file was uploaded.");
            _fileContent?.Dispose();
            _fileContent = null;
            if (options == MoveToOptions.Overwrite && File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tmp.FullName, path);
            _tmpFile = new FileInfo(path);
        }

        protected override void OnUnload(EventArgs e)
        {
            _fileContent?.Dispose();
            if (_tmpFile != null && _tmpFile.DirectoryName == Path.Combine(Path.GetTempPath(), "NeatUpload"))
            {
                try { _tmpFile.Delete(); } catch (IOException) { }
            }
            base.OnUnload(e);
        }
    }
}
