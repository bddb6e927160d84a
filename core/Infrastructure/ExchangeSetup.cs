/*
 * Setup payload; HeartbeatInterval drives the heartbeat timer and the silence check.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;


public class ExchangeSetup
{
	public TimeSpan HeartbeatInterval { get; init; }
}
