/*
 * The responsible user and logged company, copied into a request's caller info.
 */
namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
    }
}
