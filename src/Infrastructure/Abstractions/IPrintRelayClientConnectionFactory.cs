/*
 * Defines how a client wraps an already open WebSocket in a relay connection; the options may be
 * left out.
 */
using System.Net.WebSockets;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure.Abstractions;


public interface IPrintRelayClientConnectionFactory
{
	PrintRelayClientConnection Create(global::System.Net.WebSockets.WebSocket webSocket, PrintRelayConnectionOptions? options = null);
}
