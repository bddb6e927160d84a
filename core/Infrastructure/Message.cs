namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;


/// <summary>
/// A received Payload is a JsonElement, to be read as the type that the message's Type implies.
/// </summary>
public class Message
{
	public Guid Id { get; init; }
	public MessageType Type { get; init; }
	public object? Payload { get; init; }
	public DateTime Timestamp { get; init; }
}
