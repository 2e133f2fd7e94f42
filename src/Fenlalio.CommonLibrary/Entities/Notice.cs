using System.IO;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// A notice to a list of companies, carried as XML in an outbox item.
    /// </summary>
    public abstract class Notice
    {
        public EntityList<NoticeCompany> Companies { get; set; } = new EntityList<NoticeCompany>();

        public string SerializeToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Fills this notice from its XML.
        /// </summary>
        public void DeserializeFromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                Companies = ((Notice)new XmlSerializer(GetType()).Deserialize(reader)).Companies;
            }
        }
    }
}
