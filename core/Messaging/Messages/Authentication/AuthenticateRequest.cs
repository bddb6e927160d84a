/*
 * Relay credentials; when the reply succeeds, RequestAsync moves the sending connection to
 * Authenticated.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;


public class AuthenticateRequest : IRequest<AuthenticateResponse>
{
	public required PrintRelayId RelayId { get; init; }
	public required string Secret { get; init; }
}
