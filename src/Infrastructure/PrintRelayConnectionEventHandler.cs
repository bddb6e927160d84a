/*
 * Dispatches a connection event to the handler registered for its runtime type. It resolves
 * IEventHandler for that type from the service provider and invokes its HandleAsync by reflection.
 */
using System.Reflection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Events;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Handling;
using Microsoft.Extensions.DependencyInjection;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;


internal class PrintRelayConnectionEventHandler : IPrintRelayConnectionEventHandler
{
	readonly IServiceProvider _services;


	public PrintRelayConnectionEventHandler(IServiceProvider services)
	{
		_services = services;
	}


	public async Task HandleAsync(IEvent @event, IPrintRelayConnection connection, CancellationToken cancellationToken)
	{
		var eventType = @event.GetType();
		// The handler type comes from the event's runtime type, not from the declared IEvent, so
		// each event class needs its own registration or GetRequiredService throws.
		var handlerType = typeof(IEventHandler<>).MakeGenericType(eventType);

		var handler = _services.GetRequiredService(handlerType);


		// ConnectionOpenedEvent only supplies the method name through nameof; the lookup itself
		// runs on the constructed handler type.
		MethodInfo? method = handlerType.GetMethod(nameof(IEventHandler<ConnectionOpenedEvent>.HandleAsync));

		if (method is null)
		{
			throw new InvalidOperationException($"Method {nameof(IEventHandler<ConnectionOpenedEvent>.HandleAsync)}" +
			                                    $" not found on handler type {handlerType.FullName}");
		}


		if (method.Invoke(handler, [@event, connection, cancellationToken]) is not Task invokeTask)
		{
			throw new InvalidOperationException("Handler returned null task.");
		}

		await invokeTask.ConfigureAwait(false);
	}
}
