/*
 * Lists four CMIS base object kinds; an unset CmisType defaults to Folder.
 */
namespace DocumentumConnector.Enums
{
	public enum CmisType
	{
		Folder,
		Document,
		Relationship,
		Policy
	}
}
