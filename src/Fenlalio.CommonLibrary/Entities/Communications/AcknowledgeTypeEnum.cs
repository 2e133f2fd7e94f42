namespace Fenlalio.CommonLibrary.Entities.Communications
{
    /// <summary>
    /// Which acknowledgement the sender asks of the receiver.
    /// </summary>
    public enum AcknowledgeTypeEnum
    {
        None,
        Delivery,
        Read
    }
}
