/*
 * Gives each dispatcher test the same starting state. CommonSettings, the inboxes and the
 * marketplace rows are static and shared, so the constructor, which xUnit runs before each test,
 * resets them all. Parallel runs are turned off so no two tests change this state at once. Helpers
 * build one-field To addresses and read a node's inbox and a request's recipients.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlneDex.Archive.Client;
using AlneDex.Services.Communication.Contracts;
using AlneDex.Services.Community.Contracts.Companies;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenlalio.Communication.Library.Tests
{
    /// <summary>
    /// Puts the settings and the stand-ins back to an admin node whose three nodes are all up.
    /// </summary>
    public abstract class DispatcherTestBase
    {
        protected const string Portal = "PORTAL";

        protected DispatcherTestBase()
        {
            CommonSettings.ApplicationName = "Dispatcher";
            CommonSettings.SystemCompanyCode = "SYS";
            CommonSettings.SystemUserCode = "system";
            CommonSettings.PortalCode = Portal;
            CommonSettings.MaxContentDataSize = 32768;
            CommonSettings.MaxServicesMessageSize = 65536;
            CommonSettings.UniqueNodeId = "Admin";
            CommonSettings.MarketPlaceName = null;
            // Clearing first drops inboxes a test removed or added; the three endpoints then get
            // empty inboxes, so every node is up.
            ReceiverServiceClient.Inboxes.Clear();
            foreach (var endpoint in new[] { "AdminReceiverService", "MKT1ReceiverService", "MKT2ReceiverService" })
            {
                ReceiverServiceClient.Inboxes[endpoint] = new List<DeliverMessageRequestMessage>();
            }
            // Rows start empty; each test adds the companies it needs.
            CompaniesServiceClient.MarketplaceRows.Clear();
            // Tests may point the archive elsewhere, so the folder is reset here each time.
            ClientArchive.Folder = Path.Combine(Path.GetTempPath(), "DispatcherTestsArchive");
        }

        protected static CommunicationAddress Address(string to)
        {
            return new CommunicationAddress { Fields = { new CommunicationAddressField { Name = AddressFieldNameEnum.To, Value = to } } };
        }

        protected static List<DeliverMessageRequestMessage> Inbox(string marketplace)
        {
            // Endpoint names are the marketplace code or "Admin" plus ReceiverService; a name
            // without an inbox throws KeyNotFoundException.
            return ReceiverServiceClient.Inboxes[marketplace + "ReceiverService"];
        }

        protected static string[] RecipientsOf(DeliverMessageRequestMessage request)
        {
            // Reads only the first field, as Address builds one-field addresses.
            return request.Envelope.Recipients.Select(r => r.Fields[0].Value).ToArray();
        }
    }
}
