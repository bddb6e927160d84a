/*
 * Tells whether ReceiveAsync read a message or a close frame.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;


public enum ReceiveResultType
{
	Message,
	CloseRequested
}
