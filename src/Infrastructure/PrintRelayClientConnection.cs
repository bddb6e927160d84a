/*
 * Runs the client side of a relay connection by reading messages until the socket is no longer
 * open. The first setup message is stored, the connection is marked ready, the setup is echoed
 * back and the heartbeat starts. All other messages go to HandleMessage.
 */
using System.Text.Json;
using System.Net.WebSockets;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Listening.Exceptions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Serialization;
using Microsoft.Extensions.Logging;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;


public class PrintRelayClientConnection : PrintRelayConnection<PrintRelayConnectionOptions>
{
	public PrintRelayClientConnection(global::System.Net.WebSockets.WebSocket webSocket, ILogger<PrintRelayClientConnection> logger, PrintRelayConnectionOptions? options = null)
		: base(webSocket, options ?? new PrintRelayConnectionOptions(), logger)
	{
		// Constructor left intentionally blank
	}


	public override async Task ListenAsync()
	{
		while (IsOpen)
		{
			var result = await ReceiveAsync();

			// A close request ends listening at once. A result that is neither a close request nor
			// a message with content is skipped, and the loop reads again.
			if (result.Type == ReceiveResultType.CloseRequested)
			{
				// The webSocket was closed, let it go!
				return;
			}

			if (result is not null and { Type: ReceiveResultType.Message, Message: not null })
			{
				if (result.Message.Type == MessageType.Setup)
				{
					await DiscoverSetupAsync(result.Message);
					continue;
				}

				HandleMessage(result.Message);
			}
		}
	}


	private async Task DiscoverSetupAsync(Message message)
	{
		// Setup is accepted only before the connection is ready, so a second setup message throws.
		if (State == PrintRelayConnectionState.Ready)
		{
			throw new InvalidMessageException("Setup negotiation already completed.");
		}


		if (message.Payload is not JsonElement setupElement)
		{
			throw new InvalidMessageException("Setup message is null or invalid.");
		}

		try
		{
			Setup = JsonSerializer.Deserialize<ExchangeSetup>(setupElement, SerializationOptions.Json)
				?? throw new InvalidMessageException("Setup message payload is null or invalid.");

			// Ready is set before the echo is sent, so a repeated setup that arrives later is
			// rejected by the check above.
			State = PrintRelayConnectionState.Ready;

			// The heartbeat starts only once the setup echo has been sent; a failed send ends
			// listening instead.
			await SendMessageAsync(new Message { Type = MessageType.Setup, Payload = Setup, Timestamp = DateTime.Now });
			SetupHeartbeatTimer();
		}
		catch (JsonException ex)
		{
			throw new InvalidMessageException("Failed to deserialize setup message payload.", ex);
		}
	}
}
