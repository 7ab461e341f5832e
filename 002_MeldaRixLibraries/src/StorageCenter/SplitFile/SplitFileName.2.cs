using System;
using System.Collections;
using System.IO;

namespace MeldaRix.Libraries.StorageCenter.SplitFile
{
    public class SplitFileName
	{
		private SplitFileName()
		{
		}

		public static bool IsMultiPartFilename(string filename)
		{
			return filename.ToLower().IndexOf("ch_") != -1;
		}

		/// <summary>
		/// Example: "dir\ch_2_3_my_file.dat" gives "dir\ch_1_3_my_file.dat",
		/// "dir\ch_2_3_my_file.dat" and "dir\ch_3_3_my_file.dat"; numbering runs from 1 to the
		/// count.
		/// </summary>
		public static string[] GetMultiPartFilePaths(string path)
		{
			if(!IsMultiPartFilename(path))
			{
				return new string[] {path};
			}

			string prefix = "";
			int prefix_pos = path.ToLower().IndexOf("ch_");

			if(prefix_pos > 0)
			{
				prefix = path.Substring(0, prefix_pos);
				path = path.Substring(prefix_pos);
			}

			// After the split, parts[1] is the chunk number, parts[2] the count and parts[3] the
			// whole file name.
			string[] parts = path.Split(new char[] {'_'}, 4);

			// int.Parse throws if the count field is not a number.
			int count = int.Parse(parts[2]);
			ArrayList file_names = new ArrayList();

			for(int i = 1; i < count + 1; i++)
			{
				file_names.Add(string.Format("{0}{1}_{2}_{3}_{4}", prefix, parts[0], i, parts[2], parts[3]));
			}

			return (string[])file_names.ToArray(typeof(string));
		}

		/// <summary>
		/// Example: chunk "ch_2_3_file.dat" becomes the hash of "file.dat", then "$2", placed in
		/// localFile's directory.
		/// </summary>
		public static string GetShortName(string chunkPath, string localFile)
		{
			if(!IsMultiPartFilename(chunkPath))
			{
				return chunkPath;
			}

			int prefix_pos = chunkPath.ToLower().IndexOf("ch_");

			if(prefix_pos > 0)
			{
				string prefix = chunkPath.Substring(0, prefix_pos);
				chunkPath = chunkPath.Substring(prefix_pos);
			}

			string[] parts = chunkPath.Split(new char[] {'_'}, 4);

			return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(localFile), GetHashString(parts[3]) + "$" + parts[1]);
		}

		/// <summary>
		/// fake string hash using whatever is lying around
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static string GetHashString(string data)
		{
			const string base36 = "0123456789abcdefghijklmnopqrstuvwxyz";
			const int length36 = 36;

			uint hash = 5381;
			char[] ca = data.ToCharArray();

			for(int i = 0; i < ca.Length; i++)
			{
				// Each step multiplies by 33 (shift by 5 plus itself) and adds the character,
				// wrapping within 32 bits.
				hash = ( ((hash << 5) + hash) & 0xFFFFFFFF ) + ca[i];
			}

			// convert to four letters
			return string.Concat(base36[(int) (hash / 46656) % length36], 
				base36[(int) (hash / 1296) % length36],
				base36[(int) (hash / 36) % length36],
				base36[(int) (hash % length36)]);		
		}

		/// <summary>
		/// GetChunkName("file.dat", 2, 3) gives "ch_2_3_file.dat", the form the parsing methods
		/// above expect.
		/// </summary>
		public static string GetChunkName(string fileName, int currentChunk, int numOfChunks)
		{
			return "ch_" + currentChunk + "_" + numOfChunks + "_" + fileName;
		}
    }
}
