/*
 * Maps an upload method to a new uploader instance: Standard, Threaded and Streamed each get their
 * own class. A string overload parses the method name first, and any unmatched value yields null.
 */
using MeldaRix.Api.Models;

namespace DocumentumConnector.Uploaders
{
	/// <summary>
    /// Factory class providing enums to get specific uploaders based on the client request
    /// </summary>
    public class UploaderFactory
    {
        public static Uploader Create(UploadMethod method)
        {
            switch (method)
            {
                case UploadMethod.Standard:
                    return new StandardUploader();
                case UploadMethod.Threaded:
                    return new ThreadedUploader();
                case UploadMethod.Streamed:
                    return new StreamedUploader();
				// Any other enum value, including undefined numeric casts, gives null.
				default:
					return null;
            }
        }

        public static Uploader Create(string method)
        {
            // Parsing ignores case, so "STREAMED" works. A null string throws from ToLower.
            return System.Enum.TryParse(method.ToLower(), true, out UploadMethod realMethod) ? Create(realMethod) : null;
        }
    }
}
