/*
 * Tests how the messages agent routes recipients to nodes. Each test adds marketplace rows for its
 * companies, sends one item, and then reads the inboxes the base class set up, so the assertions
 * see exactly what reached each node. The cases cover routing by company marketplace and by
 * procedure release, splitting into size-bound requests, and relaying from a marketplace node
 * through the admin node. They also cover archiving large content and the failure of the archive
 * or of one node.
 */
using System.IO;
using System.Linq;
using System.Text;
using AlneDex.Archive.Client;
using AlneDex.Services.Communication.Contracts;
using AlneDex.Services.Community.Contracts.Companies;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.MessageDispatcherAgent;
using Xunit;

namespace Fenlalio.Communication.Library.Tests
{
    public class FenlalioMessagesDispatcherAgentTests : DispatcherTestBase
    {
        private static OutboxItem NewItem(string content = "hello")
        {
            return new OutboxItem { ContentData = content, ContentClassName = "Message" };
        }

        /// <summary>
        /// Rows use the base's portal code, the value CommonSettings.PortalCode holds.
        /// </summary>
        private static void OnMarketplace(string marketplace, params string[] companies)
        {
            foreach (var company in companies)
            {
                CompaniesServiceClient.MarketplaceRows.Add((Portal, company, marketplace));
            }
        }

        [Fact]
        public void SendsEachRecipientToTheNodeOfItsMarketplaceOrRelease()
        {
            OnMarketplace("MKT1", "ACME");
            OnMarketplace("MKT2", "GLOBEX");
            // This row maps ACME to MKT2 under another portal; the assertions expect ACME on MKT1
            // only, so only PORTAL rows count.
            CompaniesServiceClient.MarketplaceRows.Add(("OTHER", "ACME", "MKT2"));
            // The bare "GLOBEX" fits no address form, yet it is expected on GLOBEX's marketplace
            // node.
            var recipients = new[] { Address("C:ACME"), Address("U:ACME:jdoe"), Address("P:MKT2:4711"), Address("GLOBEX") };

            var reports = new FenlalioMessagesDispatcherAgent().SendItem(NewItem(), recipients, false).ToList();

            Assert.Equal(new[] { "C:ACME", "U:ACME:jdoe" }, Inbox("MKT1").SelectMany(RecipientsOf));
            // The input lists P:MKT2:4711 before GLOBEX, but MKT2 receives GLOBEX first, so
            // company addresses come ahead of procedure addresses on a node.
            Assert.Equal(new[] { "GLOBEX", "P:MKT2:4711" }, Inbox("MKT2").SelectMany(RecipientsOf));
            Assert.Empty(Inbox("Admin"));
            Assert.All(Inbox("MKT1").Concat(Inbox("MKT2")), request => Assert.Equal("Message", request.Envelope.Content.ContentClassName));
            // Reports are sorted before comparing, so only one report per recipient is checked,
            // not their order.
            Assert.Equal(new[] { "C:ACME", "GLOBEX", "P:MKT2:4711", "U:ACME:jdoe" }, reports.Select(r => r.Recipient.Fields[0].Value).OrderBy(v => v));
            Assert.All(reports, report => Assert.True(report.IsDelivered && report.Acknowledgement != null));
        }

        [Fact]
        public void SplitsEachMarketplaceAndReleaseIntoNonEmptyRequestsUnderTheSizeBound()
        {
            // 100 characters of content with one-field addresses: two recipients bring the
            // estimate to 8187, over 80% of 10000, so a third starts a new request.
            CommonSettings.MaxServicesMessageSize = 10000;
            OnMarketplace("MKT1", "A1", "A2", "A3", "A4");
            OnMarketplace("MKT2", "B1");
            var recipients = new[] { "C:A1", "C:A2", "C:A3", "C:A4", "C:B1", "P:MKT1:1", "P:MKT1:2", "P:MKT2:3" }.Select(Address);

            new FenlalioMessagesDispatcherAgent().SendItem(NewItem(new string('x', 100)), recipients, false).ToList();

            // With two recipients per request, A1 to A4 make two requests, and MKT1's procedure
            // addresses form a third request after them.
            Assert.Equal(new[] { "C:A1,C:A2", "C:A3,C:A4", "P:MKT1:1,P:MKT1:2" }, Inbox("MKT1").Select(r => string.Join(",", RecipientsOf(r))));
            // C:B1 and P:MKT2:3 arrive in separate requests although two would fit in one, so
            // company and procedure recipients never share a request.
            Assert.Equal(new[] { "C:B1", "P:MKT2:3" }, Inbox("MKT2").Select(r => string.Join(",", RecipientsOf(r))));
        }

