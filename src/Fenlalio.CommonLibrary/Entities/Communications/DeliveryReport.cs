using Fenlalio.CommonLibrary.Services.Contracts.Communications;

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    /// <summary>
    /// Whether an item reached one recipient: the node's acknowledgement, or the error.
    /// </summary>
    public class DeliveryReport
    {
        public CommunicationAddress Recipient { get; set; }
        public bool IsDelivered { get; set; }
        public string ErrorMessage { get; set; }
        public Acknowledgement Acknowledgement { get; set; }
    }
}
