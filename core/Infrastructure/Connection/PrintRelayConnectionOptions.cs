namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;


public class PrintRelayConnectionOptions
{
	/// <summary>
	/// How many heartbeat intervals may pass without anything received before the socket is aborted.
	/// </summary>
	public int HeartbeatThreshold { get; init; } = 3;
	public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
	public int MessageBufferSize { get; init; } = 1024 * 1024;
}
