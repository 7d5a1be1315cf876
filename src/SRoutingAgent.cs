using System;
using System.DirectoryServices;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Win32;

public class SRoutingAgent : RoutingAgent
{
    private SmtpServer server;

    public SRoutingAgent(SmtpServer server)
    {
        this.server = server;
        // Only the submitted-message event is handled, so each message is seen once, before
        // routing, while recipients can still be added.
        this.OnSubmittedMessage += new SubmittedMessageEventHandler(SRoutingAgent_OnSubmittedMessage);
    }

    private void SRoutingAgent_OnSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
    {
        MailItem mailItem = null;
        try
        {
            mailItem = e.MailItem;
        }
        catch { };

        if (mailItem != null)
        {
            EmailMessage message = null;
            try
            {
                message = mailItem.Message;
            }
            catch { };

            if (message != null)
            {
                if (message.IsInterpersonalMessage)
                {
                        AddressBookEntry SenderUser = server.AddressBook.Find(mailItem.FromAddress);
                        if (SenderUser != null)
                        {
                            try { SenderUser.RecipientType.ToString(); } catch { };

                            string BCCTo = "";
                            try { BCCTo = ReadReg("BCCTo"); } catch { };

                            if (BCCTo != "")
                            {
                                    string GroupsDN = ReadReg("GroupsDN");
                                
                                    if (GroupsDN != "")
                                    {
                                        // Splits on the line feed, the separator ReadReg puts
                                        // between multi-string entries.
                                        string[] sDGDNs = GroupsDN.Split("\n".ToCharArray());

                                        // The returned index ties the matched group to the archive
                                        // address at the same position in BCCTo, so both lists
                                        // must stay in the same order.
                                        int GroupsProxyPos = MemberOfGroupsAddr(mailItem.FromAddress.ToString(), sDGDNs);
                                        if (GroupsProxyPos > -1)
                                        {
                                            string[] sBCC = BCCTo.Split("\n".ToCharArray());

                                            try
                                            {
                                                // If BCCTo has fewer entries than GroupsDN, indexing
                                                // throws here and no copy is added, yet the subject
                                                // is still tagged below.
                                                RoutingAddress BCC = new RoutingAddress(sBCC[GroupsProxyPos]);
                                                mailItem.Recipients.Add(BCC);
                                            }
                                            catch { };
                                            // Runs for every message from a matched sender,
                                            // whether or not the recipient was added.
                                            message.Subject = "[CentralBCC 2007 DEMO] " + message.Subject;
                                        }
                                    }
                            }
                        }
                }
            }
        }
    }

    /// <summary>
    /// Returns the index of the configured group DN that matches one of the sender's memberOf
    /// values, or -1 if none match or the sender is not found.
    /// </summary>
    private int MemberOfGroupsAddr(string email, string[] sDGDNs)    
    {
        int GroupsProxyPos = -1;
        DirectoryEntry GC = new DirectoryEntry("GC://rootdse");
        if (GC != null)
        {
                // The global catalog root entry supplies a host name, so the search then binds to
                // one specific catalog server.
                string GCdnshostname = GC.Invoke("GET", new object[] {"dnshostname"}).ToString();
                
                string GCname = "GC://" + GCdnshostname;
                DirectoryEntry eGC = new DirectoryEntry(GCname);
                if (eGC != null)
                {
                    DirectorySearcher deSearch = new DirectorySearcher(eGC);
                    if (deSearch != null)
                    {
                        deSearch.Filter = "(mail=" + EscapeLdapFilter(email) + ")";
                        SearchResult results = deSearch.FindOne();

                        if (results != null)
                        {
                            DirectoryEntry dirEntry = results.GetDirectoryEntry();
                            if (dirEntry != null)
                            {
                                foreach (string AccountGroupMemberOf in dirEntry.Properties["MemberOf"])
                                {
                                    // The break only leaves this inner loop, so a later memberOf
                                    // value can replace the index with another match.
                                    for (int GrDN = 0; GrDN <= sDGDNs.GetUpperBound(0); GrDN++)
                                    {
                                        if (AccountGroupMemberOf.Equals(sDGDNs[GrDN], StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            GroupsProxyPos = GrDN;
                                            break;
                                        }
                                    }
                                }
                                dirEntry.Close();
                            }
                        }
                        deSearch.Dispose();
                    }
                    eGC.Close();
                }
                GC.Close();
        }
        return GroupsProxyPos;
    }

    /// <summary>
    /// Escapes the characters with special meaning in LDAP filters as a backslash and two hex
    /// digits, so an address cannot alter the mail= filter. Null gives an empty value.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
        if (value == null)
        {
            return "";
        }

        StringBuilder escaped = new StringBuilder();
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\\': escaped.Append("\\5c"); break;
                case '*': escaped.Append("\\2a"); break;
                case '(': escaped.Append("\\28"); break;
                case ')': escaped.Append("\\29"); break;
                case '\0': escaped.Append("\\00"); break;
                default: escaped.Append(ch); break;
            }
        }
        return escaped.ToString();
    }

    private string ReadReg(string ValueName)
    {
        RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GarnoVo\\CentralBCC");	// open the key
        if (settingsKey == null)
        {
            return "";
        }

        try
        {
            // Values are stored upper-cased and must be multi-string. A missing value or another
            // type makes the cast or the loop throw, and the method returns an empty string.
            string[] KeyValue = (string[])settingsKey.GetValue(ValueName.ToUpper());		// read it

            string KeyValue_tmp = "";
            int iVal = 0;
            foreach (string vs_tmp in KeyValue)
            {
                KeyValue_tmp = KeyValue_tmp + vs_tmp;
                // The separator goes between entries only, so {"a","b"} becomes "a\nb" with no
                // trailing separator.
                if (iVal < KeyValue.GetUpperBound(0))
                {
                    KeyValue_tmp = KeyValue_tmp + "\n";
                }
                iVal = iVal + 1;
            }
            return KeyValue_tmp;
        }
        catch
        {
            return "";
        }
        finally
        {
            settingsKey.Close();
        }
    }
}
