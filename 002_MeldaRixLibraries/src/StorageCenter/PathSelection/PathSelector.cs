/*
 * Turns account ids and file names into storage paths and slash-separated keys through one shared,
 * lazily created PathSelector. The constructor picks the strategy once: with cloud storage enabled
 * it always uses the one-folder layout, otherwise it reads the layout and its parameters from
 * OnPremise settings and falls back to the one-folder layout when they are missing, malformed or
 * unreadable. Path and key methods first validate the account id, then delegate to the chosen
 * IPathSelectionStrategy, so every caller gets the same layout for the life of the process.
 */
using System;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.StorageCenter.PathSelection.Strategies;

namespace MeldaRix.Libraries.StorageCenter.PathSelection
{
	public class PathSelector
	{
		public enum PathSelectionStrategyType
		{
			OneFolder = 0,
			GiudBased = 1
		};

		public static readonly char SFPathSeparatorChar = '\\';
		public static readonly char FileKeySeparatorChar = '/';
		public static readonly string PersistentStorageDirName = "persistentstorage";

		private IPathSelectionStrategy _strategy;
		private static PathSelector _instance = null;

		public static PathSelector Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new PathSelector();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Setting failures are logged, never thrown, so construction always ends with a usable
		/// strategy; a false result or an exception leaves the defaults (OneFolder, empty
		/// parameters) unless the call already changed the ref values.
		/// </summary>
		private PathSelector()
		{
		    PathSelectionStrategyType strategy = PathSelectionStrategyType.OneFolder;
			string strategyParams = string.Empty;

            if (OnPremise.IsCloudStorageEnabled())
			{
				strategy = PathSelectionStrategyType.OneFolder;
			}
			else
			{
				try
				{
					if (! OnPremise.GetPathSelectionSettings(ref strategy, ref strategyParams))
					{
						LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "Path selection parameter is not specified or has a wrong format. Default values will be used.");
					}
				}
				catch (Exception ex)
				{
					LogManager.WriteLog(LogLevel.High, LogMessageType.Error, String.Format("Unable to get SC configuration. Default values will be used for path selection. Exception: {0}\n {1}\n",
						ex.Message, ex.StackTrace));
				}
			}

			if (strategy == PathSelectionStrategyType.GiudBased)
			{
				_strategy = createGuidBasedPathSelectionStrategy(strategyParams);
			}
			else
			{
				_strategy = new OneFolderPathSelectionStrategy();
			}
		}

		public String MakeFilePath(string accountId, string fileName)
		{
			ValidateAccountId(accountId);

			return _strategy.MakeFilePath(accountId, fileName);
		}

        public String MakeFilePath(string bucket, string accountId, string fileName)
        {
            ValidateAccountId(accountId);

            return _strategy.MakeFilePath(bucket, accountId, fileName);
        }

		/// <summary>
		/// Example with the one-folder layout: account "a…" and file "f.dat" give path "a…\f.dat"
		/// and key "a…/f.dat".
		/// </summary>
		public String MakeFileKey(string accountId, string fileName)
		{
			return ConvertSFFilePathToKey(MakeFilePath(accountId, fileName));
		}

		public static string ConvertSFFilePathToKey(string filePath)
		{
			return filePath.Replace(SFPathSeparatorChar, FileKeySeparatorChar);
		}

		public string GetKeyFromCellAndFileName(string cellName, string fileName)
		{
			return _strategy.GetKeyFromCellAndFileName(cellName, fileName);
		}
		
		/// <summary>
		/// Null or empty ids pass without error; any other id must start with 'a', be at least two
		/// characters, contain no "..", "~", "/" or "\" and be accepted by Guid.TryParse as a
		/// whole, or InvalidPathException is thrown.
		/// </summary>
		public static void ValidateAccountId(string accountId)
		{
			if (String.IsNullOrEmpty(accountId))
			{
				return;
			}

			Guid accountGuid;
			if (SFPathUtils.ContainsTraversalOrSeparatorCharacters(accountId) ||
				accountId.Length < 2 || accountId[0] != 'a' ||
				! Guid.TryParse(accountId, out accountGuid))
			{
				throw new InvalidPathException("accountId");
			}
		}


		/// <summary>
		/// Parameters are a comma-separated list of ushort values: "3,3" gives {3,3}, while an
		/// empty string or any bad entry such as "2,x" yields the strategy's default split values.
		/// </summary>
		private static IPathSelectionStrategy createGuidBasedPathSelectionStrategy(string strategyParams)
		{
			ushort[] splitValues = null;
			if (! String.IsNullOrEmpty(strategyParams))
			{
				string[] splitValuesDescription = strategyParams.Split(',');
				if (splitValuesDescription.Length > 0)
				{
					int counter = 0;
					splitValues = new ushort[splitValuesDescription.Length];
					foreach (string splitValue in splitValuesDescription)
					{
						bool ok = UInt16.TryParse(splitValue, out splitValues[counter++]);
						if (! ok)
						{
							// Format is not correct, no split values provided
							splitValues = null;
							break;
						}
					}
				}
			}

			return new GuidBasedPathSelectionStrategy(splitValues ?? GuidBasedPathSelectionStrategy.DefaultSplitValues);
		}
	}
}
