/*
 * Lists the lifecycle states a print relay client can report.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Client;


public enum PrintRelayClientState
{
	NotConfigured,
	Configured,
	Connecting,
	Connected,
	Authenticating,
	AuthenticationFailed,
	Ready,
	Disconnecting,
	Disconnected,
	ConnectionFailed
}
