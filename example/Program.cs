using System;
using CentralBCC2007RoutingAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

/// <summary>
/// Does the transport service's part for one message: loads the agent, submits the message and
/// prints its envelope recipients and subject after the agent ran.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: mono Example.exe sender recipient subject");
            return;
        }

        RoutingAgent agent = new CentralBCC2007RoutingAgentFactory().CreateAgent(new SmtpServer());
        MailItem mailItem = new MailItem();
        mailItem.FromAddress = new RoutingAddress(args[0]);
        mailItem.Recipients.Add(new RoutingAddress(args[1]));
        mailItem.Message = new EmailMessage { IsInterpersonalMessage = true, Subject = args[2] };
        agent.RaiseSubmittedMessage(mailItem);

        Console.WriteLine("Recipients: " + string.Join(", ", mailItem.Recipients));
        Console.WriteLine("Subject: " + mailItem.Message.Subject);
    }
}
