/*
 * Connection stages in rising order; HandleMessage compares them with <.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;


public enum PrintRelayConnectionState
{
	Connected,
	Ready,
	Authenticated
}
