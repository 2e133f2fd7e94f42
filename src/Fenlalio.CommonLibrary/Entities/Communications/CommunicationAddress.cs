/*
 * An address made of named fields, empty until fields are added.
 */
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public class CommunicationAddress
    {
        public List<CommunicationAddressField> Fields { get; set; } = new List<CommunicationAddressField>();
    }
}
