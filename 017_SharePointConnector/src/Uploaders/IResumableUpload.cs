/*
 * Members for loading upload status from a status file and saving it.
 */
namespace SharePointConnector.Uploaders
{
	public interface IResumableUpload
	{
   		void LoadStatusFile();
		void Save();
		new string ToString();
	}
}
