/*
 * Builds an uploader through the connector's IUploaderFactory for a fixed request URL and checks
 * the URIs in its specification. It checks the chunk URI of each method, with the parent id in its
 * query, and the finish URI of the threaded method. Configure sets the current request before
 * creating the uploader, because the URIs take their host and path base from that request.
 */
using System.Web;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Tests;

/// <summary>
/// The upload specification the Upload route hands out: the uploader of the chosen method, configured for the parent
/// folder's id, names the connector's own upload routes under the request's host and path base.
/// </summary>
[Collection("connector")]
public class UploadSpecificationTests(ConnectorFixture connector)
{
    private IUploader Configure(string method, UploaderConfiguration config)
    {
        // The /cifs prefix in the expected routes and the host in the assertions both come from
        // this request.
        connector.Request("http://files.example.test/cifs/v3/Items(x)/Upload");
        var uploader = connector.Services.GetRequiredService<IUploaderFactory>().Create(method);
        Assert.True(uploader.Configure(config));
        return uploader;
    }

    [Theory]
    [InlineData("standard", "/cifs/upload.aspx")]
    [InlineData("streamed", "/cifs/upload-streaming-2.aspx")]
    [InlineData("threaded", "/cifs/v3/ThreadedFile")]
    public void Chunks_go_to_the_methods_route_over_https_with_the_parent_id(string method, string route)
    {
        var parentId = connector.IdOf(ConnectorFixture.AllowedShare + @"\docs");

        var spec = Configure(method, new UploaderConfiguration { SfItemId = parentId, FileName = "report.docx", FileSize = 2048 }).GetSpecification(null);

        // The request above is plain http, yet the chunk URI must be https.
        Assert.Equal("https", spec.ChunkUri.Scheme);
        Assert.Equal("files.example.test", spec.ChunkUri.Host);
        Assert.Equal(route, spec.ChunkUri.AbsolutePath);
        Assert.Equal(parentId, HttpUtility.ParseQueryString(spec.ChunkUri.Query)["parentid"]);
    }

    [Fact]
    public void A_threaded_upload_is_finished_at_its_own_route_with_threads_name_and_size()
    {
        var parentId = connector.IdOf(ConnectorFixture.AllowedShare + @"\docs");

        var uploader = Configure("threaded", new UploaderConfiguration { SfItemId = parentId, FileName = "report.docx", FileSize = 2048, ThreadCount = 4 });
        var finish = uploader.GetSpecification(null).FinishUri;

        Assert.Equal("/cifs/v3/ThreadedFileFinish", finish.AbsolutePath);
        // The finish query's order is checked: t, then filename, then filesize last.
        Assert.Contains("uploadid=" + ((Uploader)uploader).UploadId, finish.Query);
        Assert.Contains("&t=4&filename=report.docx", finish.Query);
        Assert.EndsWith("&filesize=2048", finish.Query);
    }
}
