using System.Reflection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Microsoft.Extensions.DependencyInjection;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;


internal class PrintRelayConnectionRequestHandler : IPrintRelayConnectionRequestHandler
{
	readonly IServiceProvider _services;


	public PrintRelayConnectionRequestHandler(IServiceProvider services)
	{
		_services = services;
	}


	/// <summary>
	/// Routes a request to IRequestHandler for its runtime type and IRequest response type,
	/// returning the awaited result.
	/// </summary>
	public async Task<object> HandleAsync(IRequest request, IPrintRelayConnection connection, CancellationToken cancellationToken)
	{
		// Determine the request type (e.g., "MyRequest")
		var requestType = request.GetType();

		// Find the IRequest<TResponse> interface implemented by the request type
		var requestInterface = requestType.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>));

		// Get the TResponse type from the IRequest<TResponse> interface
		var responseType = requestInterface.GetGenericArguments()[0];

		// Construct the generic type for the handler interface dynamically: IRequestHandler<MyRequest, MyResponse>
		var handlerInterface = typeof(IRequestHandler<,>).MakeGenericType(requestType, responseType);

		// Retrieve the handler from the service collection
		var handler = _services.GetRequiredService(handlerInterface);


		// Use reflection to invoke the HandleAsync method on the retrieved handler instance
		MethodInfo? method = handlerInterface.GetMethod(nameof(IRequestHandler<IRequest, object>.HandleAsync));

		if (method is null)
		{
			throw new InvalidOperationException($"Method {nameof(IRequestHandler<IRequest, object>.HandleAsync)}" +
			                                    $" not found on handler type {handlerInterface.FullName}");
		}


		// Invoked through the interface method, so the handler's own signature never needs
		// matching.
		if (method.Invoke(handler, [request, connection, cancellationToken]) is not Task invokeTask)
		{
			throw new InvalidOperationException("Handler returned null task.");
		}


		// Wait for the task to complete
		await invokeTask.ConfigureAwait(false);


		// Retrieve the Result property from the resulting task
		var resultProperty = invokeTask.GetType().GetProperty(nameof(Task<object>.Result));

		// A null result is treated as an error rather than sent back.
		if (resultProperty?.GetValue(invokeTask) is not object response)
		{
			throw new InvalidOperationException("Handler returned null result.");
		}

		return response;
	}
}
