/*
 * An event type that carries no data.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Events;


public class ConnectionOpenedEvent : IEvent;
