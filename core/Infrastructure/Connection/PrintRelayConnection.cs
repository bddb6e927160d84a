/*
 * Carries JSON-encoded Message objects over one WebSocket. An outgoing request is parked in a
 * dictionary of completion sources keyed by its message id until HandleMessage sees a Response
 * with that id or the timeout fires. Incoming requests and events run on the thread pool, where
 * handler failures become error responses or log entries. Every SendAsync goes through one
 * semaphore, because requests, answers, events and heartbeats start on different threads. A
 * subclass must set Setup before calling SetupHeartbeatTimer, and must raise State past Connected
 * before requests and events are accepted.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection.Exceptions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Listening.Exceptions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Serialization;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;
using Microsoft.Extensions.Logging;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;


/// <summary>
/// One side of a relay connection: it frames messages, matches responses to requests, hands
/// incoming requests and events to the handlers and keeps the heartbeat. A subclass reads the
/// socket in ListenAsync and plays its part of the setup exchange.
/// </summary>
public abstract class PrintRelayConnection<TOptions> : IPrintRelayConnection, IDisposable where TOptions : PrintRelayConnectionOptions
{
	readonly global::System.Net.WebSockets.WebSocket _webSocket;
	readonly TOptions _options;
	/// <summary>
	/// Reused by every ReceiveAsync call, so reads must not overlap; its length is the largest
	/// message accepted, 1024 * 1024 bytes with default options.
	/// </summary>
	readonly byte[] _buffer;
	readonly SemaphoreSlim _sendLock = new(1, 1);
	/// <summary>
	/// Maps each outgoing request's id to the source its caller awaits; HandleMessage completes the
	/// source and RequestAsync's finally removes the entry.
	/// </summary>
	readonly ConcurrentDictionary<Guid, TaskCompletionSource<JsonElement>> _pendingRequests = new();
	Timer? _heartbeatTimer;
	/// <summary>
	/// Any received frame refreshes this, heartbeats included; Beat measures silence from it.
	/// </summary>
	DateTime _lastReceived = DateTime.UtcNow;


	protected PrintRelayConnection(global::System.Net.WebSockets.WebSocket webSocket, TOptions options, ILogger logger)
	{
		_webSocket = webSocket;
		_options = options;
		_buffer = new byte[options.MessageBufferSize];
		Logger = logger;
	}


	public IPrintRelayConnectionEventHandler? EventHandler { get; init; }
	public IPrintRelayConnectionRequestHandler? RequestHandler { get; init; }
	/// <summary>
	/// Starts at Connected; a subclass raises it to Ready after the setup, and a successful
	/// AuthenticateRequest sent from this side raises it to Authenticated.
	/// </summary>
	public PrintRelayConnectionState State { get; protected set; } = PrintRelayConnectionState.Connected;
	public ExchangeSetup? Setup { get; protected set; }
	public bool IsOpen => _webSocket.State == WebSocketState.Open;
	protected ILogger Logger { get; }


	public abstract Task ListenAsync();


	/// <summary>
	/// Reads one whole message. A message larger than the buffer is read to its end and then
	/// refused, so the next read starts at the next message.
	/// </summary>
	protected async Task<ReceiveResult> ReceiveAsync()
	{
		var count = 0;
		var tooLarge = false;
		WebSocketReceiveResult received;

		do
		{
			// When a frame fills the buffer and the message goes on, tooLarge is set and count
			// restarts at 0, so the rest is drained by overwriting instead of kept. With a 4-byte
			// buffer and a 6-byte message, the first read fills 4 bytes and the next pass resets
			// count and reads the last 2.
			if (count == _buffer.Length)
			{
				tooLarge = true;
				count = 0;
			}

			received = await _webSocket.ReceiveAsync(new ArraySegment<byte>(_buffer, count, _buffer.Length - count), CancellationToken.None);
			count += received.Count;
			_lastReceived = DateTime.UtcNow;
		}
		while (!received.EndOfMessage);

		if (received.MessageType == WebSocketMessageType.Close)
		{
			// Answers the close only when the peer started it; after CloseAsync from this side the
			// state is no longer CloseReceived.
			if (_webSocket.State == WebSocketState.CloseReceived)
			{
				await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
			}

			return new ReceiveResult { Type = ReceiveResultType.CloseRequested };
		}

		if (tooLarge)
		{
			throw new InvalidMessageException($"Message is larger than the buffer of {_buffer.Length} bytes.");
		}

		try
		{
			// Parses only the count bytes just filled, since a longer earlier message leaves stale
			// bytes behind them.
			var message = JsonSerializer.Deserialize<Message>(_buffer.AsSpan(0, count), SerializationOptions.Json)
				?? throw new InvalidMessageException("Message is null.");

			return new ReceiveResult { Type = ReceiveResultType.Message, Message = message };
		}
		catch (JsonException ex)
		{
			throw new InvalidMessageException("Received text is no message.", ex);
		}
	}


	protected void HandleMessage(Message message)
	{
		switch (message.Type)
		{
			// Heartbeats need nothing more here, because ReceiveAsync already refreshed
			// _lastReceived.
			case MessageType.Heartbeat:
				return;
			case MessageType.Response:
				// A response with an unknown id, such as one arriving after a timeout or a
				// duplicate, is dropped, since RequestAsync's finally has already removed the
				// entry.
				if (_pendingRequests.TryRemove(message.Id, out var pending))
				{
					// TrySetResult also tolerates a source that Dispose has already failed.
					pending.TrySetResult(message.Payload as JsonElement? ?? default);
				}

				return;
			// Relies on the enum order Connected < Ready < Authenticated, and this case must stay
			// above the plain Request and Event cases or it would never be reached.
			case MessageType.Request or MessageType.Event when State < PrintRelayConnectionState.Ready:
				throw new PrintRelayConnectionNotInitializedException($"{message.Type} {message.Id} arrived before the setup was exchanged.");
			case MessageType.Request:
				// Not awaited, so a slow handler does not hold up the read loop; AnswerAsync
				// catches handler failures itself.
				_ = Task.Run(() => AnswerAsync(message));
				return;
			case MessageType.Event:
				_ = Task.Run(() => DispatchEventAsync(message));
				return;
			default:
				// Setup messages land here too, so a subclass has to deal with them before calling
				// HandleMessage.
				throw new InvalidMessageException($"A {message.Type} message is not expected here.");
		}
	}


	protected async Task SendMessageAsync(Message message)
	{
		// Serialized before the lock is taken, so the lock covers only the send.
		var bytes = JsonSerializer.SerializeToUtf8Bytes(message, SerializationOptions.Json);
		await _sendLock.WaitAsync();

		try
		{
			await _webSocket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
		}
		finally
		{
			_sendLock.Release();
		}
	}


	protected void SetupHeartbeatTimer()
	{
		// Setup must be set first; its interval sets both the beat period and the silence limit in
		// Beat.
		var interval = Setup?.HeartbeatInterval ?? throw new InvalidOperationException("The heartbeat needs the setup's interval.");

		// Disposing an earlier timer lets a second call replace it, instead of leaving two timers
		// running.
		_heartbeatTimer?.Dispose();
		// With a 5 s interval, the first beat comes at 5 s and then at 10 s, 15 s and so on.
		_heartbeatTimer = new Timer(_ => Beat(interval), null, interval, interval);
	}


	public async Task<RequestResult<TResult>> RequestAsync<TResult>(IRequest<TResult> request, CancellationToken cancellationToken = default)
	{
		var message = new Message
		{
			Id = Guid.NewGuid(),
			Type = MessageType.Request,
			Payload = JsonSerializer.SerializeToElement<IRequest>(request, SerializationOptions.Json),
			Timestamp = DateTime.UtcNow
		};
		// RunContinuationsAsynchronously keeps the caller's continuation off the read loop's
		// thread, which is the one that calls TrySetResult.
		var pending = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
		// Registered before sending, so even a very fast response finds its entry.
		_pendingRequests[message.Id] = pending;

		try
		{
			await SendMessageAsync(message);

			// Throws TimeoutException after RequestTimeout (15 s by default) or throws on
			// cancellation; a later answer is then dropped by HandleMessage.
			var payload = await pending.Task.WaitAsync(_options.RequestTimeout, cancellationToken);
			// An error reply deserializes with Error set and Result null; it is returned, not
			// thrown.
			var result = payload.Deserialize<RequestResult<TResult>>(SerializationOptions.Json)
				?? throw new InvalidMessageException($"The response to {message.Id} carries no result.");

			// Only the side that sends a successful authentication moves to Authenticated; the
			// answering side's State stays where it was.
			if (request is AuthenticateRequest && result.IsSuccess)
			{
				State = PrintRelayConnectionState.Authenticated;
			}

			return result;
		}
		finally
		{
			// Runs on every exit, whether answered, timed out, cancelled or failed to send, so
			// entries do not pile up.
			_pendingRequests.TryRemove(message.Id, out _);
		}
	}


	public void Notify(IEvent @event)
	{
		// The payload is built before the unawaited send, so a serialization error throws from
		// Notify, while a failed send is only logged.
		_ = TrySendAsync(new Message
		{
			Id = Guid.NewGuid(),
			Type = MessageType.Event,
			Payload = JsonSerializer.SerializeToElement<IEvent>(@event, SerializationOptions.Json),
			Timestamp = DateTime.UtcNow
		});
	}


	public async Task CloseAsync(string reason)
	{
		_heartbeatTimer?.Dispose();

		// The socket may already have left Open, for example after ReceiveAsync answered the
		// peer's close or after Abort.
		if (IsOpen)
		{
			await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
		}
	}


	public void Dispose()
	{
		_heartbeatTimer?.Dispose();
		// Abort drops the socket without a close handshake and makes a pending receive fail.
		_webSocket.Abort();

		// Fails every waiting RequestAsync at once, instead of leaving each to its timeout.
		foreach (var pending in _pendingRequests.Values)
		{
			pending.TrySetException(new ObjectDisposedException(GetType().Name));
		}

		GC.SuppressFinalize(this);
	}


	async Task AnswerAsync(Message request)
	{
		object response;

		try
		{
			// If RequestHandler was never set, the resulting exception is caught below and
			// answered like any other failure.
			response = await RequestHandler!.HandleAsync(ReadPayload<IRequest>(request), this, CancellationToken.None);
		}
		catch (Exception ex)
		{
			// Any failure, a bad payload included, still gets a response under the request's id,
			// so the requester does not wait out its timeout.
			response = new RequestResult<object> { Error = new RequestError { Code = "REQUEST_FAILED", Message = ex.Message } };
		}

		// Payload is typed object, so System.Text.Json writes the handler's result by its runtime
		// type; the requester reads it back as RequestResult<TResult>.
		await TrySendAsync(new Message { Id = request.Id, Type = MessageType.Response, Payload = response, Timestamp = DateTime.UtcNow });
	}


	async Task DispatchEventAsync(Message message)
	{
		try
		{
			// A missing EventHandler or a failing one is only logged; events get no reply.
			await EventHandler!.HandleAsync(ReadPayload<IEvent>(message), this, CancellationToken.None);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Handling event {Id} failed: {Message}", message.Id, ex.Message);
		}
	}


	void Beat(TimeSpan interval)
	{
		// With a 5 s interval and threshold 3, the abort comes at the first beat more than 15 s
		// after the last received frame.
		if (DateTime.UtcNow - _lastReceived > interval * _options.HeartbeatThreshold)
		{
			Logger.LogWarning("Nothing received for {Threshold} heartbeat intervals; aborting the connection.", _options.HeartbeatThreshold);
			_heartbeatTimer?.Dispose();
			_webSocket.Abort();
			return;
		}

		// Failed heartbeat sends are logged by TrySendAsync and do not stop the timer.
		_ = TrySendAsync(new Message { Id = Guid.NewGuid(), Type = MessageType.Heartbeat, Timestamp = DateTime.UtcNow });
	}


	async Task TrySendAsync(Message message)
	{
		try
		{
			await SendMessageAsync(message);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Sending {Type} {Id} failed: {Message}", message.Type, message.Id, ex.Message);
		}
	}


	/// <summary>
	/// Throws InvalidMessageException when the payload is absent, is not a JsonElement, or reads as
	/// null; exceptions from Deserialize itself pass through to AnswerAsync or DispatchEventAsync,
	/// which catch them.
	/// </summary>
	static T ReadPayload<T>(Message message) where T : class =>
		message.Payload is JsonElement payload && payload.Deserialize<T>(SerializationOptions.Json) is { } value
			? value
			: throw new InvalidMessageException($"{message.Type} {message.Id} carries no payload.");
}
