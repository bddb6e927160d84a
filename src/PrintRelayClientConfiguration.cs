/*
 * Relay server address and credentials; record value equality lets the client detect configuration
 * changes.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;

namespace Argon.Sdk.Printers.Relays.WebSocket.Client;

public record PrintRelayClientConfiguration
{
    public required Uri ServerUri { get; set; }
    public required PrintRelayClientCredentials Credentials { get; set; }
}
