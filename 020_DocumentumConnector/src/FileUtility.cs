/*
 * Maps configured network shares and client-supplied paths onto file system entries, and runs
 * every disk access under the impersonated request identity. Paths become opaque ids: each path is
 * encrypted with a configured key and then encoded. GetDecryptedFolderPathById reverses that step
 * before a path reaches Get, GetChildren or GetContent. Each method that touches the disk pairs
 * Auth.Impersonate with Auth.UnImpersonate on every exit path, and most failures are rethrown as
 * ODataException with NotFound, so callers see one error shape. GetContent copies a whole file or
 * a requested byte range into a MemoryStream and rewinds it for the caller.
 */
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using DocumentumConnector.Util;

using System.Xml.Serialization;
using OnPremise = DocumentumConnector.Util.OnPremise;
using File = System.IO.File;

namespace DocumentumConnector
{
	//This is a utility class for dealing with files.
	//It's basically a wrapper around System.IO.File class but the aim is to encode URL's so the client can't attack the server.
	public static class FileUtility
	{
		#region Items

		/// <summary>
		/// Builds one entry per share read from NSShares.config. A null collection from
		/// GetNetworkShares becomes an empty one, so the result is an empty list rather than null.
		/// A share whose path cannot be resolved makes Get throw, which aborts the whole list.
		/// </summary>
		public static List<FileSystemInfo> Get()
		{
			var rshares = new List<FileSystemInfo>();
			foreach (var share in DocumentumConnector.FileUtility.GetNetworkShares() ?? new NShareCollection())
			{
				var fi = FileUtility.Get(share.Path);
				rshares.Add(fi);
			}
			return rshares;
		}

		/// <summary>
		/// Describes the virtual root: Id and StreamID both carry the configured account id, and
		/// Path is the fixed string /root rather than a physical location.
		/// </summary>
		public static MeldaRix.Api.Models.Folder GetRoot()
		{
			MeldaRix.Api.Models.Folder folder = new Folder();

			//get base path from config file
			string basepath = GetAccountID();
			folder.Id = basepath;           //this is the account id
			folder.Path = "/root";             //the relative path of folder in the file system
			folder.StreamID = basepath;
			return folder;
		}


		//given a physical path, return FoldeInfo or FileInfo object
		public static FileSystemInfo Get(string path)
		{
			// A null or empty path is reported as NotFound, the same status as a missing item.
			if (string.IsNullOrEmpty(path))
			{
				LogManager.WriteLog(LogLevel.Trace, LogMessageType.Response, string.Format("Missing 'id' or 'path' parameter."));
				throw new ODataException(HttpStatusCode.NotFound, "File path could not be resolved.");
			}

			FileSystemInfo item = null;
			// The ODataException thrown for a null item is caught below and rethrown with the same
			// message, so every failure here surfaces as NotFound carrying the inner message.
			try
			{
				item = GetItem(path);
				if (item == null)
				{
					LogManager.WriteLog(LogLevel.Trace, LogMessageType.Response, string.Format("Item not found."));
					throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLog(LogLevel.Trace, LogMessageType.Response, string.Format("Exception: \n{0} \n{1}.", ex.Message, ex.StackTrace));
				throw new ODataException(HttpStatusCode.NotFound, ex.Message);
			}


			LogManager.WriteLog1(LogLevel.Info, LogMessageType.Outgoing, string.Format("Get Exit."));

			return item;
		}

		//refactored so the only encryption code lives in one place, easier to maintain
		public static MeldaRix.Api.Models.Item GetEncryptedPath(string path)
		{
			MeldaRix.Api.Models.Item item = new Item();
			string key = OnPremise.GetEncryptionKey();

			// The StreamID depends only on the path, so it stays stable for a given file or
			// folder.
			string encodedId = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(path, key));
			// Folders get an Id equal to the StreamID. Files get an Id built from the path plus
			// the last write time, so when a file is rewritten its Id changes but its StreamID
			// does not.
			if (isFolder(path))
			{
				item.Id = encodedId;
			}
			else
			{
				// do this one to force a reload of the file if the file has been updated with a new version
				string lastWriteTimeUtc = File.GetLastWriteTimeUtc(path).ToString();
				item.Id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(path + lastWriteTimeUtc, key));
			}
			item.StreamID = encodedId;

