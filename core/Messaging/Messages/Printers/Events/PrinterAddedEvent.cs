/*
 * Event announcing a new printer with its name and status, sent as printerAdded.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Events;


public class PrinterAddedEvent : IEvent
{
	public required PrinterInfo PrinterInfo { get; init; }
}
