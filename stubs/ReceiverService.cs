// Stand-in for the receiver service of each node (a remote service not available here). It keeps
// an in-process inbox per endpoint name: a node is up when the host has given its endpoint an
// inbox in Inboxes.
using System;
using System.Collections.Generic;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Services.Communication.Contracts
{
    public class ReceiverServiceClient : IDisposable
    {
        public static readonly Dictionary<string, List<DeliverMessageRequestMessage>> Inboxes = new Dictionary<string, List<DeliverMessageRequestMessage>>();

        private readonly string endpointName;

        public ReceiverServiceClient(string endpointName)
        {
            this.endpointName = endpointName;
        }

        public DeliverMessageResponseMessage DeliverMessage(DeliverMessageRequestMessage request)
        {
            if (!Inboxes.TryGetValue(endpointName, out var inbox))
            {
                throw new InvalidOperationException($"There was no endpoint listening at '{endpointName}'.");
            }

            inbox.Add(request);
            return new DeliverMessageResponseMessage
            {
                AcknowledgeInfo = new AcknowledgeInfo { AcknowledgeId = Guid.NewGuid(), ReceivedDateTime = DateTime.UtcNow }
            };
        }

        public void Dispose()
        {
        }
    }

    public class DeliverMessageRequestMessage
    {
        public DeliverMessageRequestMessage(RequestMessageInfo requestMessageInfo)
        {
            RequestMessageInfo = requestMessageInfo;
        }

        public DeliverMessageRequestMessage(BusinessTransaction businessTransaction)
            : this(new RequestMessageInfo
            {
                ApplicationName = businessTransaction.ApplicationInfo.ClientApplicationName.ToString(),
                CompanyCode = businessTransaction.SessionInfo.LoggedCompanyCode,
                UserCode = businessTransaction.SessionInfo.ResponsibleUser
            })
        {
        }

        public RequestMessageInfo RequestMessageInfo { get; }
        public Envelope Envelope { get; set; }
        public AcknowledgeType AcknowledgeType { get; set; }
        public bool IsAsyncDelivery { get; set; }
    }

    public class Envelope
    {
        public EnvelopeContent Content { get; set; }
        public List<CommunicationAddress> Recipients { get; set; }
    }

    public class EnvelopeContent
    {
        public string ContentClassName { get; set; }
        public string ContentType { get; set; }
        public string Data { get; set; }
    }

    public enum AcknowledgeType
    {
        None,
        Delivery,
        Read
    }

    public class DeliverMessageResponseMessage
    {
        public AcknowledgeInfo AcknowledgeInfo { get; set; }
    }

    public class AcknowledgeInfo
    {
        public Guid AcknowledgeId { get; set; }
        public DateTime ReceivedDateTime { get; set; }
    }
}
