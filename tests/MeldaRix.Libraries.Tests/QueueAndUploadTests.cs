/*
 * Covers four parts of the storage library. GetValuesFromJSON must turn a queue-item reply into an
 * SFQItem. An upload notification must survive a signed XML round trip and be refused once
 * altered. An upload acknowledgement must parse its saved files. A discovery URL for approval must
 * be refused when its host is not among the approved addresses.
 */
using System.Net;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.Libraries.Tests;

public class QueueAndUploadTests
{
    [Fact]
    public void GetValuesFromJSON_reads_a_queue_item_in_the_queue_pages_keys()
    {
        // DataBlob packs key=value pairs separated by "|", which the parsed item exposes as
        // ItemBlob, so "fileid=f1|zoneid=z1" yields ItemBlob["fileid"] == "f1".
        const string reply = "{\"error\":false,\"value\":{\"id\":\"i1\",\"operation\":\"copy\",\"CreateTimestamp\":\"5\",\"DataBlob\":\"fileid=f1|zoneid=z1\",\"version\":\"2\"}}";

        // The "getQItem" argument selects how the reply is read; the result comes back as object
        // and is cast to SFQItem.
        var item = (QueueSvcHelpers.SFQItem)QueueSvcHelpers.GetValuesFromJSON(reply, "getQItem", null, out _);

        Assert.Equal(("i1", "copy", "f1"), (item.QItemID, item.SourceOpr, item.ItemBlob["fileid"]));
    }

    [Fact]
    public void Upload_notification_is_signed_and_the_acknowledgement_gives_back_the_saved_file()
    {
        // One parameter set both writes and checks the signature attribute, so both sides use the
        // same secret.
        var signature = new XmlSignatureParameters { SignatureAttributeName = "sig", Secret = "zone secret" };
        var notification = new MeldaRixUploadNotification { UploadID = "u1", BytesUploaded = 3, IsLastFile = true };
        notification.Add(new ItemUpload("a.txt", 3, @"acct\fi1", "md5"));
        notification.AddMetadata("pid", "fo1");

        var xml = notification.ToXmlString(signature);
        var back = MeldaRixUploadNotification.FromXmlString(xml, signature);

        Assert.Equal(("u1", 3L, true, "fo1"), (back.UploadID, back.BytesUploaded, back.IsLastFile, back.Metadata["pid"]));
        Assert.Equal("a.txt", ((ItemUpload)back.Items[0]).Filename);
        // Changing a file name inside the signed XML must make reading it throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MeldaRixUploadNotification.FromXmlString(xml.Replace("a.txt", "b.txt"), signature));
        // The acknowledgement is parsed without signature parameters, so no signature check
        // applies to it.
        var ack = MeldaRixUploadAcknowledgement.FromXmlString(
            "<UploadAcknowledgement ShareID=\"\"><SavedFiles><FileID>fi-new</FileID></SavedFiles>" +
            "<SavedItems><File Filename=\"a.txt\" Size=\"3\" FilePath=\"acct\\fi1\" Hash=\"md5\" FileID=\"fi-new\" Details=\"\"/></SavedItems></UploadAcknowledgement>");
        Assert.Equal(new[] { "fi-new" }, ack.SavedFiles);
        Assert.Equal("fi-new", ((ItemUpload)ack.SavedItems.Items[0]).FileID);
    }

    [Fact]
    public void Discovery_for_approval_is_refused_when_the_host_no_longer_is_the_approved_address()
    {
        var wrapper = new OnPremiseWrapper();

        var refused = Assert.Throws<DiscoveryUrlValidationException>(() =>
            wrapper.LoadXmlDocForApproval("http://10.1.2.3/hosting/discovery", new[] { IPAddress.Parse("10.9.9.9") }));

        // The reason must name an unapproved private address, not a general failure.
        Assert.Equal(DiscoveryUrlValidator.UnapprovedPrivateAddress, refused.Reason);
    }
}
