/*
 * Builds flat paths that put each file directly under its account folder, joined with backslashes
 * and optionally prefixed by a bucket; cell keys join cell and file name with "/". File names are
 * used as given, with no splitting or checks.
 */
using System;
using MeldaRix.Libraries.Exceptions;

namespace MeldaRix.Libraries.StorageCenter.PathSelection.Strategies
{
	internal class OneFolderPathSelectionStrategy : IPathSelectionStrategy
	{
		public String MakeFilePath(string accountId, string fileName)
		{
			return accountId + @"\" + fileName;
		}

		public string MakeFilePath(string bucket, string accountId, string fileName)
		{
			return bucket + @"\" + accountId + @"\" + fileName;
		}

		public string GetKeyFromCellAndFileName(string cellName, string fileName)
		{
			return String.Format(@"{0}/{1}", cellName, fileName);
		}
	}
}
