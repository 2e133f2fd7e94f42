/*
 * Turns an outbox item and its recipients into the receiver service's envelope.
 */
using System.Collections.Generic;
using System.Linq;
using AlneDex.Services.Communication.Contracts;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.CommonLibrary.Services.Implementation.Communications
{
    public static class ReceiverServiceAdapter
    {
        /// <summary>
        /// Builds the receiver service's envelope of an item for the given recipients.
        /// </summary>
        public static Envelope Transform(OutboxItem item, IEnumerable<CommunicationAddress> recipients)
        {
            // ContentType is sent as the enum member name. For archived content this is NffStream,
            // and Data then holds the archive file id rather than the content. ToList copies the
            // recipient sequence, so later additions to the source do not reach the envelope.
            return new Envelope
            {
                Content = new EnvelopeContent
                {
                    ContentClassName = item.ContentClassName,
                    ContentType = item.ContentType.ToString(),
                    Data = item.ContentData
                },
                Recipients = recipients.ToList()
            };
        }
    }
}
