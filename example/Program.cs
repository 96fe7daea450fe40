/*
 * Takes an agent class name, a content file and any number of recipient addresses from the command
 * line. It resolves the agent by name, lets it send the file's text as one outbox item, and prints
 * each returned report. It then prints the item's ids and description, which the agent may have
 * filled in while sending.
 */
using System;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.Communication.Library.TimestampServicesDispatcherAgent;

namespace Example
{
    /// <summary>
    /// Does a dispatcher host's part: creates the agent named on the command line, hands it an outbox
    /// item and its recipients through SendItem, and prints the delivery reports and the item.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // With fewer than the agent name and the content file there is nothing to send, so it
            // prints usage and exits with code 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe AGENT CONTENT_FILE [RECIPIENT...]");
                return 2;
            }

            // The name is looked up in the assembly that holds DispatcherAgentBase, under
            // TimestampBalanceOutboxItem's namespace, so "DSTimestampServicesDispatcherAgent"
            // becomes
            // "Fenlalio.Communication.Library.TimestampServicesDispatcherAgent.DSTimestampServicesDispatcherAgent";
            // throwOnError true makes an unknown name throw instead of giving null.
            var agentType = typeof(DispatcherAgentBase).Assembly.GetType(typeof(TimestampBalanceOutboxItem).Namespace + "." + args[0], true);
            var agent = (DispatcherAgentBase)Activator.CreateInstance(agentType);
            var item = new OutboxItem { ContentData = File.ReadAllText(args[1]) };
            // Each argument after the content file becomes one recipient with a single "Address"
            // field; with none, the agent gets an empty list.
            var recipients = args.Skip(2).Select(address => new CommunicationAddress { Fields = { ["Address"] = address } }).ToList();

            foreach (var report in agent.SendItem(item, recipients, false))
            {
                // Only balance reports carry TimestampsOwned and ErrorType, so other reports print
                // an empty suffix.
                var balance = report as TimestampBalanceDeliveryReport;
                Console.WriteLine("HasErrors={0} ErrorMessage={1} AcknowledgeType={2}{3}",
                    report.HasErrors, report.ErrorMessage?.Replace('\n', ' '), report.AcknowledgeType,
                    balance == null ? "" : string.Format(" TimestampsOwned={0} ErrorType={1}", balance.TimestampsOwned, balance.ErrorType));
            }

            Console.WriteLine("InternalId={0} ExternalId={1} EventDescription={2}", item.InternalId, item.ExternalId, item.EventDescription);
            return 0;
        }
    }
}
