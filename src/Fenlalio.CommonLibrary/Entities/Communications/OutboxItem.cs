using Fenlalio.CommonLibrary.Common;

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    /// <summary>
    /// An item waiting in the outbox to be sent.
    /// </summary>
    public class OutboxItem
    {
        public string ContentData { get; set; }
        public ContentTypeEnum ContentType { get; set; }
        /// <summary>
        /// The content type before the content was stored in the archive.
        /// </summary>
        public ContentTypeEnum? OriginalContentType { get; set; }
        public string ContentClassName { get; set; }
        public AcknowledgeTypeEnum AcknowledgeType { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }

        /// <summary>
        /// Every member is a string or a value, so a member-wise copy is already independent of
        /// this item, deep or not.
        /// </summary>
        public OutboxItem Clone(bool deep)
        {
            return (OutboxItem)MemberwiseClone();
        }
    }
}
