// Stand-in for the companies service (a remote service not available here). It answers from
// MarketplaceRows, a table of (portal, company, marketplace) rows that the host fills.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Community.Contracts.Companies
{
    public class CompaniesServiceClient : IDisposable
    {
        public static readonly List<(string PortalCode, string CompanyCode, string MarketplaceCode)> MarketplaceRows = new List<(string, string, string)>();

        public CompanyGetMarketplaceConfigurationByPortalResponseMessage CompanyGetMarketplaceConfigurationByPortal(CompanyGetMarketplaceConfigurationByPortalRequestMessage request)
        {
            var items = MarketplaceRows
                .Where(row => row.PortalCode == request.PortalCode && request.CompanyCodes.Contains(row.CompanyCode))
                .Select(row => new CompanyGetMarketplaceConfigurationByPortalQueryResultSetDataContract { CompanyCode = row.CompanyCode, MarketplaceConfigurationCode = row.MarketplaceCode })
                .ToList();
            return new CompanyGetMarketplaceConfigurationByPortalResponseMessage
            {
                QueryResult = new QueryResult<CompanyGetMarketplaceConfigurationByPortalQueryResultSetDataContract> { Items = items }
            };
        }

        public void Dispose()
        {
        }
    }

    public class CompanyGetMarketplaceConfigurationByPortalRequestMessage
    {
        public CompanyGetMarketplaceConfigurationByPortalRequestMessage(RequestMessageInfo requestMessageInfo)
        {
            RequestMessageInfo = requestMessageInfo;
        }

        public RequestMessageInfo RequestMessageInfo { get; }
        public string PortalCode { get; set; }
        public StringListDataRecord CompanyCodes { get; set; }
    }

    public class CompanyGetMarketplaceConfigurationByPortalResponseMessage
    {
        public QueryResult<CompanyGetMarketplaceConfigurationByPortalQueryResultSetDataContract> QueryResult { get; set; }
    }

    public class QueryResult<T>
    {
        public List<T> Items { get; set; }
        public int Count => Items.Count;
    }

    public class CompanyGetMarketplaceConfigurationByPortalQueryResultSetDataContract
    {
        public string CompanyCode { get; set; }
        public string MarketplaceConfigurationCode { get; set; }
    }
}
