/*
 * Contract for upload state that loads a status file and saves itself.
 */
namespace DocumentumConnector.Uploaders
{
	public interface IResumableUpload
	{
		void LoadStatusFile();

		void Save();

		string ToString();
	}
}
