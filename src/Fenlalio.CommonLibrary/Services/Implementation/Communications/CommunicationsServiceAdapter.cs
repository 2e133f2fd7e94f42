/*
 * Converts between the library's communication types and the receiver service contracts:
 * acknowledgement types by member name, and acknowledgements field by field.
 */
using System;
using AlneDex.Services.Communication.Contracts;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Services.Contracts.Communications;

namespace Fenlalio.CommonLibrary.Services.Implementation.Communications
{
    public static class CommunicationsServiceAdapter
    {
        public static AcknowledgeType Transform(AcknowledgeTypeEnum acknowledgeType)
        {
            // Enum.Parse matches by name, so None, Delivery and Read map across; a member missing
            // from AcknowledgeType would throw ArgumentException.
            return Enum.Parse<AcknowledgeType>(acknowledgeType.ToString());
        }

        public static Acknowledgement Transform(AcknowledgeInfo acknowledgeInfo)
        {
            return new Acknowledgement
            {
                AcknowledgeId = acknowledgeInfo.AcknowledgeId,
                ReceivedDateTime = acknowledgeInfo.ReceivedDateTime
            };
        }
    }
}
