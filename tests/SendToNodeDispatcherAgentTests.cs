/*
 * Tests for SendToNodeDispatcherAgent.SendItem, which forwards an item to the Admin inbox as a
 * separate request for each recipient. Each request carries the item's company and user codes, and
 * reports follow the order of the recipients. When the admin receiver is missing, every recipient
 * gets an undelivered report with an error message.
 */
using System.Linq;
using AlneDex.Services.Communication.Contracts;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.MessageDispatcherAgent;
using Xunit;

namespace Fenlalio.Communication.Library.Tests
{
    public class SendToNodeDispatcherAgentTests : DispatcherTestBase
    {
        /// <summary>
        /// A single item shared by both tests, so they rely on SendItem not changing it.
        /// </summary>
        private static readonly OutboxItem Item = new OutboxItem { ContentData = "hello", ContentClassName = "Message", CompanyCode = "ACME", UserCode = "jdoe" };

        [Fact]
        public void SendsOneRequestPerRecipientToTheAdminNode()
        {
            var reports = new SendToNodeDispatcherAgent().SendItem(Item, new[] { Address("C:ACME"), Address("C:GLOBEX") }, false).ToList();

            var inbox = Inbox("Admin");
            Assert.Equal(new[] { "C:ACME" }, RecipientsOf(inbox[0]));
            Assert.Equal(new[] { "C:GLOBEX" }, RecipientsOf(inbox[1]));
            // The company and user codes come from the item itself, not from the recipient.
            Assert.All(inbox, request => Assert.Equal(("ACME", "jdoe"), (request.RequestMessageInfo.CompanyCode, request.RequestMessageInfo.UserCode)));
            Assert.Equal(new[] { "C:ACME", "C:GLOBEX" }, reports.Select(r => r.Recipient.Fields[0].Value));
            Assert.All(reports, report => Assert.True(report.IsDelivered && report.Acknowledgement != null));
        }

        [Fact]
        public void AdminNodeDownReportsEveryRecipient()
        {
            // Removing this entry from the fake receiver's inboxes makes the admin node
            // unreachable.
            ReceiverServiceClient.Inboxes.Remove("AdminReceiverService");

            var reports = new SendToNodeDispatcherAgent().SendItem(Item, new[] { Address("C:ACME"), Address("C:GLOBEX") }, false).ToList();

            Assert.Equal(new[] { "C:ACME", "C:GLOBEX" }, reports.Select(r => r.Recipient.Fields[0].Value));
            // Both recipients still get a report, so one failure is not merged into a single
            // report.
            Assert.All(reports, report => Assert.True(!report.IsDelivered && report.ErrorMessage != null));
        }
    }
}
