/*
 * Builds client connections for a given WebSocket. Each connection gets its own typed logger and
 * the event and request dispatchers injected into the factory.
 */
using System.Net.WebSockets;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Microsoft.Extensions.Logging;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;


public class PrintRelayClientConnectionFactory : IPrintRelayClientConnectionFactory
{
	readonly IPrintRelayConnectionEventHandler _eventHandler;
	readonly IPrintRelayConnectionRequestHandler _requestHandler;
	readonly ILoggerFactory _loggerFactory;


	public PrintRelayClientConnectionFactory(IPrintRelayConnectionEventHandler eventHandler, IPrintRelayConnectionRequestHandler requestHandler, ILoggerFactory loggerFactory)
	{
		_eventHandler = eventHandler;
		_requestHandler = requestHandler;
		_loggerFactory = loggerFactory;
	}


	public PrintRelayClientConnection Create(global::System.Net.WebSockets.WebSocket webSocket, PrintRelayConnectionOptions? options = null)
	{
		var logger = _loggerFactory.CreateLogger<PrintRelayClientConnection>();

		// The dispatchers are assigned in the initializer after construction, so every connection
		// from this factory shares the same two instances. The connection constructor replaces
		// null options with defaults.
		return new PrintRelayClientConnection(webSocket, logger, options)
		{
			EventHandler = _eventHandler,
			RequestHandler = _requestHandler
		};
	}
}
