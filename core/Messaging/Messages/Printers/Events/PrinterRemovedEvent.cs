/*
 * Event naming a printer that went away, sent as printerRemoved.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Events;


public class PrinterRemovedEvent : IEvent
{
	public required string PrinterName { get; init; }
}
