/*
 * Base of every event payload; JsonDerivedType maps the three printer events to discriminators,
 * and only listed types serialize as IEvent.
 */
using System.Text.Json.Serialization;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Events;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


[JsonDerivedType(typeof(PrinterAddedEvent), "printerAdded")]
[JsonDerivedType(typeof(PrinterStatusChangedEvent), "printerStatusChanged")]
[JsonDerivedType(typeof(PrinterRemovedEvent), "printerRemoved")]
public interface IEvent;
