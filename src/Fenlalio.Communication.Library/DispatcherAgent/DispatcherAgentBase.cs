/*
 * Declares SendItem, the operation every dispatcher agent provides, and helpers that fill the
 * delivery report list it returns. Each helper appends one report per recipient, either failed
 * with a message or delivered with an acknowledgement. The list overloads call the
 * single-recipient ones in recipient order, so reports follow the order of the given recipients.
 */
using System.Collections.Generic;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Services.Contracts.Communications;

namespace Fenlalio.Communication.Library.DispatcherAgent
{
    /// <summary>
    /// Base of the dispatcher agents: sends one outbox item to its recipients and reports on each.
    /// </summary>
    public abstract class DispatcherAgentBase
    {
        public abstract IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall);

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> deliveryReports, IEnumerable<CommunicationAddress> recipients, string errorMessage)
        {
            foreach (var recipient in recipients)
            {
                AddErrorsToDeliveryReportList(deliveryReports, recipient, errorMessage);
            }
        }

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> deliveryReports, CommunicationAddress recipient, string errorMessage)
        {
            // Error reports leave Acknowledgement null, so readers check IsDelivered before using
            // it.
            deliveryReports.Add(new DeliveryReport { Recipient = recipient, IsDelivered = false, ErrorMessage = errorMessage });
        }

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> deliveryReports, IEnumerable<CommunicationAddress> recipients, Acknowledgement acknowledgement)
        {
            foreach (var recipient in recipients)
            {
                // Every report of the batch gets the same Acknowledgement instance, since one
                // object is passed for all.
                AddSuccessToDeliveryReportList(deliveryReports, recipient, acknowledgement);
            }
        }

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> deliveryReports, CommunicationAddress recipient, Acknowledgement acknowledgement)
        {
            deliveryReports.Add(new DeliveryReport { Recipient = recipient, IsDelivered = true, Acknowledgement = acknowledgement });
        }
    }
}
