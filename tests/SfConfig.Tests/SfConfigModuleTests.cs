/*
 * Drives each SfConfig-module cmdlet through ZoneFixture.Invoke with the smallest parameter set it
 * needs. The test then checks that the run stopped at the registry, specifically inside
 * ZoneUtilities.GetLogFilePath.
 */
using System.Collections;
using System.Management.Automation;
using System.Security;

namespace SfConfig.Tests;

/// <summary>
/// 034's cmdlets (module SfConfig). Each one first reads the controller's install folder from the Windows
/// registry (ZoneUtilities.GetLogFilePath), which this runtime does not have, so each stops there.
/// </summary>
[Collection("Zone")]
public class SfConfigModuleTests(ZoneFixture zone)
{
    /// <summary>
    /// Each name becomes its own theory case and is mapped to parameters by the switch below.
    /// </summary>
    public static TheoryData<string> Commands => ["New-SfConfig", "New-Zone", "Join-Zone", "Reset-Passphrase", "Update-Passphrase"];

    [Theory]
    [MemberData(nameof(Commands))]
    public void Each_cmdlet_stops_at_the_registry_read_of_the_install_folder(string command)
    {
        // PSCredential takes a SecureString, which is filled one character at a time.
        var secret = new SecureString();
        foreach (char c in "pass")
        {
            secret.AppendChar(c);
        }
        // The discard arm supplies the parameters for Update-Passphrase, the only command not
        // named in the switch.
        var parameters = command switch
        {
            "New-SfConfig" => new Hashtable { ["ExternalAddress"] = zone.BaseUrl, ["Credentials"] = new PSCredential("user", secret), ["Name"] = new[] { "share" }, ["Path"] = new[] { @"\\files\share" }, ["Description"] = new[] { "a share" }, ["location"] = zone.Root },
            "New-Zone" => new Hashtable { ["Passphrase"] = ZoneFixture.PassPhrase, ["ExternalAddress"] = zone.BaseUrl },
            "Join-Zone" => new Hashtable { ["Passphrase"] = ZoneFixture.PassPhrase, ["PrimaryController"] = zone.BaseUrl },
            "Reset-Passphrase" => new Hashtable { ["OldPassphrase"] = ZoneFixture.PassPhrase, ["NewPassphrase"] = "Zone-Test-2!" },
            _ => new Hashtable { ["NewPassphrase"] = "Zone-Test-2!" }
        };

        var run = ZoneFixture.Invoke("SfConfig.psd1", command, parameters);

        Assert.True(run.StoppedAtRegistry);
        // Reaching the registry is not enough; the stop must also have happened in GetLogFilePath,
        // the first registry read.
        Assert.True(run.StoppedIn("SfConfig.ZoneUtilities.GetLogFilePath"));
    }
}
