namespace SharePointConnector.Util
{
	/// <summary>
	/// Search result field types
	/// </summary>
	public enum SearchResultFields
	{
		/// <summary>
		/// Member order fixes the values: Rank is 0 and Size is 8.
		/// </summary>
		Rank, 
		Title, 
		SiteName, 
		Path, 
		IsDocument, 
		WriteDate, 
		Author, 
		Filename,
		Size,
	}
}
