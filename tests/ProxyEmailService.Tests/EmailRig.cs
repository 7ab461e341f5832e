using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.ServiceBus.Messaging;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxyEmailService.Tests;

/// <summary>
/// What the proxy e-mail service runs against, set up once per test process: its settings in a temporary common
/// folder, a minimal config service on 127.0.0.1 (storage-center config of a restricted zone, and its SMTP
/// settings), an SMTP server on 127.0.0.1 that keeps what it receives, and the loopback topic in a folder. Then the
/// service is started as the service control manager starts it (OnStart) and subscribes.
/// </summary>
public static class EmailRig
{
    public const string ZoneId = "zn-rz-test";
    public const int MaxFailedDeliveries = 2;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "proxy-email-" + Guid.NewGuid().ToString("n"));
    /// <summary>The zone's metadata key (SCData4 in the storage location's keys file), with which names are encrypted for the cloud.</summary>
    public static readonly string MetaKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    public static readonly string Bus = "Endpoint=" + new Uri(Path.Combine(Root, "bus")).AbsoluteUri + ";LockDurationSeconds=1";
    public static readonly string Subscription = Path.Combine(Root, "bus", "emails", ZoneId);
    public static readonly List<string> Received = new List<string>();
    private static readonly HttpListener ConfigService = new HttpListener();
    private static readonly TcpListener Smtp = new TcpListener(IPAddress.Loopback, 0);

    static EmailRig()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        var repo = Path.GetDirectoryName(typeof(EmailRig).Assembly.Location);
        while (!File.Exists(Path.Combine(repo, "Backend.sln")))
        {
            repo = Path.GetDirectoryName(repo);
        }
        Smtp.Start();
        int smtpPort = ((IPEndPoint)Smtp.LocalEndpoint).Port;
        Task.Run(ServeSmtp);
        string configServiceUrl = "http://127.0.0.1:" + FreePorts.Next() + "/";

        const string passPhrase = "proxy-email-pass-phrase";
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(repo, "028_ProxyEmailService", "default.settings.json")));
        var storageCenter = (JObject)settings["storage-center"];
        storageCenter["StorageCenterId"] = "sc-rz-test";
        storageCenter["ConfigServiceUrl"] = configServiceUrl;
        storageCenter["PrimaryConfigServiceUrl"] = configServiceUrl;
        storageCenter["TempData1"] = passPhrase.ProtectBase64();
        storageCenter["StorageLocation"] = Path.Combine(Root, "storage");
        Directory.CreateDirectory(Path.Combine(Root, "storage"));
        OnPremise.StoreKeyOnDisk("SCData4", OnPremise.EncryptKeyAES(MetaKey, passPhrase), Path.Combine(Root, "storage"), "SCKeys.txt");
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());

        var storageCenterConfig = new JObject { ["ZoneID"] = ZoneId, ["ProxyServiceEnabled"] = "true" };
        var restrictedZonesConfig = new JObject
        {
            ["smtpServer"] = "127.0.0.1", ["smtpPort"] = smtpPort.ToString(), ["smtpConfigured"] = "true",
            ["smtpEmailAddress"] = "zone@example.com", ["smtpAuthentication"] = "Default", ["smtpAlwaysUseSsl"] = "false"
        };
        ConfigService.Prefixes.Add(configServiceUrl);
        ConfigService.Start();
        Task.Run(() =>
        {
            while (ConfigService.IsListening)
            {
                var context = ConfigService.GetContext();
                var body = Encoding.UTF8.GetBytes((context.Request.Url.AbsolutePath.EndsWith("RestrictedZonesConfig") ? restrictedZonesConfig : storageCenterConfig).ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });

        AppSetting("isRegisteredCheckIntervalSeconds", "1");
        AppSetting("maxFailedDeliveries", MaxFailedDeliveries.ToString());
        AppSetting("ServiceBusConnectionString", Bus);
        AppSetting("EmailTopicName", "emails");
        new StartedService().Start();
    }

    /// <summary>Puts an e-mail job on the topic as the cloud does: subject and body encrypted with the zone's metadata key.</summary>
    public static string Send(string to, string subject, string body)
    {
        // The topic hands a message only to the subscriptions it has, so the service must have subscribed first.
        Assert.True(WaitFor(() => Directory.Exists(Subscription)), "the service did not subscribe");
        var encryption = new EncryptionService(NullLogger<EncryptionService>.Instance);
        var job = new JObject
        {
            ["To"] = to, ["FromEmail"] = "zone@example.com", ["FromName"] = "Zone", ["SMTPSenderEmail"] = "zone@example.com",
            ["Subject"] = encryption.EncryptToBase64(subject, MetaKey), ["PlainText"] = encryption.EncryptToBase64(body, MetaKey)
        };
        var message = new BrokeredMessage(job.ToString());
        TopicClient.CreateFromConnectionString(Bus, "emails").Send(message);
        return message.MessageId;
    }

    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                return false;
            }
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>Sets an appSettings value as the service reads it (this process's configuration).</summary>
    private static void AppSetting(string key, string value)
    {
        var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var configuration = (System.Configuration.Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
        configuration.AppSettings.Settings.Remove(key);
        configuration.AppSettings.Settings.Add(key, value);
    }

    /// <summary>A plain SMTP server: accepts every message and keeps its text.</summary>
    private static async Task ServeSmtp()
    {
        while (true)
        {
            using (var client = await Smtp.AcceptTcpClientAsync())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                await writer.WriteLineAsync("220 127.0.0.1 test SMTP");
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var command = line.Split(' ')[0].ToUpperInvariant();
                    if (command == "DATA")
                    {
                        await writer.WriteLineAsync("354 go ahead");
                        var data = new StringBuilder();
                        while ((line = await reader.ReadLineAsync()) != null && line != ".")
                        {
                            data.AppendLine(line);
                        }
                        lock (Received)
                        {
                            Received.Add(data.ToString());
                        }
                        await writer.WriteLineAsync("250 queued");
                    }
                    else if (command == "QUIT")
                    {
                        await writer.WriteLineAsync("221 bye");
                        break;
                    }
                    else
                    {
                        await writer.WriteLineAsync(command == "EHLO" ? "250 127.0.0.1" : "250 OK");
                    }
                }
            }
        }
    }

    /// <summary>The service, started as the service control manager starts it.</summary>
    private sealed class StartedService : ProxyEmailService
    {
        public void Start() => OnStart(new string[0]);
    }
}
