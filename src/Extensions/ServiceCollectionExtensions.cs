/*
 * Registers the WebSocket print relay client in a dependency injection container. It builds the
 * options once and scans this assembly for request and event handlers. It then adds the
 * dispatchers, the client and the connection factory as scoped services.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Client.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Options;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Extensions;
using Microsoft.Extensions.DependencyInjection;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Extensions;


public static class ServiceCollectionExtensions
{
	public static IServiceCollection AddPrintRelaysWebSocketClient(this IServiceCollection services, Action<PrintRelayClientOptions>? configure = null)
	{
		var options = new PrintRelayClientOptions();
		// The configure callback runs once, here, before registration, and that same instance is
		// shared as a singleton. With no callback the default options stand.
		configure?.Invoke(options);

		services.AddSingleton(options);

		_ = services.AddRequestHandlers(typeof(ServiceCollectionExtensions).Assembly);
		_ = services.AddEventHandlers(typeof(ServiceCollectionExtensions).Assembly);


		_ = services.AddScoped<IPrintRelayConnectionRequestHandler, PrintRelayConnectionRequestHandler>();
		_ = services.AddScoped<IPrintRelayConnectionEventHandler, PrintRelayConnectionEventHandler>();
		_ = services.AddScoped<IPrintRelayClient, PrintRelayClient>();
		_ = services.AddScoped<IPrintRelayClientConnectionFactory, PrintRelayClientConnectionFactory>();

		return services;
	}
}
