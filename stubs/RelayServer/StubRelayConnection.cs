// Stands in for the print relay server, which can't be had here: the server's side of one relay's connection.
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection.Exceptions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Listening.Exceptions;
using Microsoft.Extensions.Logging;


namespace RelayServer;


public class StubRelayConnection(System.Net.WebSockets.WebSocket webSocket, PrintRelayConnectionOptions options, ILogger logger)
	: PrintRelayConnection<PrintRelayConnectionOptions>(webSocket, options, logger)
{
	public Task SendSetupAsync(TimeSpan heartbeatInterval)
	{
		Setup = new ExchangeSetup { HeartbeatInterval = heartbeatInterval };

		return SendMessageAsync(new Message { Id = Guid.NewGuid(), Type = MessageType.Setup, Payload = Setup, Timestamp = DateTime.UtcNow });
	}


	/// <summary>
	/// The relay's echo of the setup makes the connection Ready; nothing else is taken before it.
	/// </summary>
	public override async Task ListenAsync()
	{
		while (IsOpen)
		{
			try
			{
				var result = await ReceiveAsync();

				if (result.Type == ReceiveResultType.CloseRequested)
				{
					return;
				}

				if (result.Message!.Type != MessageType.Setup)
				{
					HandleMessage(result.Message);
				}
				else if (State == PrintRelayConnectionState.Connected)
				{
					State = PrintRelayConnectionState.Ready;
					SetupHeartbeatTimer();
				}
			}
			catch (Exception ex) when (ex is InvalidMessageException or PrintRelayConnectionNotInitializedException)
			{
				Logger.LogWarning("Skipped a message: {Message}", ex.Message);
			}
		}
	}
}
