// Stands in for NeatUpload's MoveToOptions (Brettle.Web.NeatUpload.MoveToOptions): what InputFile.MoveTo does
// when the target exists.
namespace Brettle.Web.NeatUpload
{
    public enum MoveToOptions
    {
        None,
        Overwrite,
    }
}
