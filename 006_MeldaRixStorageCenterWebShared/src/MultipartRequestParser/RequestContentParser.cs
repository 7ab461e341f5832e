/*
 * Returns the bytes of an uploaded request body. Multipart content is first saved as files in
 * tempDir by CustomMultipartFormDataStreamProvider. The first saved file is then read into memory
 * and deleted. Any other content is read straight from the request stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Web.Shared.MultipartRequestParser
{
    public class RequestContentParser : IRequestContentParser
    {
        public byte[] GetFileData(HttpRequestMessage request, string tempDir)
        {
            byte[] fileData = null;

            if (request.Content.IsMimeMultipartContent())
            {
                var lstFileNames = new List<string>();
                string filePath = tempDir;
                var provider = new CustomMultipartFormDataStreamProvider(filePath);

                // The multipart read runs on a long-running task while the caller blocks on Wait,
                // keeping the method synchronous.
                Task.Factory.StartNew(
                    () =>
                    {
                        var readTask = request.Content.ReadAsMultipartAsync(provider).Result;

                        return readTask.Contents;
                    },
                    CancellationToken.None, TaskCreationOptions.LongRunning,
                    TaskScheduler.Default
                ).Wait();

                foreach (var fileData1 in provider.FileData)
                {
                    lstFileNames.Add(Path.GetFileName(fileData1.LocalFileName));
                }

                // The file name is appended to tempDir by plain concatenation, so tempDir must end
                // with a directory separator. Only the first saved file is returned.
                filePath += lstFileNames.FirstOrDefault();
                var length = (int)new FileInfo(filePath).Length;
                fileData = new byte[length];
                var FS = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                FS.Read(fileData, 0, length);
                FS.Close();
                // The saved file is removed once its bytes are in memory.
                File.Delete(filePath);
            }
            else
            {
                request.Content.ReadAsStreamAsync().ContinueWith(t =>
                {
                    Stream stream = t.Result;
                    // The array is sized from stream.Length, so the stream must support Length. An
                    // empty body gives an empty array.
                    fileData = new byte[stream.Length];

                    if (fileData.Length != 0)
                        stream.Read(fileData, 0, fileData.Length);
                }).Wait();
            }

            return fileData;
        }
    }
}