        [Fact]
        public void MarketplaceNodeSendsItsOwnMarketplaceDirectAndOthersThroughTheAdminNode()
        {
            CommonSettings.UniqueNodeId = "Marketplace1";
            CommonSettings.MarketPlaceName = "MKT1";
            OnMarketplace("MKT1", "ACME");
            OnMarketplace("MKT2", "GLOBEX");

            new FenlalioMessagesDispatcherAgent().SendItem(NewItem(), new[] { Address("C:ACME"), Address("C:GLOBEX") }, false).ToList();

            // On a marketplace node, recipients of its own marketplace go straight to its node.
            Assert.Equal("Message", Assert.Single(Inbox("MKT1")).Envelope.Content.ContentClassName);
            var relayed = Assert.Single(Inbox("Admin"));
            // Recipients of other marketplaces go to the admin node, and the class name gains the
            // prefix "Multicast|"; MKT2 receives nothing directly.
            Assert.Equal("Multicast|Message", relayed.Envelope.Content.ContentClassName);
            Assert.Equal(new[] { "C:GLOBEX" }, RecipientsOf(relayed));
            Assert.Empty(Inbox("MKT2"));
        }

        [Fact]
        public void ArchivesContentOverTheMaximumSize()
        {
            // With a limit of 10, the 50-character content is too long, so it is archived before
            // sending.
            CommonSettings.MaxContentDataSize = 10;
            OnMarketplace("MKT1", "ACME");
            var content = new string('x', 50);

            new FenlalioMessagesDispatcherAgent().SendItem(NewItem(content), new[] { Address("C:ACME") }, false).ToList();

            var sent = Assert.Single(Inbox("MKT1")).Envelope.Content;
            Assert.Equal("NffStream", sent.ContentType);
            // The envelope's data is a file id, and the archive returns the original text for it.
            Assert.Equal(content, Encoding.UTF8.GetString(new ClientArchive().RetrieveNIEData(sent.Data)));
        }

        [Fact]
        public void ArchiveFailureReportsEveryRecipientAndSendsNothing()
        {
            CommonSettings.MaxContentDataSize = 10;
            OnMarketplace("MKT1", "ACME");
            var blockingFile = Path.GetTempFileName();
            // The folder sits under a file, so creating it fails with an IOException and the
            // archive throws ArchiveClientException.
            ClientArchive.Folder = Path.Combine(blockingFile, "archive");

            var reports = new FenlalioMessagesDispatcherAgent().SendItem(NewItem(new string('x', 50)), new[] { Address("C:ACME"), Address("U:ACME:jdoe") }, false).ToList();

            // The file is deleted before the assertions, so a failing assertion still leaves no
            // temp file behind.
            File.Delete(blockingFile);
            Assert.Equal(2, reports.Count);
            Assert.All(reports, report => Assert.False(report.IsDelivered));
            // Both recipients get failure reports and no inbox receives anything, so archiving is
            // done before any delivery.
            Assert.All(ReceiverServiceClient.Inboxes.Values, Assert.Empty);
        }

        [Fact]
        public void NodeDownReportsTheRecipientsOfItsRequestAndTheOtherNodesStillGetTheirs()
        {
            OnMarketplace("MKT1", "ACME");
            OnMarketplace("MKT2", "GLOBEX");
            // Without its inbox, deliveries to MKT1 throw.
            ReceiverServiceClient.Inboxes.Remove("MKT1ReceiverService");

            var reports = new FenlalioMessagesDispatcherAgent().SendItem(NewItem(), new[] { Address("C:ACME"), Address("C:GLOBEX") }, false).ToList();

            // ACME fails while GLOBEX is still delivered, so one node's failure does not stop the
            // others; the reports keep recipient order here.
            Assert.Equal(new[] { ("C:ACME", false), ("C:GLOBEX", true) }, reports.Select(r => (r.Recipient.Fields[0].Value, r.IsDelivered)));
            Assert.NotNull(reports[0].ErrorMessage);
        }
    }
}
