/*
 * Asks the relay for its printers and carries no fields.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;


public class GetPrintersRequest : IRequest<GetPrintersResponse>;
