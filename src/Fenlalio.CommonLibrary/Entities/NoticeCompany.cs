namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// A company a notice goes to.
    /// </summary>
    public class NoticeCompany
    {
        public string CompanyCode { get; set; }
        public InterestTypeEnum InterestScope { get; set; }
    }
}