			return item;
		}

		//given a path, this gives you the children of that folder.
		//this function should just check if we're dealing with a folder or a file, and give appropriate output. 
		//this function will throw an exception if the input is not a directory/folder
		public static List<FileSystemInfo> GetChildren(string path)
		{
			List<FileSystemInfo> children = new List<FileSystemInfo>();
			// Returns null rather than an empty list for a null or empty path. For an existing
			// path that is a file it throws NotFound, and isFolder itself throws NotFound for a
			// missing path.
			if (string.IsNullOrEmpty(path))
			{
				LogManager.WriteLog(LogLevel.Trace, LogMessageType.Response, string.Format("Missing 'id' or 'path' parameter."));
				return null;
			}
			if (isFolder(path))
			{
				DirectoryInfo item = new DirectoryInfo(path);
				// The listing runs under the request identity, and the finally block reverts it
				// even when enumeration throws, before the array is copied into a list.
				WindowsImpersonationContext context = DocumentumConnector.Util.Auth.Impersonate();
				FileSystemInfo[] files;
				try
				{
					files = item.GetFileSystemInfos();
				}
				finally
				{
					DocumentumConnector.Util.Auth.UnImpersonate(context);
				}
				children = files.ToList();
			}
			else
				throw new ODataException(HttpStatusCode.NotFound, "Children is only defined in Folders.");
			return children;
		}

		public static string GetDecryptedFolderPathById(string id)
		{
			string encodedId = id;
			string key = OnPremise.GetEncryptionKey();

			// Reverses GetEncryptedPath by decoding the id, decrypting it with the same configured
			// key, and then dropping everything from the first '?' onward. A '?' at index 0 is
			// kept because the check needs idx > 0. For example, a decrypted 'C:\a\b?x' yields
			// 'C:\a\b'.
			encodedId = OnPremise.DecodeId(id);
			string path = EncryptionService.Instance.DecryptFromBase64(encodedId, key);
			int idx = path.IndexOf('?');
			if (idx > 0)
				path = path.Substring(0, idx);
			return path;
		}

		//given a physical path, return a DirectoryInfo or FileInfo object read as the current user
		private static FileSystemInfo GetItem(string path)
		{
			LogManager.WriteLog1(LogLevel.Info, LogMessageType.Outgoing, string.Format("GetItem Enter."));
			string itemPath = path;
			// The outer impersonation is undone on every exit: in the catch before rethrowing, and
			// after the DirectoryInfo or FileInfo is built.
			WindowsImpersonationContext context = DocumentumConnector.Util.Auth.Impersonate();
			bool folderPath;
			try
			{
				folderPath = isFolder(path);
			}
			catch
			{
				DocumentumConnector.Util.Auth.UnImpersonate(context);
				throw;
			}
			if (folderPath)
			{
				DirectoryInfo folder = new DirectoryInfo(itemPath);
				DocumentumConnector.Util.Auth.UnImpersonate(context);
				return folder;
			}
			FileInfo file = new FileInfo(itemPath);
			DocumentumConnector.Util.Auth.UnImpersonate(context);
			return file;
		}

		public static bool isFolder(string path)
		{
			// Reads attributes under the request identity. A missing or inaccessible path throws
			// NotFound instead of returning false, so false means the path exists and is not a
			// directory.
			WindowsImpersonationContext context = DocumentumConnector.Util.Auth.Impersonate();
			try
			{
				if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
				{
					DocumentumConnector.Util.Auth.UnImpersonate(context);
					return true;
				}
			}
			catch (Exception ex)
			{
				DocumentumConnector.Util.Auth.UnImpersonate(context);
				throw new ODataException(HttpStatusCode.NotFound, ex.Message);
			}
			DocumentumConnector.Util.Auth.UnImpersonate(context);
			return false;
		}


