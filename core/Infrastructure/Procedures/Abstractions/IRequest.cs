/*
 * Base of every request payload; JsonDerivedType maps each listed request type to its JSON
 * discriminator, so a request type must be listed here to be sent.
 */
using System.Text.Json.Serialization;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests.Labels;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;


[JsonDerivedType(typeof(AuthenticateRequest), "authenticate")]
[JsonDerivedType(typeof(GetPrintersRequest), "getPrinters")]
[JsonDerivedType(typeof(PrintInventoryLabelRequest), "printInventoryLabel")]
public interface IRequest;
