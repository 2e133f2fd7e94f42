// Does the dispatcher program's part: sets the node up, hands an item to each agent and prints
// what came back and what each node received.
using System;
using System.Collections.Generic;
using System.Linq;
using AlneDex.Services.Communication.Contracts;
using AlneDex.Services.Community.Contracts.Companies;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Configuration;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.Communication.Library.MessageDispatcherAgent;

// These static settings are read while the sends below run, so they are set before any agent is
// created; UniqueNodeId "Admin" with MarketPlaceName left unset matches the admin setup the tests
// use.
CommonSettings.ApplicationName = "Dispatcher";
CommonSettings.SystemCompanyCode = "SYS";
CommonSettings.SystemUserCode = "dispatcher";
CommonSettings.PortalCode = "PORTAL";
CommonSettings.UniqueNodeId = "Admin";

// ReceiverServiceClient.DeliverMessage throws for an endpoint with no inbox, so every node named
// in NodeConfiguration.xml gets an empty inbox here and can receive.
foreach (var node in NodeConfiguration.Repository.GetAll())
{
    ReceiverServiceClient.Inboxes[node.ReceiverServiceEndpointName] = new List<DeliverMessageRequestMessage>();
}
// Each row maps a company on a portal to a marketplace. The portal matches PortalCode above, so
// ACME and INITECH resolve to MKT1 and GLOBEX to MKT2.
CompaniesServiceClient.MarketplaceRows.AddRange(new[] { ("PORTAL", "ACME", "MKT1"), ("PORTAL", "INITECH", "MKT1"), ("PORTAL", "GLOBEX", "MKT2") });

// The address has one To field. Send and the inbox printout read Fields[0], so the value must stay
// the first field.
CommunicationAddress Address(string to) => new CommunicationAddress { Fields = { new CommunicationAddressField { Name = AddressFieldNameEnum.To, Value = to } } };

void Send(DispatcherAgentBase agent, OutboxItem item, params string[] recipients)
{
    Console.WriteLine($"{agent.GetType().Name}:");
    foreach (var report in agent.SendItem(item, recipients.Select(Address).ToList(), false))
    {
        // Only delivered reports carry an Acknowledgement, and error reports leave it null, so it
        // is read only when IsDelivered is true.
        var outcome = report.IsDelivered ? $"delivered, acknowledgement {report.Acknowledgement.AcknowledgeId}" : $"error: {report.ErrorMessage}";
        Console.WriteLine($"  {report.Recipient.Fields[0].Value}: {outcome}");
    }
}

// The three recipients show the company, user and procedure forms. By the tests, C:ACME and
// U:INITECH:jdoe reach MKT1 through the companies' rows, and P:MKT2:4711 reaches MKT2 by its
// release code.
Send(new FenlalioMessagesDispatcherAgent(), new OutboxItem { ContentData = "Hello", ContentClassName = "Message" }, "C:ACME", "U:INITECH:jdoe", "P:MKT2:4711");

var invitation = new InvitationNotice();
invitation.Companies.AddRange(new[] { "ACME", "GLOBEX" }.Select(code => new NoticeCompany { CompanyCode = code }));
// The notice travels as XML text in ContentData. The single recipient value fits none of the C, U
// or P address forms.
Send(new RequestNotificationDispatcherAgent(), new OutboxItem { ContentData = invitation.SerializeToXml(), ContentClassName = "Invitation" }, "InvitationNotice");

Send(new SendToNodeDispatcherAgent(), new OutboxItem { ContentData = "Status", ContentClassName = "NodeStatus", CompanyCode = "ACME", UserCode = "jdoe" }, "C:ACME");

// Endpoints come from the inbox setup above, so a node that received nothing prints only its
// heading.
foreach (var inbox in ReceiverServiceClient.Inboxes)
{
    Console.WriteLine($"{inbox.Key} received:");
    foreach (var request in inbox.Value)
    {
        var recipients = string.Join(", ", request.Envelope.Recipients.Select(r => r.Fields[0].Value));
        Console.WriteLine($"  {request.Envelope.Content.ContentClassName} to {recipients}");
    }
}