		//copies the binary contents of a file, or the byte range requested in the Range header, into the output stream

		public static long GetContent(HttpContext context, string filePath, MemoryStream outputStream)
		{
			// Returns the number of bytes copied into outputStream. It returns 0 when the Range
			// start is negative, past the end of the file, or after the end position.
			var request = context.Request;
			int totalBytesRead = 0;
			WindowsImpersonationContext imper_context = null;
			System.IO.FileStream inputStream = null;
			try
			{
				imper_context = DocumentumConnector.Util.Auth.Impersonate();
				inputStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

				int startPos = 0;
				int endPos = 0;
				long length = inputStream.Length;
				long contentLength = 0;

				if (request.Headers["Range"] != null)
				{
					// The header is split on '=' and '-', so 'bytes=100-199' gives start 100 and
					// end 199.
					string[] sRange = request.Headers["Range"].Split('=', '-');
					startPos = Convert.ToInt32(sRange[1]);
					// An open-ended range runs to the last byte, capped at int.MaxValue because
					// positions are ints. For example, a 500-byte file with 'bytes=100-' gives end
					// 499.
					endPos = sRange[2].Length > 0 ? Convert.ToInt32(sRange[2]) : (int)Math.Min(length - 1, int.MaxValue);
					if (startPos < 0 || startPos >= length || startPos > endPos)
					{
						// This early return skips the cleanup at the end of the try, so it closes
						// the file and reverts impersonation itself.
						inputStream.Close();
						DocumentumConnector.Util.Auth.UnImpersonate(imper_context);
						return 0;
					}
					// Both ends are inclusive: 100-199 is 100 bytes.
					contentLength = (endPos - startPos + 1);
				}
				else
				{
					contentLength = length;
				}

				// With no Range header, startPos stays 0 and the whole file is copied.
				inputStream.Seek(startPos, System.IO.SeekOrigin.Begin);

				long bytesLeft = contentLength;

				int read = 0;
				var buffer = new byte[256 * 1024]; // 256k
				// Each read takes at most the buffer size or the bytes left. A zero read means the
				// file ended first, for example when the end position lies past the file length,
				// so the returned count can be smaller than contentLength.
				while (bytesLeft > 0)
				{
					read = inputStream.Read(buffer, 0, (int)Math.Min(buffer.Length, bytesLeft));
					if (read == 0)
						break; // end of file occurred.
					if (read > 0)
					{
						outputStream.Write(buffer, 0, read);
						outputStream.Flush();
						bytesLeft -= read; // track how many more bytes we've got to read
						totalBytesRead += read; // track how many bytes we've actually read
					}
				}
				//always want to have the output stream at pos 0 so the caller doesn't have to worry about this
				outputStream.Seek(0, System.IO.SeekOrigin.Begin);

				inputStream.Close();
				// Setting the stream to null tells the catch block that it is already closed.
				inputStream = null;
				DocumentumConnector.Util.Auth.UnImpersonate(imper_context);
			}
			catch (Exception ex)
			{
				// Any failure, including a malformed Range value, closes the file and reverts
				// impersonation if they were set up, then surfaces as NotFound.
				if (inputStream != null)
					inputStream.Close();
				if (imper_context != null)
					DocumentumConnector.Util.Auth.UnImpersonate(imper_context);
				throw new ODataException(HttpStatusCode.NotFound, ex.Message);
			}
			return totalBytesRead;
		}

		#endregion

		#region Utility Methods
		//Currently a one account per ODATA server
		//When NDrive is configured with RemoteStorage, we simply return AcctID in the config file

		public static string GetAccountID()
		{
			return OnPremise.ReadFromConfigFile("AcctID");
		}

