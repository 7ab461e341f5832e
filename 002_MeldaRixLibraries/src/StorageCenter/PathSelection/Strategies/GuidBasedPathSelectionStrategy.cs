using System;
using System.IO;
using System.Text;
using MeldaRix.Libraries.Exceptions;

namespace MeldaRix.Libraries.StorageCenter.PathSelection.Strategies
{
	/// <summary>
	/// Layout is account, then folders cut from the file's id, then the file name.
	/// </summary>
	internal class GuidBasedPathSelectionStrategy : IPathSelectionStrategy
	{
		public static readonly ushort[] DefaultSplitValues = new ushort[] { 2, 2 };

		private ushort[] _splitValues;

		public GuidBasedPathSelectionStrategy(ushort[] splitValues)
		{
			if (splitValues == null || splitValues.Length < 1)
			{
				_splitValues = GuidBasedPathSelectionStrategy.DefaultSplitValues;
			}
			else
			{
				_splitValues = new ushort[splitValues.Length];
				Array.Copy(splitValues, _splitValues, splitValues.Length);
			}
		}

		/// <summary>
		/// The path that we need to return has a following format:
		/// accountId\GG\uu\ID, where:
		/// ID is a FileId (without -) or a chunk Id for chunk files
		/// GG, uu are first 4 characters of the FileId
		/// accountId is, obviously, an Account Id.
		/// </summary>
		public string MakeFilePath(string accountId, string fileName)
		{
			return Path.Combine(accountId, getGuidBasedPathForFile(fileName), fileName);
		}

		public String MakeFilePath(string bucket, string accountId, string fileName)
		{
			return Path.Combine(bucket, accountId, getGuidBasedPathForFile(fileName), fileName);
		}

		public string GetKeyFromCellAndFileName(string cellName, string fileName)
		{
			var fullPath = Path.Combine(cellName, getGuidBasedPathForFile(fileName), fileName);

			// Keys use '/' whatever the platform separator is.
			return fullPath.Replace(Path.DirectorySeparatorChar, '/');
		}
		
		/// <summary>
		/// Each split value takes that many characters in turn, and the loop stops early when the
		/// id runs out. With {2,2} and id "0a1b2c…" the result is "0a\1b\", and the trailing
		/// separator lets Path.Combine append the file name.
		/// </summary>
		private string getGuidBasedPathForFile(string fileName)
		{
			string id = getPlainGuidFromFileName(fileName);

			var builder = new StringBuilder();
			int indexInId = 0;
			for (ushort i = 0; i < _splitValues.Length && indexInId < id.Length; i++)
			{
				int valueLength = Math.Min(_splitValues[i], id.Length - indexInId);
				builder.Append(id.Substring(indexInId, valueLength));
				builder.Append(Path.DirectorySeparatorChar);
				indexInId += valueLength;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Only the last 34 characters of a longer name are used, then every '-' and '_' is
		/// removed.
		/// </summary>
		private string getPlainGuidFromFileName(string fileName)
		{
			// For totals chunk Ids are 36 symbols long. 
			// For other files we need to strip the head first.
			int beginIndex = 0;
			if (fileName.Length > 34)
			{
				beginIndex = (fileName.Length - 34);
			}

			return fileName.Substring(beginIndex).Replace("-", "").Replace("_", "");
		}
	}
}
