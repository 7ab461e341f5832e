using System.Collections;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MeldaRix.StorageCenter.Common.Configuration;
using Newtonsoft.Json;

namespace SfConfig.Tests;

/// <summary>014's cmdlets (module ConfigBR): Get-, Set- and Join-SfConfig.</summary>
[Collection("Zone")]
public class ConfigBRTests(ZoneFixture zone)
{
    [Fact]
    public void Get_SfConfig_writes_the_zones_configuration_then_stops_at_the_registry()
    {
        string file = zone.TempFile("backup-get.txt");

        var run = ZoneFixture.Invoke("ConfigBR.psd1", "Get-SfConfig", new Hashtable { ["PrimaryZoneController"] = zone.BaseUrl, ["Passphrase"] = ZoneFixture.PassPhrase, ["Filepath"] = file });

        // The backup's first line is the zone configuration as JSON; its ZoneID must match the
        // fixture's zone.
        var config = JsonConvert.DeserializeObject<StorageZoneConfig>(File.ReadLines(file).First());
        Assert.Equal(ZoneFixture.ZoneId, config.ZoneConfig.ZoneID);
        Assert.True(run.StoppedAtRegistry);
    }

    [Fact]
    public void Get_SfConfig_refuses_a_wrong_passphrase_and_writes_no_file()
    {
        string file = zone.TempFile("backup-wrong.txt");

        var run = ZoneFixture.Invoke("ConfigBR.psd1", "Get-SfConfig", new Hashtable { ["PrimaryZoneController"] = zone.BaseUrl, ["Passphrase"] = "Other-Pass-1!", ["Filepath"] = file });

        // A wrong passphrase must give exactly one error, whose id starts with ExportSfConfig1,
        // and it must stop before the file is written.
        Assert.StartsWith("ExportSfConfig1", Assert.Single(run.Errors).FullyQualifiedErrorId);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Set_SfConfig_reads_the_backup_then_stops_at_the_registry()
    {
        string file = zone.TempFile("backup-set.txt");
        // A backup is written with the five-line layout Set-SfConfig reads, one JSON value per
        // line: the config object, the SCID "sc1", null, and two "1.0" strings.
        File.WriteAllLines(file, [JsonConvert.SerializeObject(new StorageZoneConfig { ZoneConfig = new StorageCenterConfig { ZoneID = ZoneFixture.ZoneId } }), "\"sc1\"", "null", "\"1.0\"", "\"1.0\""]);

        var run = ZoneFixture.Invoke("ConfigBR.psd1", "Set-SfConfig", new Hashtable { ["PrimaryZoneController"] = zone.BaseUrl, ["Passphrase"] = ZoneFixture.PassPhrase, ["Filepath"] = file });

        // Any ImportSfConfig error would mean the backup was not accepted; reaching the registry
        // shows it was read through.
        Assert.DoesNotContain(run.Errors, e => e.FullyQualifiedErrorId.StartsWith("ImportSfConfig"));
        Assert.True(run.StoppedAtRegistry);
    }

    [Fact]
    public void Set_SfConfig_refuses_a_missing_file()
    {
        var run = ZoneFixture.Invoke("ConfigBR.psd1", "Set-SfConfig", new Hashtable { ["PrimaryZoneController"] = zone.BaseUrl, ["Passphrase"] = ZoneFixture.PassPhrase, ["Filepath"] = zone.TempFile("missing.txt") });

        var error = Assert.Single(run.Errors);
        Assert.StartsWith("ImportSfConfig1", error.FullyQualifiedErrorId);
        // The error keeps the underlying FileNotFoundException, not just a message.
        Assert.IsType<FileNotFoundException>(error.Exception);
    }

    [Fact]
    public void Join_SfConfig_stops_before_any_write_when_the_zone_cannot_be_read()
    {
        // A wrong password against the fixture's MeldaRix host means the zone details cannot be
        // fetched.
        var run = ZoneFixture.Invoke("ConfigBR.psd1", "Join-SfConfig", new Hashtable
        {
            ["MeldaRixUserName"] = "admin", ["MeldaRixPassword"] = "wrong", ["subdomain"] = new Uri(zone.MeldaRixUrl).Authority,
            ["ZoneId"] = ZoneFixture.ZoneId, ["SCID"] = "sc1", ["Passphrase"] = ZoneFixture.PassPhrase
        });

        Assert.Contains("Error retrieving zone details", run.Console);
        // The run must not reach the registry, which shows it stopped before any write.
        Assert.False(run.StoppedAtRegistry);
    }

    [Fact]
    public void Join_SfConfig_takes_an_ordinary_zone_then_stops_at_the_registry()
    {
        // The cmdlet reads the zone from https://<subdomain>: a stand-in for the zone serves HTTPS with a
        // certificate that this process trusts alone (SSL_CERT_FILE, read when .NET first checks a chain here).
        // The stand-in's zone is an ordinary one (ZoneType "Zone").
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The certificate is valid from a day before now to a day after, which keeps small clock
        // differences from failing validation.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Kestrel loads the PFX with the password "rig", which must match the Kestrel certificate
        // password passed below.
        File.WriteAllBytes(zone.TempFile("cloud.pfx"), certificate.Export(X509ContentType.Pfx, "rig"));
        File.WriteAllText(zone.TempFile("cloud.pem"), certificate.ExportCertificatePem());
        // The final 1 tells setenv to overwrite any existing value.
        setenv("SSL_CERT_FILE", zone.TempFile("cloud.pem"), 1);
        string subdomain = "127.0.0.1:" + ZoneFixture.FreePort();
        var cloud = CloudApiStandIn.StandInApp.Build(["--urls", "https://" + subdomain, "--Kestrel:Certificates:Default:Path=" + zone.TempFile("cloud.pfx"),
            "--Kestrel:Certificates:Default:Password=rig", "--StandIn:ZoneId", ZoneFixture.ZoneId, "--StandIn:AdminUser", "admin", "--StandIn:AdminPassword", "right"]);
        try
        {
            cloud.StartAsync().GetAwaiter().GetResult();
            var run = ZoneFixture.Invoke("ConfigBR.psd1", "Join-SfConfig", new Hashtable
            {
                ["MeldaRixUserName"] = "admin", ["MeldaRixPassword"] = "right", ["subdomain"] = subdomain,
                ["ZoneId"] = ZoneFixture.ZoneId, ["SCID"] = "sc1", ["Passphrase"] = ZoneFixture.PassPhrase
            });

            Assert.DoesNotContain("Error retrieving zone details", run.Console);
            Assert.True(run.StoppedAtRegistry);
        }
        finally
        {
            cloud.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>The process's own environment, which OpenSSL reads (Environment.SetEnvironmentVariable does not reach it).</summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
