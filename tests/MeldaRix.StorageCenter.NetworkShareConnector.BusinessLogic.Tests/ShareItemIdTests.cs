/*
 * Checks how FileUtility turns encrypted item ids back into share paths, and which ids and paths
 * it refuses. It refuses ids made with another key, ids naming a path outside the shares, and file
 * names that climb out of their folder. It also refuses paths outside the allow list or inside the
 * deny list. Ids come from the shared connector fixture, whose key must match the one FileUtility
 * decrypts with.
 */
using System.Net;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Tests;

/// <summary>
/// Item ids are share paths encrypted with the connector's key (network-share-connector TempData3) and encoded for
/// URLs; every route turns them back into paths through FileUtility, which also holds the allow and deny lists.
/// </summary>
[Collection("connector")]
public class ShareItemIdTests(ConnectorFixture connector)
{
    private string IdOf(string value, string key = null) => connector.IdOf(value, key);

    [Fact]
    public void A_file_id_turns_back_into_its_share_path_without_the_write_time()
    {
        var path = ConnectorFixture.AllowedShare + @"\docs\report.docx";

        // The id carries the path, a question mark and a timestamp, and decoding drops everything
        // from the question mark onward.
        Assert.Equal(path, FileUtility.GetDecryptedFolderPathById(IdOf(path + "?" + DateTime.UtcNow)));
    }

    [Fact]
    public void An_id_made_with_another_key_is_refused()
    {
        var id = IdOf(ConnectorFixture.AllowedShare + @"\docs", key: "another-connector-key");

        Assert.Throws<EncryptionException>(() => FileUtility.GetDecryptedFolderPathById(id));
    }

    [Fact]
    public void An_id_that_names_a_local_path_is_refused()
    {
        var error = Assert.Throws<ODataException>(() => FileUtility.GetDecryptedFolderPathById(IdOf("/etc/passwd")));

        Assert.Equal(HttpStatusCode.NotFound, error.code);
    }

    [Fact]
    public void A_file_name_that_climbs_out_of_its_folder_is_refused()
    {
        var folderId = IdOf(ConnectorFixture.AllowedShare + @"\docs");

        // The relative name goes two folders up, past the docs folder and the allowed share.
        Assert.Throws<UnauthorizedAccessException>(() => FileUtility.GetDecryptedFileId(folderId, "../../outside.txt"));
    }

    [Theory]
    [InlineData(ConnectorFixture.AllowedShare + @"\docs\report.docx", true)]
    [InlineData(ConnectorFixture.AllowedShare + "2\\docs", false)]
    [InlineData(ConnectorFixture.DeniedFolder + @"\salaries.xlsx", false)]
    [InlineData(@"\\otherserver\share", false)]
    public void Paths_are_served_only_inside_the_allow_list_and_outside_the_deny_list(string path, bool allowed)
    {
        Assert.Equal(allowed, FileUtility.CheckIfPathAllowed(path));
    }
}
