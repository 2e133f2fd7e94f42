/*
 * Splits one outbound notice into per-marketplace, size-limited messages and delivers them to the
 * receiver service of each marketplace node. SendItem reads the notice kind from the first
 * recipient's first address field. When the content is only an archive file reference, it loads
 * the content from the archive first. It then deserializes the notice and collects its companies
 * by code. The companies service says which marketplace each company belongs to, and the notice is
 * rebuilt per marketplace and batch, serialized into a cloned outbox item and wrapped in a
 * delivery request. Each marketplace's requests then go either straight to that node or through
 * the Admin node, and the first failure ends the method with error reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Configuration;
using Fenlalio.CommonLibrary.EntitiesBase.Helpers;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Services.Contracts.Communications;
using Fenlalio.CommonLibrary.Services.Implementation.Communications;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.Communication.Library.DispatcherAgent;

using AlneDex.Archive.Client;
using AlneDex.Archive.Client.Exceptions;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Communication.Contracts;


namespace Fenlalio.Communication.Library.MessageDispatcherAgent
{
    /// <summary>
    /// Dispatches invitation, interest and negotiation notices, split per marketplace
    /// and in batches, to the receiver service endpoints of the marketplace nodes.
    /// </summary>
    public class RequestNotificationDispatcherAgent : DispatcherAgentBase
    {
        /// <summary>
        /// Upper bound on companies per serialized invitation, negotiation or partial-interest
        /// notice. Lists above it are cut into batches of this size, while a list of 50 or fewer
        /// yields a single item.
        /// </summary>
        public const int COMPANIES_LIST_SIZE = 50;
        /// <summary>
        /// The result holds whatever the base class helpers added: success reports for deliveries
        /// made before any failure, plus error reports for the failure that stopped the call. A
        /// notice with no companies, or whose companies map to no marketplace, sends nothing and
        /// returns an empty list.
        /// </summary>
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall)
        {

            List<DeliveryReport> reports = new List<DeliveryReport>();
            
            // Keyed by company code, so a code listed twice in the notice keeps only its last
            // entry and is sent once.
            Dictionary<string, NoticeCompany> toAddCompanies = new Dictionary<string, NoticeCompany>();
            // Filled in the batching phase and read in the delivery phase, keyed by the
            // marketplace code returned by the companies service.
            Dictionary<string, List<DeliverMessageRequestMessage>> targetMarketplacesVsMessages = new Dictionary<string, List<DeliverMessageRequestMessage>>();
            // Only the variable matching the notice kind is set. Later branches test the same
            // field value as the ones below, and any other value returns early, so the variable
            // they use is never null.
            InvitationNotice inv = null;
            InterestNotice ine = null;
            NegotiationNotice neg = null;

            // First() needs at least one recipient. Only the first recipient's first field is
            // read, and its Value names the notice kind for the whole call.
            CommunicationAddressField notifTypeCode = targetRecipients.First().Fields.FirstOrDefault();
            if (notifTypeCode == null)
            {
                AddErrorsToDeliveryReportList(reports, targetRecipients, "No communication address field present!!");
                return reports;
            }

            // For this content type ContentData holds an archive file id rather than the notice.
            // The fetched bytes are decoded as UTF-8 and replace it, and the type is reset from
            // OriginalContentType, which must then have a value.
            if (item.ContentType == ContentTypeEnum.NffStream)
            {
                ClientArchive archiveClient = new ClientArchive();
                UTF8Encoding enc = new UTF8Encoding();
                byte[] nffFileContent = archiveClient.RetrieveNIEData(item.ContentData);
                if (nffFileContent == null)
                {
                    AddErrorsToDeliveryReportList(reports, targetRecipients, "Could not find file with fileid " + item.ContentData);
                    return reports;
                }

                item.ContentData = enc.GetString(nffFileContent);
                item.ContentType = item.OriginalContentType.Value;
            }

            // The comparison is exact and case-sensitive. Any value other than the three notice
            // names produces error reports for all recipients.
            if (notifTypeCode.Value == "InvitationNotice")
            {
                inv = new InvitationNotice();
                inv.DeserializeFromXml(item.ContentData);

                foreach (NoticeCompany notice in inv.Companies)
                {
                    toAddCompanies[notice.CompanyCode] = notice;
                }
            }
            else if (notifTypeCode.Value == "InterestNotice")
            {
                ine = new InterestNotice();
                ine.DeserializeFromXml(item.ContentData);

                foreach (NoticeCompany notice in ine.Companies)
                {
                    toAddCompanies[notice.CompanyCode] = notice;
                }
            }
            else if (notifTypeCode.Value == "NegotiationNotice")
            {
                neg = new NegotiationNotice();
                neg.DeserializeFromXml(item.ContentData);

                foreach (NoticeCompany notice in neg.Companies)
                {
                    toAddCompanies[notice.CompanyCode] = notice;
                }
            }
            else
            {
                AddErrorsToDeliveryReportList(reports, targetRecipients, "Invalid Opertaion type present in the FieldValue!!");
                return reports;
            }

            // With no companies nothing is looked up or delivered, and the empty report list is
            // returned.
            if (toAddCompanies != null && toAddCompanies.Count > 0)
            {
                Dictionary<string, List<string>> companyCodesInCurrentMarketplace = new Dictionary<string, List<string>>();
                // Groups the company codes by index for the marketplace lookup. With a group size
                // of 20, for example, 45 codes become groups of 20, 20 and 5.
                List<List<string>> cmpCodes =
                    toAddCompanies.Keys.Select((x, i) => new { Index = i, Value = x })
                        .GroupBy(x => x.Index / FenlalioMessagesDispatcherAgent.COMPANIES_QUERIE_SIZE_ITEMS)
                        .Select(x => x.Select(v => v.Value).ToList()).ToList();
                foreach (List<string> codes in cmpCodes)
                {
                    // A fresh client is made per group and disposed by the using block before the
                    // next group starts.
                    using (CompaniesServiceClient client = new CompaniesServiceClient())
                    {
                        CompanyGetMarketplaceConfigurationByPortalRequestMessage request = new CompanyGetMarketplaceConfigurationByPortalRequestMessage(new RequestMessageInfo
                        {
                            ApplicationName = CommonSettings.ApplicationName,
                            CompanyCode = CommonSettings.SystemCompanyCode,
                            UserCode = CommonSettings.SystemUserCode
                        });

                        request.PortalCode = CommonSettings.PortalCode;
                        request.CompanyCodes = new StringListDataRecord(codes);

                        CompanyGetMarketplaceConfigurationByPortalResponseMessage response = client.CompanyGetMarketplaceConfigurationByPortal(request);
                        // Companies the service does not return get no marketplace and are left
                        // out of every outgoing message.
                        if (response.QueryResult != null && response.QueryResult.Count > 0)
                        {
                            foreach (CompanyGetMarketplaceConfigurationByPortalQueryResultSetDataContract res in response.QueryResult.Items)
                            {
                                if (!companyCodesInCurrentMarketplace.ContainsKey(res.MarketplaceConfigurationCode))
                                {
                                    companyCodesInCurrentMarketplace.Add(res.MarketplaceConfigurationCode, new List<string>());
                                }
                                // One company may be listed under several marketplaces and is then
                                // sent to each of them.
                                companyCodesInCurrentMarketplace[res.MarketplaceConfigurationCode].AddIfNew(res.CompanyCode);
                            }
                        }
                    }
                }

                Dictionary<string, List<OutboxItem>> targetMarketplacesVsOutboxItems = new Dictionary<string, List<OutboxItem>>();
                foreach (string marketplaceCode in companyCodesInCurrentMarketplace.Keys)
                {
                    // Lazy query that is evaluated again by each Count() and foreach below. Each
                    // time it picks the notice entries whose code is listed for this marketplace.
                    IEnumerable<NoticeCompany> invitedCompanies = toAddCompanies.Where(inList => companyCodesInCurrentMarketplace[marketplaceCode].Contains(inList.Key)).Select(t => t.Value);
                    // The same notice object is reused for every marketplace and batch, with only
                    // its Companies list replaced. It is serialized right away, so each outbox
                    // item keeps the list it had at that moment.
                    if (notifTypeCode.Value == "InvitationNotice")
                    {
                        if (invitedCompanies.Count() > COMPANIES_LIST_SIZE)
                        {
                            inv.Companies = new EntityList<NoticeCompany>();
                            foreach (NoticeCompany notice in invitedCompanies)
                            {
                                inv.Companies.Add(notice);
                                // A batch is flushed once it reaches the limit of 50 entries. For
                                // example, 120 companies give batches of 50, 50 and 20.
                                if (inv.Companies.Count >= COMPANIES_LIST_SIZE)
                                {
                                    OutboxItem newItem = item.Clone(true);
                                    newItem.ContentData = inv.SerializeToXml();
                                    //Store Outbox item
                                    if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                                    targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);
                                    // Resets the running batch so the next company starts a new
                                    // one.
                                    inv.Companies = new EntityList<NoticeCompany>();
                                }
                            }
                            // Sends the remainder left after the last full batch. With exactly 100
                            // companies the remainder is empty and no extra item is made.
                            if (inv.Companies.Count > 0)
                            {
                                OutboxItem newItem = item.Clone(true);
                                newItem.ContentData = inv.SerializeToXml();
                                //Store outbox item.
                                if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                                targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);
                            }
                        }
                        else
                        {
                            // With 50 or fewer companies, including an empty selection, one item
                            // carries them all.
                            OutboxItem newItem = item.Clone(true);
                            inv.Companies = new EntityList<NoticeCompany>(invitedCompanies);
                            newItem.ContentData = inv.SerializeToXml();
                            //Store outbox item
                            if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                            targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);
                        }
                    }
                    else if (notifTypeCode.Value == "InterestNotice")
                    {
                        // Full-interest companies always go into a single item per marketplace
                        // with no size limit. That item is queued even when no company has full
                        // interest.
                        ine.Companies = new EntityList<NoticeCompany>(invitedCompanies.Where(inList => (inList.InterestScope == InterestTypeEnum.FullInterest)));
                        OutboxItem newItem = item.Clone(true);
                        newItem.ContentData = ine.SerializeToXml();
                        //Store outbox item
                        if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                        targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);

                        ine.Companies = new EntityList<NoticeCompany>();
                        // Partial-interest companies are batched like invitations, flushing at 50
                        // entries.
                        foreach (NoticeCompany notice in invitedCompanies.Where(inList => (inList.InterestScope == InterestTypeEnum.PartialInterest)))
                        {
                            ine.Companies.Add(notice);
                            if (ine.Companies.Count >= COMPANIES_LIST_SIZE)
                            {
                                OutboxItem ouInterestItem = item.Clone(true);
                                ouInterestItem.ContentData = ine.SerializeToXml();
                                //Store Outbox item
                                if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                                targetMarketplacesVsOutboxItems[marketplaceCode].Add(ouInterestItem);
                                ine.Companies = new EntityList<NoticeCompany>();
                            }
                        }
                        // Remainder of the partial-interest batches. For example, 70
                        // partial-interest companies give one batch of 50 above and 20 here.
                        if (ine.Companies.Count > 0)
                        {
                            OutboxItem ouInterestItem = item.Clone(true);
                            ouInterestItem.ContentData = ine.SerializeToXml();
                            //Store Outbox Item
                            if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                            targetMarketplacesVsOutboxItems[marketplaceCode].Add(ouInterestItem);
                        }
                    }
                    else if (notifTypeCode.Value == "NegotiationNotice")
                    {
                        // Same batching as invitations: one item if 50 or fewer companies,
                        // otherwise batches flushed at 50.
                        if (invitedCompanies.Count() > COMPANIES_LIST_SIZE)
                        {
                            neg.Companies = new EntityList<NoticeCompany>();
                            foreach (NoticeCompany notice in invitedCompanies)
                            {
                                neg.Companies.Add(notice);
                                if (neg.Companies.Count >= COMPANIES_LIST_SIZE)
                                {
                                    OutboxItem newItem = item.Clone(true);
                                    newItem.ContentData = neg.SerializeToXml();
                                    //Store outbox item
                                    if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                                    targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);
                                    neg.Companies = new EntityList<NoticeCompany>();
                                }
                            }
                            if (neg.Companies.Count > 0)
                            {
                                OutboxItem newItem = item.Clone(true);
                                newItem.ContentData = neg.SerializeToXml();
                                //Store outbox item
                                if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                                targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);
                            }
                        }
                        else
                        {
                            OutboxItem newItem = item.Clone(true);
                            neg.Companies = new EntityList<NoticeCompany>(invitedCompanies);
                            newItem.ContentData = neg.SerializeToXml();
                            //Store outbox item
                            if (!targetMarketplacesVsOutboxItems.ContainsKey(marketplaceCode)) { targetMarketplacesVsOutboxItems.Add(marketplaceCode, new List<OutboxItem>()); }
                            targetMarketplacesVsOutboxItems[marketplaceCode].Add(newItem);
                        }
                    }
                }
                
                // Every queued item becomes a delivery request, grouped under the same marketplace
                // key it was batched under.
                foreach (KeyValuePair<string, List<OutboxItem>> k in targetMarketplacesVsOutboxItems)
                {
                    foreach (OutboxItem mktSpecificItem in k.Value)
                    {
                        try
                        {
                            // Content longer than CommonSettings.MaxContentDataSize is handed to
                            // CommonClientDispatcher.StoreContentData before the request is built,
                            // unless the item is marked as a file reference.
                            if (mktSpecificItem.ContentData.Length > CommonSettings.MaxContentDataSize && mktSpecificItem.ContentType != ContentTypeEnum.NffStream)
                            {
                                CommonClientDispatcher.StoreContentData(mktSpecificItem);
                            }
                        }
                        catch (ArchiveClientException aCEx)
                        {
                            // An archive failure stops the whole send. Requests built so far are
                            // never delivered, and error reports for all recipients are returned.
                            LogHelper.Instance.Error(aCEx);
                            AddErrorsToDeliveryReportList(reports, targetRecipients, aCEx.Message);
                            return reports;
                        }

                        DeliverMessageRequestMessage messageRequest = new DeliverMessageRequestMessage(new RequestMessageInfo() { ApplicationName = CommonSettings.ApplicationName, CompanyCode = CommonSettings.SystemCompanyCode, UserCode = CommonSettings.SystemUserCode });
                        messageRequest.Envelope = ReceiverServiceAdapter.Transform(mktSpecificItem, targetRecipients);
                        // The acknowledge type is taken from the original item, not from the batch
                        // clone.
                        messageRequest.AcknowledgeType = CommunicationsServiceAdapter.Transform(item.AcknowledgeType);
                        messageRequest.IsAsyncDelivery = isAsyncCall;

                        if (!targetMarketplacesVsMessages.ContainsKey(k.Key)) { targetMarketplacesVsMessages.Add(k.Key, new List<DeliverMessageRequestMessage>()); }
                        targetMarketplacesVsMessages[k.Key].Add(messageRequest);
                    }
                }
            }

            // Maps each configured node to its receiver endpoint name. The key is NodePrefix, or
            // NodeUniqueId when the prefix is blank, and ToDictionary throws if two nodes produce
            // the same key.
            Dictionary<string, string> marketplacesVsEndpointNames = NodeConfiguration.Repository.GetAll().ToDictionary(k => (string.IsNullOrWhiteSpace(k.NodePrefix)) ? k.NodeUniqueId : k.NodePrefix, v => v.ReceiverServiceEndpointName);
            foreach (KeyValuePair<string, List<DeliverMessageRequestMessage>> k in targetMarketplacesVsMessages)
            {
                // Direct delivery happens only from the Admin node or to this node's own
                // marketplace; anything else is routed through the Admin endpoint. For example,
                // node A sending to marketplace B uses the Admin endpoint, while the Admin node
                // itself uses B's endpoint. A key missing from the node map makes the indexer
                // throw.
                string correctEndPoint = (CommonSettings.UniqueNodeId == "Admin" || k.Key == CommonSettings.MarketPlaceName) ? k.Key : "Admin";
                using (ReceiverServiceClient client = new ReceiverServiceClient(marketplacesVsEndpointNames[correctEndPoint]))
                {
                    foreach (DeliverMessageRequestMessage message in k.Value)
                    {
                        if (correctEndPoint == "Admin")
                        {
                             // Requests relayed through Admin get their class name prefixed, so
                             // Notice becomes Multicast|Notice. The change is made on the request
                             // object itself.
                             message.Envelope.Content.ContentClassName = string.Format("Multicast|{0}", message.Envelope.Content.ContentClassName);
                        }
                        DeliverMessageResponseMessage response = null;
                        try
                        {
                            // Any exception here ends the method. Reports already added for
                            // earlier deliveries stay in the list, and the remaining messages are
                            // not sent.
                            response = client.DeliverMessage(message);
                        }
                        catch (Exception ex)
                        {
                            AddErrorsToDeliveryReportList(reports, targetRecipients, ex.Message);
                            return reports;
                        }
                        // Adds one success entry per delivered message, built from the response's
                        // acknowledge info for all recipients.
                        AddSuccessToDeliveryReportList(reports, targetRecipients, CommunicationsServiceAdapter.Transform(response.AcknowledgeInfo));
                    }
                }
            }

            return reports;

        }
    }
}
