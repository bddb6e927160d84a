// Stands in for the print relay server, which can't be had here: it takes relays' connections on
// 127.0.0.1, authenticates them, and asks the authenticated one for its printers and for labels.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;
using Microsoft.Extensions.Logging;


namespace RelayServer;


public sealed class StubRelayServer(PrintRelayId relayId, string secret, PrintRelayConnectionOptions options, ILoggerFactory loggerFactory)
	: IPrintRelayConnectionRequestHandler, IPrintRelayConnectionEventHandler, IDisposable
{
	static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);

	readonly HttpListener _listener = new();
	readonly ConcurrentDictionary<StubRelayConnection, byte> _connections = new();
	readonly ILogger _logger = loggerFactory.CreateLogger<StubRelayServer>();
	StubRelayConnection? _relay;


	public event Action<IEvent>? EventReceived;

	public Uri Uri { get; private set; } = null!;


	/// <summary>
	/// Port 0 takes a free port.
	/// </summary>
	public void Start(int port = 0)
	{
		if (port == 0)
		{
			port = FreeLoopbackPort();
		}

		_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		_listener.Start();
		Uri = new Uri($"ws://127.0.0.1:{port}/");
		_ = AcceptAsync();
	}


	public static int FreeLoopbackPort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();

		return port;
	}


	/// <summary>
	/// Sends the request to the relay that authenticated last.
	/// </summary>
	public Task<RequestResult<TResult>> RequestAsync<TResult>(IRequest<TResult> request) =>
		(_relay ?? throw new InvalidOperationException("No relay is authenticated.")).RequestAsync(request);


	public Task<object> HandleAsync(IRequest request, IPrintRelayConnection connection, CancellationToken cancellationToken)
	{
		if (request is not AuthenticateRequest authenticate)
		{
			throw new NotSupportedException($"The relay server is not asked for {request.GetType().Name}.");
		}

		if (authenticate.RelayId != relayId || authenticate.Secret != secret)
		{
			_logger.LogWarning("Refused relay {RelayId}.", authenticate.RelayId.Value);

			return Task.FromResult<object>(new RequestResult<AuthenticateResponse>
			{
				Error = new RequestError { Code = "UNAUTHORIZED", Message = "Unknown relay id or secret." }
			});
		}

		_relay = (StubRelayConnection)connection;
		_logger.LogInformation("Relay {RelayId} authenticated.", relayId.Value);

		return Task.FromResult<object>(new RequestResult<AuthenticateResponse> { Result = new AuthenticateResponse() });
	}


	public Task HandleAsync(IEvent @event, IPrintRelayConnection connection, CancellationToken cancellationToken)
	{
		EventReceived?.Invoke(@event);

		return Task.CompletedTask;
	}


	/// <summary>
	/// Stops listening and drops every connection.
	/// </summary>
	public void Dispose()
	{
		foreach (var connection in _connections.Keys)
		{
			connection.Dispose();
		}

		_listener.Stop();
	}


	async Task AcceptAsync()
	{
		while (_listener.IsListening)
		{
			try
			{
				_ = ServeAsync(await _listener.GetContextAsync());
			}
			catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
			{
				return;
			}
		}
	}


	async Task ServeAsync(HttpListenerContext context)
	{
		if (!context.Request.IsWebSocketRequest)
		{
			context.Response.StatusCode = 400;
			context.Response.Close();
			return;
		}

		var webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
		using var connection = new StubRelayConnection(webSocket, options, loggerFactory.CreateLogger<StubRelayConnection>())
		{
			RequestHandler = this,
			EventHandler = this
		};
		_connections[connection] = 0;

		try
		{
			await connection.SendSetupAsync(HeartbeatInterval);
			await connection.ListenAsync();
		}
		catch (Exception ex)
		{
			_logger.LogInformation("A relay connection ended: {Message}", ex.Message);
		}
		finally
		{
			_connections.TryRemove(connection, out _);
			Interlocked.CompareExchange(ref _relay, null, connection);
		}
	}
}
