/*
 * Checks three library pieces, each test being independent with no shared state: a queue reply
 * serialized and read back through SafeJsonConverter (including an embedded "$type"), a string
 * encrypted and decrypted under a pass phrase by EncryptionService, and file names judged by
 * InputParameterValidator.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.Filters;

namespace MeldaRix.Libraries.Tests;

public class CommonTests
{
    [Fact]
    public void SafeJsonConverter_round_trips_a_queue_reply_and_ignores_type_names()
    {
        var reply = new MeldaRixApiResponse<List<MeldaRixApiV1Queue>> { Value = new() { new("q1", "Copy", "copy") } };

        var back = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1Queue>>>(SafeJsonConverter.Serialize(reply));

        Assert.False(back.Error);
        Assert.Equal(("q1", "Copy", "copy"), (back.Value[0].Id, back.Value[0].Name, back.Value[0].Operation));
        // A "$type" in the payload must not choose the created type.
        var untyped = SafeJsonConverter.Deserialize<object>("{\"$type\":\"System.IO.FileInfo, System.IO.FileSystem\",\"fileName\":\"x\"}");
        // The payload's "$type" names FileInfo; were type names honoured, object would come back
        // as a FileInfo.
        Assert.IsNotType<FileInfo>(untyped);
    }

    [Fact]
    public void EncryptionService_round_trips_a_string_and_refuses_a_wrong_key()
    {
        var service = EncryptionService.Instance;

        var cipher = service.EncryptToBase64("zone secret", "pass phrase");

        Assert.NotEqual("zone secret", cipher);
        Assert.Equal("zone secret", service.DecryptFromBase64(cipher, "pass phrase"));
        // Decrypting under a different pass phrase must throw EncryptionException; returning any
        // string fails the test.
        Assert.Throws<EncryptionException>(() => service.DecryptFromBase64(cipher, "another phrase"));
    }

    [Fact]
    public void InputParameterValidator_refuses_a_missing_file_name()
    {
        var validator = new InputParameterValidator();

        Assert.True(validator.IsFileNameValid("report.txt"));
        // Only a plain name and null are checked here.
        Assert.False(validator.IsFileNameValid(null));
    }
}
