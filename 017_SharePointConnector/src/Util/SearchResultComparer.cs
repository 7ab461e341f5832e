/*
 * Sorts SearchResult lists by a single property chosen at construction, with a direction flag.
 * Null entries are handled before the property switch. The string constructor turns a
 * caller-supplied column name into a SortProperty and falls back to Rank. The parameterless
 * constructor orders by score, then rank, then ItemID, descending.
 */
using MeldaRix.Api.Models;
using System;
using System.Collections.Generic;
using System.Web;

namespace SharePointConnector.Util
{
	public class SearchResultComparer : IComparer<SearchResult>
	{
		public enum SortProperty { ItemID, AccountID, CreationDate, FileSize, Name, Score,Rank,Score_Rank_ItemID };
		public bool Ascending
		{
			get;
			set;
		}

		public SortProperty Property
		{
			get;
			set;
		}

		/// <summary>
		/// Default ordering is Score, then Rank, then ItemID, highest first.
		/// </summary>
		public SearchResultComparer()
		{
			Init(SortProperty.Score_Rank_ItemID, false);
		}

		public SearchResultComparer(SortProperty property, bool ascending)
		{
			Init(property, ascending);
		}

		/// <summary>
		/// Matching ignores case. Any name outside the four cases, including "accountid", "score"
		/// and "rank", falls back to Rank. On that path Ascending is never set and keeps its
		/// default false, so ("score", true) sorts by Rank descending.
		/// </summary>
		public SearchResultComparer(string property, bool ascending)
		{
			SearchResultComparer.SortProperty sp = SortProperty.Rank;
			switch (property.ToLower())
			{
				case "itemid":
					sp = SortProperty.ItemID;
					break;
				case "creationdate":
					sp = SortProperty.CreationDate;
					break;
				case "filesize":
					sp = SortProperty.FileSize;
					break;
				case "name":
					sp = SortProperty.Name;
					break;

			}
			if (sp != SortProperty.Rank)
			{
				Init(sp, ascending);
			}
			else
			{
				this.Property = sp;
			}
		}

		private void Init(SortProperty property, bool ascending)
		{
			this.Ascending = ascending;
			this.Property = property;
		}

		#region IComparer<SearchResult> Members

		/// <summary>
		/// A null sorts before any non-null result. Those branches return before the direction
		/// flip, so nulls stay first in both directions.
		/// </summary>
		int IComparer<SearchResult>.Compare(SearchResult x, SearchResult y)
		{
			int ret = 0; //Equal

			if ((x == null) && (y == null))
			{
				ret = 0;
			}
			else if (y == null)
			{
				ret = 1;
			}
			else if (x == null)
			{
				ret = -1;
			}
			else
			{
				// else neither are null
				switch (Property)
				{
					// Each later key only breaks a tie in the earlier one. Scores 5 and 5 with
					// ranks 2 and 3 give -1, which becomes 1 once descending is applied.
					case SortProperty.Score_Rank_ItemID:
						ret = x.Score.CompareTo(y.Score);
						if(ret==0)
						{
							ret = x.Rank.CompareTo(y.Rank);
							if(ret==0)
							{
								ret = x.ItemID.CompareTo(y.ItemID);
							}
						}
						break;
					// This case compares StreamID text case-insensitively, not the ItemID
					// property.
					case SortProperty.ItemID:
						ret = x.StreamID.ToLower().CompareTo(y.StreamID.ToLower());
						break;
					case SortProperty.AccountID:
						ret = x.AccountID.CompareTo(y.AccountID);
						break;
					case SortProperty.CreationDate:
						// A result with a date sorts before one without (-1). When both dates are
						// missing the result stays 0.
						ret = 0;
						if ((x.CreationDate != null) && (y.CreationDate != null))
						{
							ret = DateTime.Compare(x.CreationDate.Value, y.CreationDate.Value);
						}
						else if ((x.CreationDate != null) && (y.CreationDate == null))
						{
							ret = -1;
						}
						else if ((x.CreationDate == null) && (y.CreationDate != null))
						{
							ret = 1;
						}
						break;
					case SortProperty.FileSize:
						ret = x.Size.CompareTo(y.Size);
						break;
					case SortProperty.Name:
						ret = x.FileName.CompareTo(y.FileName);
						break;
					case SortProperty.Score:
						ret = x.Score.CompareTo(y.Score);
						break;
					default:
						ret = x.Rank.CompareTo(y.Rank);
						break;
				}
				// Flipping the sign reverses every property comparison, including the
				// dated-before-undated rule above.
				if (!Ascending)
				{
					ret = ret * -1;
				}
			}
			return ret;
		}

		#endregion
	}
}
