/*
 * Checks three connection rules over loopback: a frame that doesn't parse as a message is skipped,
 * a handler exception comes back as REQUEST_FAILED, and an unanswered request times out. The first
 * test plays the relay by hand with an HttpListener, so it must run the whole handshake itself,
 * answering the client's Setup and authenticate messages before ConnectAsync can finish. The other
 * two use the base class's server and its two-second request timeout. SendAsync and ReceiveAsync
 * move one JSON message per WebSocket text frame.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Serialization;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;
using RelayServer;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Tests;


/// <summary>
/// The Core connection's rules that the client's jobs rest on.
/// </summary>
public class ConnectionRulesTests : RelayTestBase
{
	[Fact]
	public async Task AFrameThatIsNoMessageIsSkippedAndTheNextRequestIsAnswered()
	{
		Printers.Printers.Add(Zebra);
		using var listener = new HttpListener();
		var port = StubRelayServer.FreeLoopbackPort();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		await ConfigureAsync(Secret, new Uri($"ws://127.0.0.1:{port}/"));

		var connecting = Client.ConnectAsync();
		// ConnectAsync was started just above, so its upgrade request is what this accept waits
		// for.
		var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
		await SendAsync(socket, new Message { Type = MessageType.Setup, Payload = new ExchangeSetup { HeartbeatInterval = TimeSpan.FromSeconds(5) } });
		Assert.Equal(MessageType.Setup, (await ReceiveAsync(socket)).Type);
		var authenticate = await ReceiveAsync(socket);
		// The reply reuses the authenticate message's Id, which is how the answer is paired with
		// the client's waiting request.
		await SendAsync(socket, new Message { Id = authenticate.Id, Type = MessageType.Response, Payload = new RequestResult<AuthenticateResponse> { Result = new() } });
		await connecting;

		// Raw text that is not a JSON message; the request sent right after must still get its
		// answer.
		await socket.SendAsync("no message"u8.ToArray(), WebSocketMessageType.Text, true, default);
		var request = new Message { Id = Guid.NewGuid(), Type = MessageType.Request, Payload = JsonSerializer.SerializeToElement<IRequest>(new GetPrintersRequest(), SerializationOptions.Json) };
		await SendAsync(socket, request);
		var response = await ReceiveAsync(socket);

		Assert.Equal(request.Id, response.Id);
		var result = ((JsonElement)response.Payload!).Deserialize<RequestResult<GetPrintersResponse>>(SerializationOptions.Json);
		Assert.Equal(Zebra.Name, Assert.Single(result!.Result!.PrinterInfos).Name);
		// Still Ready shows the bad frame did not drop the connection.
		Assert.Equal(PrintRelayClientState.Ready, Client.State);
	}


	[Fact]
	public async Task ARequestWhoseHandlerThrowsIsAnsweredWithRequestFailed()
	{
		Printers.GetPrinters = () => throw new InvalidOperationException("The printers are offline.");
		await ConnectAsync();

		var result = await Server.RequestAsync(new GetPrintersRequest());

		Assert.Equal(("REQUEST_FAILED", "The printers are offline."), (result.Error?.Code, result.Error?.Message));
	}


	[Fact]
	public async Task ARequestWithNoAnswerFailsAfterRequestTimeout()
	{
		// A task that never completes, so the client never answers and the server's two-second
		// RequestTimeout decides.
		Printers.GetPrinters = () => new TaskCompletionSource<ICollection<PrinterInfo>>().Task;
		await ConnectAsync();

		var waited = Stopwatch.StartNew();
		await Assert.ThrowsAsync<TimeoutException>(() => Server.RequestAsync(new GetPrintersRequest()));

		// The 1.5 s lower bound shows the failure came from the two-second timeout rather than at
		// once; 10 s leaves room for slow runs.
		Assert.InRange(waited.Elapsed, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(10));
	}


	static Task SendAsync(System.Net.WebSockets.WebSocket socket, Message message) =>
		socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, SerializationOptions.Json), WebSocketMessageType.Text, true, default);


	static async Task<Message> ReceiveAsync(System.Net.WebSockets.WebSocket socket)
	{
		// Each message must arrive in one receive: only the received.Count bytes of that single
		// receive are parsed.
		var buffer = new byte[64 * 1024];

		while (true)
		{
			var received = await socket.ReceiveAsync(buffer, default);
			var message = JsonSerializer.Deserialize<Message>(buffer.AsSpan(0, received.Count), SerializationOptions.Json)!;

			// Heartbeat messages are dropped and the loop reads again, so callers see the next
			// message of any other type.
			if (message.Type != MessageType.Heartbeat)
			{
				return message;
			}
		}
	}
}