		private static string GetExternalAddress()
		{
			return OnPremise.ReadFromConfigFile("RSExtAddress");
		}

		public static string AddPathTerminate(string path)
		{
			// Appends a backslash only when one is missing, so 'C:\data' becomes 'C:\data\' and
			// 'C:\data\' is returned unchanged.
			if (path.EndsWith(@"\"))
				return path;
			else
				return path + @"\";
		}

		public static NShareCollection GetNetworkShares()
		{
			///  Load Network Share Info from config file
			string NSXmlFile = System.Web.HttpContext.Current.Server.MapPath("~/NSShares.config");
			FileStream f = null;
			NShareCollection nshares = null;
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(NSConfig));
				// OpenOrCreate creates an empty config file on first use instead of failing.
				f = new FileStream(NSXmlFile, FileMode.OpenOrCreate);
				if (f != null)
				{
					// A zero-length file is not deserialized, which leaves the result null. A read
					// or parse error is logged and also returns null, not an exception.
					if (f.Length > 0)
						nshares = ((NSConfig)serializer.Deserialize(f)).NShares;
					f.Close();
					f.Dispose();
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLog(LogLevel.Trace, LogMessageType.Response, string.Format("Rest.folder::Page_Load Exception: \n{0} \n{1}.", ex.Message, ex.StackTrace));
				if (f != null)
				{
					f.Close();
					f.Dispose();
				}
			}
			return nshares;
		}

		public static long GetDirectorySize(string path)
		{
			// Sums only the files directly inside path, not those in subfolders. Any error returns
			// 0, so 0 can mean an empty folder or a failure.
			LogManager.WriteLog1(LogLevel.Info, LogMessageType.Outgoing, string.Format("Rest.folder::GetDirectorySize Enter."));
			long size = 0;
			WindowsImpersonationContext context = null;
			try
			{
				context = DocumentumConnector.Util.Auth.Impersonate();
				// Calculate All Files Size In Current Folder
				string[] files = Directory.GetFiles(path, "*.*");

				foreach (string fileInfo in files)
				{
					FileInfo fileInf = new FileInfo(fileInfo);
					size = size + fileInf.Length;
				}
				DocumentumConnector.Util.Auth.UnImpersonate(context);
			}
			catch (Exception ex)
			{
				LogManager.WriteLog(LogLevel.Trace, LogMessageType.Response, string.Format("Exception: \n{0} \n{1}.", ex.Message, ex.StackTrace));
				if (context != null)
					DocumentumConnector.Util.Auth.UnImpersonate(context);
				size = 0;
			}
			LogManager.WriteLog1(LogLevel.Info, LogMessageType.Outgoing, string.Format("Rest.folder::GetDirectorySize Exit."));

			return size;
		}

		public static string FormatForFileSystem(string input)
		{
			// Path separators, ':' and '|' become '-', a double quote becomes a single quote, and
			// '*', '?', '<' and '>' are dropped.
			input = input.Replace(@"\", "-");
			input = input.Replace("/", "-");
			input = input.Replace(":", "-");
			input = input.Replace("*", "");
			input = input.Replace("?", "");
			input = input.Replace("\"", "'");
			input = input.Replace("<", "");
			input = input.Replace(">", "");
			input = input.Replace("|", "-");

			// Any remaining characters the platform rejects in file names are removed, escaped so
			// they can sit inside the bracket class.
			string unsafeRegexChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
			string regex = string.Format("[{0}]+", unsafeRegexChars);
			input = Regex.Replace(input, regex, "");

			// Trimming repeats because removing trailing dots can expose whitespace. For example,
			// 'name . ' becomes 'name ' after the first pass and 'name' after the second.
			do
			{
				input = input.Trim().TrimEnd('.');
			} while (input.Length > 0 && Char.IsWhiteSpace(input[input.Length - 1]));

			return input;
		}

		#endregion
	}
}
