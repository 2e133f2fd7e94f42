/*
 * Exercises RequestNotificationDispatcherAgent.SendItem by building a notice whose companies
 * belong to named marketplaces, registering each company's marketplace with the fake companies
 * client, and sending the serialized notice. The notices that reach each marketplace's inbox are
 * then read back as typed objects. The tests cover splitting by marketplace, batches of at most 50
 * companies, full-interest companies going ahead of partial ones, archived content, and
 * per-recipient failure reports.
 */
using System.Linq;
using AlneDex.Services.Communication.Contracts;
using AlneDex.Services.Community.Contracts.Companies;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.EntitiesBase.Helpers;
using Fenlalio.Communication.Library.MessageDispatcherAgent;
using Xunit;

namespace Fenlalio.Communication.Library.Tests
{
    public class RequestNotificationDispatcherAgentTests : DispatcherTestBase
    {
        /// <summary>
        /// Adds companyCount companies to the shared notice and returns an item serialized from
        /// every company added so far, so only the last call's item carries the whole notice.
        /// </summary>
        private static OutboxItem NoticeItem(Notice notice, string marketplace, int companyCount, InterestTypeEnum scope = InterestTypeEnum.FullInterest)
        {
            for (var i = 0; i < companyCount; i++)
            {
                // Numbering continues across calls on the same notice: after two MKT1 companies,
                // the next MKT2 company becomes "MKT2-3".
                var companyCode = marketplace + "-" + (notice.Companies.Count + 1);
                notice.Companies.Add(new NoticeCompany { CompanyCode = companyCode, InterestScope = scope });
                CompaniesServiceClient.MarketplaceRows.Add((Portal, companyCode, marketplace));
            }
            return new OutboxItem { ContentData = notice.SerializeToXml(), ContentClassName = "Notice" };
        }

        /// <summary>
        /// Reads each request in the marketplace's inbox back into a fresh T, in arrival order.
        /// </summary>
        private static T[] NoticesIn<T>(string marketplace) where T : Notice, new()
        {
            return Inbox(marketplace).Select(request =>
            {
                var notice = new T();
                notice.DeserializeFromXml(request.Envelope.Content.Data);
                return notice;
            }).ToArray();
        }

        [Fact]
        public void SendsEachMarketplaceANoticeOfItsOwnCompanies()
        {
            var notice = new InvitationNotice();
            NoticeItem(notice, "MKT1", 2);
            // Only this second item is sent, because it holds the companies of both marketplaces.
            var item = NoticeItem(notice, "MKT2", 1);

            var reports = new RequestNotificationDispatcherAgent().SendItem(item, new[] { Address("InvitationNotice") }, false).ToList();

            Assert.Equal(new[] { "MKT1-1", "MKT1-2" }, Assert.Single(NoticesIn<InvitationNotice>("MKT1")).Companies.Select(c => c.CompanyCode));
            Assert.Equal(new[] { "MKT2-3" }, Assert.Single(NoticesIn<InvitationNotice>("MKT2")).Companies.Select(c => c.CompanyCode));
            Assert.Equal(new[] { "InvitationNotice" }, RecipientsOf(Inbox("MKT1")[0]));
            // Each marketplace yields one report, and each report is delivered and acknowledged.
            Assert.Equal(2, reports.Count);
            Assert.All(reports, report => Assert.True(report.IsDelivered && report.Acknowledgement != null));
        }

        [Fact]
        public void CutsManyInvitedCompaniesIntoBatches()
        {
            var item = NoticeItem(new InvitationNotice(), "MKT1", 120);

            new RequestNotificationDispatcherAgent().SendItem(item, new[] { Address("InvitationNotice") }, false).ToList();

            // 120 companies split as 50 + 50 + 20, which shows a batch size of 50.
            Assert.Equal(new[] { 50, 50, 20 }, NoticesIn<InvitationNotice>("MKT1").Select(n => n.Companies.Count));
        }

        [Fact]
        public void SendsFullInterestFirstThenBatchesOfPartialInterest()
        {
            var notice = new InterestNotice();
            NoticeItem(notice, "MKT1", 60, InterestTypeEnum.PartialInterest);
            // The full-interest companies are added last, yet they are sent first.
            var item = NoticeItem(notice, "MKT1", 2);

            new RequestNotificationDispatcherAgent().SendItem(item, new[] { Address("InterestNotice") }, false).ToList();

            var sent = NoticesIn<InterestNotice>("MKT1");
            // The 2 full-interest companies go out as one notice, then the 60 partial ones as 50 +
            // 10.
            Assert.Equal(new[] { 2, 50, 10 }, sent.Select(n => n.Companies.Count));
            Assert.All(sent[0].Companies, c => Assert.Equal(InterestTypeEnum.FullInterest, c.InterestScope));
            Assert.All(sent.Skip(1).SelectMany(n => n.Companies), c => Assert.Equal(InterestTypeEnum.PartialInterest, c.InterestScope));
        }

        [Fact]
        public void RestoresArchivedNoticeBeforeSendingIt()
        {
            var item = NoticeItem(new NegotiationNotice(), "MKT1", 1);
            // The item is passed through StoreContentData before sending, and the delivered
            // content must still read back as Text with its company.
            CommonClientDispatcher.StoreContentData(item);

            new RequestNotificationDispatcherAgent().SendItem(item, new[] { Address("NegotiationNotice") }, false).ToList();

            Assert.Equal("Text", Assert.Single(Inbox("MKT1")).Envelope.Content.ContentType);
            Assert.Equal("MKT1-1", NoticesIn<NegotiationNotice>("MKT1")[0].Companies.Single().CompanyCode);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("UnknownNotice", null)]
        [InlineData("InvitationNotice", "no-such-file")]
        public void UnreadableNoticeReportsEveryRecipientAndSendsNothing(string noticeType, string archivedFileId)
        {
            var item = NoticeItem(new InvitationNotice(), "MKT1", 1);
            // This case replaces the item with an NffStream reference to an id that does not
            // resolve.
            if (archivedFileId != null)
            {
                item = new OutboxItem { ContentData = archivedFileId, ContentType = ContentTypeEnum.NffStream, OriginalContentType = ContentTypeEnum.Text };
            }
            // A null type gives an address with no notice type; "UnknownNotice" names a type that
            // is not handled.
            var first = noticeType == null ? new CommunicationAddress() : Address(noticeType);

            var reports = new RequestNotificationDispatcherAgent().SendItem(item, new[] { first, Address("C:ACME") }, false).ToList();

            Assert.Equal(2, reports.Count);
            Assert.All(reports, report => Assert.False(report.IsDelivered));
            // Even the second, well-formed recipient must get a failed report, and no inbox may
            // receive anything.
            Assert.All(ReceiverServiceClient.Inboxes.Values, Assert.Empty);
        }
    }
}
