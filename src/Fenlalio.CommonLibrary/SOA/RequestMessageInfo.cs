namespace Fenlalio.CommonLibrary.SOA
{
    /// <summary>
    /// Who calls a service: application, company and user.
    /// </summary>
    public class RequestMessageInfo
    {
        public string ApplicationName { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }
    }
}
