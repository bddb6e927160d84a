namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Options;

/// <summary>
/// These values are copied into every new connection, so changes take effect on the next connect.
/// </summary>
public class PrintRelayClientOptions
{
    /// <summary>
    ///     Connection heartbeat threshold.
    ///     <remarks>Some servers may have a heartbeat interval that is not aligned with the client.</remarks>
    /// </summary>
    public int HeartbeatThreshold { get; init; } = 3;

    /// <summary>
    ///     Request timeout.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    ///     Message buffer size used for receiving messages.
    /// </summary>
    public int MessageBufferSize { get; init; } = 1024 * 1024; // 1 MB

    /// <summary>
    /// Maximum number of authentication attempts before giving up.
    /// </summary>
    public int MaxAuthenticationAttempts { get; init; } = 3;
}
