/*
 * Splits one outbox item's recipients into delivery requests grouped by target node, sends them to
 * receiver services and collects a delivery report for each recipient. Oversized content is stored
 * through CommonClientDispatcher first, and if that storage fails the call ends with error reports
 * for every recipient. Company, user and unclassified addresses are keyed by company code and
 * mapped to marketplace configuration codes through the companies service. Process addresses are
 * keyed directly by release code. Each key's recipients are cut into batches by a size estimate,
 * and each batch becomes one DeliverMessage request, sent either to the key's own node or through
 * the Admin node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.EntitiesBase.Helpers;
using Fenlalio.CommonLibrary.Services.Implementation.Communications;
using Fenlalio.Communication.Library.DispatcherAgent;
using AlneDex.Services.Communication.Contracts;
using Fenlalio.CommonLibrary.Helpers;
using AlneDex.Archive.Client.Exceptions;
using Fenlalio.CommonLibrary.SOA;
using AlneDex.Services.Community.Contracts.Companies;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities.Configuration;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.Communication.Library.MessageDispatcherAgent
{
    /// <summary>
    /// Dispatcher agent whose SendItem routes recipients to nodes by marketplace configuration code
    /// or by release code.
    /// </summary>
    public class FenlalioMessagesDispatcherAgent : DispatcherAgentBase
    {
        /// <summary>
        /// These three constants feed the per-request size estimate in SendItem: 905 for the
        /// envelope, 2373 for each address and 1218 for each address field.
        /// </summary>
        public const int COMMUNICATION_ADDRESS_SIZE = 2373;
        public const int ENVELOPE_ITEM_SIZE = 905;
        public const int COMMUNICATION_ADDRESS_FIELD_SIZE = 1218;
        /// <summary>
        /// Largest number of company codes sent in one companies service query.
        /// </summary>
        public const int COMPANIES_QUERIE_SIZE_ITEMS = 3000;
        /// <summary>
        /// Returns one report, success or error, for each recipient that ends up in a request.
        /// Marketplace buckets hold recipients that still have to be looked up, while process
        /// buckets already hold recipients tied to their node key.
        /// </summary>
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall)
        {
            var deliveryReports = new List<DeliveryReport>();
            var marketplaceCommunicationAddresses = new Dictionary<string, List<CommunicationAddress>>();
            var processCommunicationAddresses = new Dictionary<string, List<CommunicationAddress>>();
            var recipient = string.Empty;
            try
            {
                // Content over CommonSettings.MaxContentDataSize is stored separately before any
                // request is built, unless the content type is EmailLegacy.
                if (item.ContentData.Length > CommonSettings.MaxContentDataSize && item.ContentType != ContentTypeEnum.EmailLegacy)
                {
                    CommonClientDispatcher.StoreContentData(item);
                }
            }
            catch (ArchiveClientException exc)
            {
                // If storing fails, nothing is sent, and every target recipient gets an error
                // report carrying the exception message.
                LogHelper.Instance.Error(exc);
                AddErrorsToDeliveryReportList(deliveryReports, targetRecipients, exc.Message);
                return deliveryReports;
            }

            // Each recipient lands in exactly one bucket, tested in this order: company address,
            // process address, user address, and anything else keyed by its raw To value.
            foreach (var recipientItem in targetRecipients)
            {
                // Single requires each address to carry exactly one To field. With none or several
                // it throws, and SendItem ends without returning reports.
                recipient = recipientItem.Fields.Single(fld => fld.Name == AddressFieldNameEnum.To).Value;
                if (MessageBoxHelper.IsAddressCompanyType(recipient))
                {
                    var companyId = MessageBoxHelper.GetCompanyCodeFromCompanyAddress(recipient);
                    if (!marketplaceCommunicationAddresses.ContainsKey(companyId))
                    {
                        marketplaceCommunicationAddresses.Add(companyId, new List<CommunicationAddress>());
                    }

                    marketplaceCommunicationAddresses[companyId].Add(recipientItem);
                }
                else if (MessageBoxHelper.IsAddressProcessType(recipient))
                {
                    // Process addresses skip the companies lookup below, because their release
                    // code is itself the node key used later.
                    var releaseId = MessageBoxHelper.GetReleaseCodeFromProcedureAddress(recipient);
                    if (!processCommunicationAddresses.ContainsKey(releaseId))
                    {
                        processCommunicationAddresses.Add(releaseId, new List<CommunicationAddress>());
                    }

                    processCommunicationAddresses[releaseId].Add(recipientItem);
                }
                else if (MessageBoxHelper.IsAddressUserType(recipient))
                {
                    // User addresses share the company bucket, so a company address and a user of
                    // the same company end up in one list.
                    var companyId = MessageBoxHelper.GetCompanyCodeFromUserAddress(recipient);
                    if (!marketplaceCommunicationAddresses.ContainsKey(companyId))
                    {
                        marketplaceCommunicationAddresses.Add(companyId, new List<CommunicationAddress>());
                    }

                    marketplaceCommunicationAddresses[companyId].Add(recipientItem);
                }
                else
                {
                    // An address of no known type is used as a company code just as it stands. The
                    // match test later accepts it through recipient == companyCode.
                    if (!marketplaceCommunicationAddresses.ContainsKey(recipient))
                    {
                        marketplaceCommunicationAddresses.Add(recipient, new List<CommunicationAddress>());
                    }

                    marketplaceCommunicationAddresses[recipient].Add(recipientItem);
                }
            }

            Dictionary<string, List<string>> marketplaceCodeCompanyCodesDictionary = new Dictionary<string, List<string>>();
            if (marketplaceCommunicationAddresses != null && marketplaceCommunicationAddresses.Count > 0)
            {
                // Keys are numbered and grouped by index / 3000. For example, 7000 company codes
                // make three queries of 3000, 3000 and 1000 codes.
                var splittedCompanies = marketplaceCommunicationAddresses.Keys.Select((x, i) => new { index = i, value = x }).GroupBy(x => x.index / COMPANIES_QUERIE_SIZE_ITEMS).Select(x => x.Select(v => v.value).ToList()).ToList();
                foreach (var queryPartition in splittedCompanies)
                {
                    // A new companies client is opened and disposed for each partition.
                    using (var companiesServiceClient = new CompaniesServiceClient())
                    {
                        var request = new CompanyGetMarketplaceConfigurationByPortalRequestMessage(
                            new RequestMessageInfo
                            {
                                ApplicationName = CommonSettings.ApplicationName,
                                CompanyCode = CommonSettings.SystemCompanyCode,
                                UserCode = CommonSettings.SystemUserCode
                            });
                        request.PortalCode = CommonSettings.PortalCode;
                        request.CompanyCodes = new StringListDataRecord(queryPartition);

                        var response = companiesServiceClient.CompanyGetMarketplaceConfigurationByPortal(request);
                        if (response.QueryResult != null && response.QueryResult.Count > 0)
                        {
                            foreach (var company in response.QueryResult.Items)
                            {
                                // Results map each marketplace configuration code to its company
                                // codes, and several companies can share one marketplace. Codes
                                // the service does not return get no entry, so their recipients
                                // appear in no request and no report.
                                if (!marketplaceCodeCompanyCodesDictionary.ContainsKey(company.MarketplaceConfigurationCode))
                                {
                                    marketplaceCodeCompanyCodesDictionary.Add(company.MarketplaceConfigurationCode, new List<string>());
                                }
                                marketplaceCodeCompanyCodesDictionary[company.MarketplaceConfigurationCode].AddIfNew(company.CompanyCode);
                            }
                        }
                    }
                }
            }

            // Maps each node's prefix, or its unique id when the prefix is blank, to its receiver
            // endpoint name. ToDictionary needs these keys to be unique, and the sending loop
            // looks up each chosen node name here.
            var keysDictionary = NodeConfiguration.Repository.GetAll().ToDictionary(k => (string.IsNullOrWhiteSpace(k.NodePrefix) ? k.NodeUniqueId : k.NodePrefix), v => v.ReceiverServiceEndpointName);

            // Node key, then each request for that key mapped to the recipients it carries; the
            // delivery reports are written against these recipient lists.
            var messageRequestDictionary = new Dictionary<string, Dictionary<DeliverMessageRequestMessage, List<CommunicationAddress>>>();
            if (marketplaceCodeCompanyCodesDictionary != null)
            {
                // The size estimate starts as the content length plus the envelope overhead. Each
                // recipient then adds its address size plus its field count times the field size.
                // For example, 10000 bytes of content with one three-field address gives 10000 +
                // 905 + 2373 + 3*1218 = 16932. The estimate starts afresh for each marketplace.
                string key = null;
                foreach (var marketplaceCodeCompanyCodeList in marketplaceCodeCompanyCodesDictionary)
                {
                    var serializedItem = item.ContentData.Length + ENVELOPE_ITEM_SIZE;
                    key = marketplaceCodeCompanyCodeList.Key;
                    // Marketplace codes come from dictionary keys, so this Add never meets a
                    // duplicate.
                    messageRequestDictionary.Add(key, new Dictionary<DeliverMessageRequestMessage, List<CommunicationAddress>>());

                    var messageRecipients = new List<CommunicationAddress>();
                    foreach (var companyCode in marketplaceCodeCompanyCodeList.Value)
                    {
                        recipient = string.Empty;
                        // The company code returned by the service indexes the recipient buckets
                        // built above.
                        foreach (var communicationAddress in marketplaceCommunicationAddresses[companyCode])
                        {
                            recipient = communicationAddress.Fields.Single(fld => fld.Name == AddressFieldNameEnum.To).Value;

                            // Checks that the address belongs to this company code, by raw value,
                            // by company address code or by user address code.
                            if (recipient == companyCode ||
                                (MessageBoxHelper.IsAddressCompanyType(recipient) &&
                                 companyCode == MessageBoxHelper.GetCompanyCodeFromCompanyAddress(recipient)) ||
                                (MessageBoxHelper.IsAddressUserType(recipient) &&
                                 companyCode == MessageBoxHelper.GetCompanyCodeFromUserAddress(recipient)))
                            {
                                // The batch is closed before the next address is added once the
                                // estimate reaches 80% of MaxServicesMessageSize. With a limit of
                                // 100000, 10000 bytes of content and three-field addresses at 6027
                                // each, the estimate is 77202 after eleven addresses. A twelfth is
                                // then added (83229), and the thirteenth starts a new request,
                                // giving twelve recipients per request.
                                if (serializedItem >= CommonSettings.MaxServicesMessageSize * 0.8)
                                {
                                    var messageRequest = new DeliverMessageRequestMessage(new RequestMessageInfo()
                                    {
                                        ApplicationName = CommonSettings.ApplicationName,
                                        CompanyCode = CommonSettings.SystemCompanyCode,
                                        UserCode = CommonSettings.SystemUserCode
                                    });
                                    messageRequest.Envelope = ReceiverServiceAdapter.Transform(item, messageRecipients);
                                    messageRequest.AcknowledgeType = CommunicationsServiceAdapter.Transform(item.AcknowledgeType);
                                    messageRequest.IsAsyncDelivery = isAsyncCall;

                                    // The report map keeps its own copy of the batch, and a fresh
                                    // list plus a reset estimate start the next batch.
                                    messageRequestDictionary[key].Add(messageRequest, new List<CommunicationAddress>(messageRecipients));

                                    messageRecipients = new List<CommunicationAddress>();
                                    serializedItem = item.ContentData.Length + ENVELOPE_ITEM_SIZE;
                                }

                                // Each address adds its fixed size plus 1218 for each of its
                                // fields.
                                serializedItem = serializedItem + COMMUNICATION_ADDRESS_SIZE + communicationAddress.Fields.Count * COMMUNICATION_ADDRESS_FIELD_SIZE;
                                messageRecipients.Add(communicationAddress);
                            }
                        }
                    }

                    // Whatever remains after the last company becomes the final request for this
                    // marketplace.
                    if (messageRecipients.Count > 0)
                    {
                        var messageRequest = new DeliverMessageRequestMessage(new RequestMessageInfo()
                        {
                            ApplicationName = CommonSettings.ApplicationName,
                            CompanyCode = CommonSettings.SystemCompanyCode,
                            UserCode = CommonSettings.SystemUserCode
                        });
                        messageRequest.Envelope = ReceiverServiceAdapter.Transform(item, messageRecipients);
                        messageRequest.AcknowledgeType = CommunicationsServiceAdapter.Transform(item.AcknowledgeType);
                        messageRequest.IsAsyncDelivery = isAsyncCall;

                        messageRequestDictionary[key].Add(messageRequest, new List<CommunicationAddress>(messageRecipients));
                    }
                }
            }

            // Process recipients are batched with the same estimate and threshold, using one node
            // key per release code.
            if (processCommunicationAddresses.Count > 0)
            {
                string key = null;
                foreach (var procedureList in processCommunicationAddresses)
                {
                    var serializedItem = item.ContentData.Length + ENVELOPE_ITEM_SIZE;
                    key = procedureList.Key;
                    // A release code can equal a marketplace code, and then its requests join that
                    // key's existing set.
                    if (!messageRequestDictionary.ContainsKey(key))
                    {
                        messageRequestDictionary.Add(key, new Dictionary<DeliverMessageRequestMessage, List<CommunicationAddress>>());
                    }
                    var messageRecipients = new List<CommunicationAddress>();

                    foreach (var communicationAddress in procedureList.Value)
                    {
                        if (serializedItem >= CommonSettings.MaxServicesMessageSize * 0.8)
                        {
                            var messageRequest = new DeliverMessageRequestMessage(new RequestMessageInfo()
                            {
                                ApplicationName = CommonSettings.ApplicationName,
                                CompanyCode = CommonSettings.SystemCompanyCode,
                                UserCode = CommonSettings.SystemUserCode
                            });
                            messageRequest.Envelope = ReceiverServiceAdapter.Transform(item, messageRecipients);
                            messageRequest.AcknowledgeType = CommunicationsServiceAdapter.Transform(item.AcknowledgeType);
                            messageRequest.IsAsyncDelivery = isAsyncCall;

                            messageRequestDictionary[key].Add(messageRequest, new List<CommunicationAddress>(messageRecipients));
                            messageRecipients = new List<CommunicationAddress>();
                            serializedItem = item.ContentData.Length + ENVELOPE_ITEM_SIZE;
                        }

                        serializedItem = serializedItem + COMMUNICATION_ADDRESS_SIZE + communicationAddress.Fields.Count * COMMUNICATION_ADDRESS_FIELD_SIZE;
                        messageRecipients.Add(communicationAddress);
                    }

                    if (messageRecipients.Count > 0)
                    {
                        var messageRequest = new DeliverMessageRequestMessage(new RequestMessageInfo()
                        {
                            ApplicationName = CommonSettings.ApplicationName,
                            CompanyCode = CommonSettings.SystemCompanyCode,
                            UserCode = CommonSettings.SystemUserCode
                        });
                        messageRequest.Envelope = ReceiverServiceAdapter.Transform(item, messageRecipients);
                        messageRequest.AcknowledgeType = CommunicationsServiceAdapter.Transform(item.AcknowledgeType);
                        messageRequest.IsAsyncDelivery = isAsyncCall;

                        messageRequestDictionary[key].Add(messageRequest, new List<CommunicationAddress>(messageRecipients));
                    }
                }
            }

            // One receiver client is opened for each node key, and all of that key's requests go
            // through it in turn.
            foreach (var messageRequest in messageRequestDictionary)
            {
                // The Admin node sends to every node directly, while other nodes send directly
                // only to their own marketplace. For example, on a node whose MarketPlaceName is
                // M, requests keyed M go to M's endpoint and requests keyed N go to the Admin
                // endpoint.
                var receiverServiceName = CommonSettings.UniqueNodeId == "Admin" || messageRequest.Key == CommonSettings.MarketPlaceName
                                    ? messageRequest.Key
                                    : "Admin";
                // The chosen name must be a key of keysDictionary, or the indexer throws.
                using (var receiverServiceClient = new ReceiverServiceClient(keysDictionary[receiverServiceName]))
                {
                    foreach (var request in messageRequest.Value.Keys)
                    {
                        if (receiverServiceName == "Admin")
                        {
                            // Requests relayed through Admin get their content class name prefixed
                            // with Multicast|, which changes the request in place before it is
                            // sent.
                            request.Envelope.Content.ContentClassName = $"Multicast|{request.Envelope.Content.ContentClassName}";
                        }

                        DeliverMessageResponseMessage response = null;
                        try
                        {
                            response = receiverServiceClient.DeliverMessage(request);
                        }
                        catch (Exception exc)
                        {
                            // A failed request reports errors for its own recipients, and the
                            // remaining requests are still sent.
                            AddErrorsToDeliveryReportList(deliveryReports, messageRequest.Value[request], exc.Message);
                            continue;
                        }

                        // Each recipient of the request gets a success report with the acknowledge
                        // info converted from the response.
                        AddSuccessToDeliveryReportList(deliveryReports, messageRequest.Value[request], CommunicationsServiceAdapter.Transform(response.AcknowledgeInfo));
                    }
                }
            }

            return deliveryReports;
        }
    }
}
