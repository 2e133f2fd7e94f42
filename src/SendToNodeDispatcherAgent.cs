/*
 * Sends an outbox item through the Admin node's receiver service, with one DeliverMessage request
 * per recipient, and returns a delivery report for each recipient. The Admin node is found in the
 * node configuration. A single business transaction, built from the item's company and user codes,
 * is shared by every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Configuration;
using Fenlalio.CommonLibrary.Services.Implementation.Communications;
using Fenlalio.Communication.Library.DispatcherAgent;
using AlneDex.Services.Communication.Contracts;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace Fenlalio.Communication.Library.MessageDispatcherAgent
{
    public class SendToNodeDispatcherAgent : DispatcherAgentBase
    {
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall)
        {
            var deliveryReports = new List<DeliveryReport>();

            // SingleOrDefault throws if more than one configured node has the Admin type.
            var adminNode = NodeConfiguration.Repository.GetAll().SingleOrDefault(n => n.NodeType == NodeTypeEnum.Admin);

            // The transaction is created once and disposed after all recipients have been handled.
            using (var businessTransaction = CreateBusinessTransaction(item.CompanyCode, item.UserCode))
            {
                using (var receiverServiceClient = new ReceiverServiceClient(adminNode.ReceiverServiceEndpointName))
                {
                    // Each recipient gets its own request, whose envelope is addressed to that
                    // recipient alone.
                    foreach (var recipient in targetRecipients)
                    {
                        DeliverMessageResponseMessage response = null;
                        var request = new DeliverMessageRequestMessage(businessTransaction)
                        {
                            Envelope = ReceiverServiceAdapter.Transform(item, new[] { recipient }),
                            AcknowledgeType = CommunicationsServiceAdapter.Transform(item.AcknowledgeType),
                            IsAsyncDelivery = isAsyncCall
                        };

                        try
                        {
                            response = receiverServiceClient.DeliverMessage(request);
                        }
                        catch (Exception exc)
                        {
                            // A failed delivery gives its recipient an error report, and the
                            // loop goes on to the remaining recipients.
                            AddErrorsToDeliveryReportList(deliveryReports, recipient, exc.Message);

                            continue;
                        }

                        // Success reports carry the acknowledge info converted from the response.
                        AddSuccessToDeliveryReportList(deliveryReports, recipient, CommunicationsServiceAdapter.Transform(response.AcknowledgeInfo));
                    }
                }
            }

            return deliveryReports;
        }

        /// <summary>
        /// Builds the context for every request: a fixed process code, the current UTC time with
        /// the PassiveClient application name, the item's user and company as the session, and an
        /// empty ProcessInfo.
        /// </summary>
        private BusinessTransaction CreateBusinessTransaction(string companyCode, string userCode)
        {
            var processCode = "Communications.SendToNode";

            var applicationInfo = new ApplicationInfo
            {
                ClientApplicationDateTime = DateTime.UtcNow,
                ClientApplicationName = ApplicationNamesEnum.PassiveClient
            };

            var sessionInfo = new SessionInfo
            {
                ResponsibleUser = userCode,
                LoggedCompanyCode = companyCode
            };

            var processInfo = new ProcessInfo();

            return new BusinessTransaction(processCode, applicationInfo, sessionInfo, processInfo);
        }
    }
}
