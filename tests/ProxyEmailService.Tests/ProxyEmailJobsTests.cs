/*
 * Checks the e-mail service end to end through EmailRig: messages sent to the topic must come out
 * as plain SMTP text, and a message that can never be delivered must land in the subscription's
 * dead-letter folder. EmailRig.Send returns an id, and EmailRig.WaitFor polls a condition until it
 * holds. The last test drives StatusMonitor directly and reads its counts back from the registry.
 */
using MeldaRix.Libraries.RegistryUtils;

namespace ProxyEmailService.Tests;

/// <summary>The service's jobs from its start: e-mails from the topic to SMTP, dead-lettering, the registry counts.</summary>
public class ProxyEmailJobsTests
{
    [Fact]
    public void EmailsOnTheTopicAreSentDecrypted()
    {
        EmailRig.Send("ann@example.com", "Share ready", "Your files are shared.");
        EmailRig.Send("ben@example.com", "Upload done", "Your upload finished.");

        // Received is a shared list, so the test reads it only under a lock on the list itself.
        // The wait ends once both recipients appear, in either order.
        Assert.True(EmailRig.WaitFor(() => { lock (EmailRig.Received) return EmailRig.Received.Count(m => m.Contains("ann@example.com") || m.Contains("ben@example.com")) == 2; }));
        string ann, ben;
        lock (EmailRig.Received)
        {
            // Single throws if an address appears in no message or in more than one, so this also
            // catches a duplicate send.
            ann = EmailRig.Received.Single(m => m.Contains("To: ann@example.com"));
            ben = EmailRig.Received.Single(m => m.Contains("To: ben@example.com"));
        }
        Assert.Contains("Subject: Share ready", ann);
        Assert.Contains("Your files are shared.", ann);
        Assert.Contains("Subject: Upload done", ben);
    }

    [Fact]
    public void MessageThatKeepsFailingIsDeadLettered()
    {
        // An address that cannot be parsed can never be delivered, so every delivery attempt
        // fails.
        var id = EmailRig.Send("not an address", "Never sent", "-");
        var deadLetters = Path.Combine(EmailRig.Subscription, "deadletter");

        // Dead-letter files are matched by a name that ends in the message id and ".json".
        Assert.True(EmailRig.WaitFor(() => Directory.GetFiles(deadLetters, "*" + id + ".json").Length == 1));
        // The recorded DeliveryCount must equal the retry limit, which shows the message was tried
        // that many times before being dead-lettered.
        Assert.Contains("\"DeliveryCount\":" + EmailRig.MaxFailedDeliveries, File.ReadAllText(Directory.GetFiles(deadLetters, "*" + id + ".json")[0]));
    }

    [Fact]
    public void MonitorWritesCountsToTheRegistry()
    {
        var monitor = new StatusMonitor();
        monitor.Record("m1", StatusMonitor.StatusType.Succeeded);
        monitor.Record("m2", StatusMonitor.StatusType.Failed);
        // The third argument does not keep a success out of the count: m1 and m3 give SuccessCount
        // "2", and m2 gives FailureCount "1".
        monitor.Record("m3", StatusMonitor.StatusType.Succeeded, true);

        var registry = new RegistryUtil();
        // The registry hands counts back as strings, so the test compares them with "2" and "1".
        Assert.Equal("2", registry.GetValue(@"SOFTWARE\MeldaRix\StorageCenter\EmailStatistics", "SuccessCount", null));
        Assert.Equal("1", registry.GetValue(@"SOFTWARE\MeldaRix\StorageCenter\EmailStatistics", "FailureCount", null));
    }
}
