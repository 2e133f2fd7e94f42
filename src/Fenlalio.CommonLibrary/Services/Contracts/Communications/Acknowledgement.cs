using System;

namespace Fenlalio.CommonLibrary.Services.Contracts.Communications
{
    /// <summary>
    /// A receiver node's acknowledgement of a delivered message.
    /// </summary>
    public class Acknowledgement
    {
        public Guid AcknowledgeId { get; set; }
        public DateTime ReceivedDateTime { get; set; }
    }
}
