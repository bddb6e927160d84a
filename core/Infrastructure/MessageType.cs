/*
 * Message kinds, written as names; HandleMessage rejects Setup, so subclasses must handle it.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;


public enum MessageType
{
	Setup,
	Heartbeat,
	Request,
	Response,
	Event
}
