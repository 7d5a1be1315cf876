using System;
using System.IO;
using System.Linq;
using CentralBCC2007RoutingAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Win32;
using Xunit;

public class AgentTests
{
    private const string KeyPath = @"SOFTWARE\GarnoVo\CentralBCC";
    private const string Tagged = "[CentralBCC 2007 DEMO] Hello";
    /// <summary>
    /// One temporary file for the whole class; each test's constructor rewrites it, so appends made
    /// by one test do not reach the next.
    /// </summary>
    private static readonly string Ldif = Path.GetTempFileName();
    private static readonly string[] Groups = { "CN=Sales,DC=example,DC=org", "CN=Legal,DC=example,DC=org" };
    private static readonly string[] Archives = { "sales-archive@example.org", "legal-archive@example.org" };

    static AgentTests()
    {
        // Set before the registry is first used, so that Mono never touches the machine's own.
        string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Ldif);
    }

    public AgentTests()
    {
        // "xy" belongs to the second group but "x*" to none, so a wildcard match on "x*" would
        // wrongly tag the message.
        File.WriteAllText(Ldif, Entry("xy@example.org", Groups[1]) + Entry("bob@example.org", "CN=Staff,DC=example,DC=org", Groups[1])
            + Entry("carol@example.org") + Entry("x*@example.org"));
        RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath);
        // These values are rewritten for every test, which undoes the deletions and overwrites
        // made in the theory.
        key.SetValue("BCCTO", Archives, RegistryValueKind.MultiString);
        key.SetValue("GROUPSDN", Groups, RegistryValueKind.MultiString);
    }

    private static string Entry(string mail, params string[] groups)
    {
        return "dn: CN=" + mail + "\nmail: " + mail + "\n" + string.Concat(groups.Select(group => "memberOf: " + group + "\n")) + "\n";
    }

    private static RoutingAgent NewAgent()
    {
        return new CentralBCC2007RoutingAgentFactory().CreateAgent(new SmtpServer());
    }

    private static MailItem Submit(RoutingAgent agent, string from, bool interpersonal = true)
    {
        MailItem mailItem = new MailItem { FromAddress = new RoutingAddress(from) };
        mailItem.Recipients.Add(new RoutingAddress("ann@example.org"));
        mailItem.Message = new EmailMessage { IsInterpersonalMessage = interpersonal, Subject = "Hello" };
        agent.RaiseSubmittedMessage(mailItem);
        return mailItem;
    }

    private static void AssertMessage(MailItem mailItem, string subject, params string[] recipients)
    {
        Assert.Equal(recipients, mailItem.Recipients.Select(address => address.ToString()));
        Assert.Equal(subject, mailItem.Message.Subject);
    }

    [Fact]
    public void SenderInSecondGroupGetsSecondArchiveAndTag()
    {
        // Upper-case sender checks that directory lookup ignores case; Staff is not listed in
        // GROUPSDN, so only the second group counts.
        AssertMessage(Submit(NewAgent(), "BOB@example.org"), Tagged, "ann@example.org", Archives[1]);
    }

    [Theory]
    [InlineData("sender in no group")]
    [InlineData("address book lacks sender")]
    [InlineData("not interpersonal")]
    [InlineData("key missing")]
    [InlineData("BCCTO plain string")]
    public void MessageLeftAsItWas(string reason)
    {
        RoutingAgent agent = NewAgent();
        if (reason == "address book lacks sender")
        {
            // The server's address book was loaded before the sender reached the directory.
            File.AppendAllText(Ldif, Entry("dave@example.org", Groups[1]));
        }
        if (reason == "key missing")
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath);
        }
        if (reason == "BCCTO plain string")
        {
            Registry.LocalMachine.CreateSubKey(KeyPath).SetValue("BCCTO", string.Join("\n", Archives));
        }
        // Bob is the sender for the other cases because he would otherwise be tagged, so an
        // unchanged message shows the reason alone prevented it.
        string from = reason == "sender in no group" ? "carol@example.org" : reason == "address book lacks sender" ? "dave@example.org" : "bob@example.org";
        AssertMessage(Submit(agent, from, reason != "not interpersonal"), "Hello", "ann@example.org");
    }

    [Fact]
    public void AsteriskInSenderAddressIsNoWildcard()
    {
        AssertMessage(Submit(NewAgent(), "x*@example.org"), "Hello", "ann@example.org");
    }

    [Fact]
    public void GroupPastEndOfBccToTagsSubjectOnly()
    {
        // Bob's group index 1 has no matching archive, so only the subject changes.
        Registry.LocalMachine.CreateSubKey(KeyPath).SetValue("BCCTO", new[] { Archives[0] }, RegistryValueKind.MultiString);
        AssertMessage(Submit(NewAgent(), "bob@example.org"), Tagged, "ann@example.org");
    }
}
