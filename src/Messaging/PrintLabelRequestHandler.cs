/*
 * Handles label print requests by passing the label and the printer name to the printers handler.
 * It then turns the outcome into either a response or an error.
 */
using System.Diagnostics.CodeAnalysis;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests.Labels;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Messaging;


[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
public class PrintLabelRequestHandler : IRequestHandler<PrintInventoryLabelRequest, PrintLabelResponse>
{
	readonly IPrintRelayPrintersHandler _printersHandler;


	public PrintLabelRequestHandler(IPrintRelayPrintersHandler printersHandler)
	{
		_printersHandler = printersHandler;
	}


	public async Task<RequestResult<PrintLabelResponse>> HandleAsync(PrintInventoryLabelRequest request, IPrintRelayConnection connection, CancellationToken cancellationToken = default)
	{
		// The cancellation token is passed straight through to the printer call.
		var result = await _printersHandler.PrintLabelAsync(request.Label, request.PrinterName, cancellationToken);

		// Success gives an empty response, which is implicitly wrapped as the request result. Any
		// failure becomes a RequestError with code PRINT_ERROR that carries the handler's error
		// message.
		if (result.IsSuccess)
		{
			return new PrintLabelResponse();
		}

		return new RequestError { Code = "PRINT_ERROR", Message = result.ErrorMessage };
	}
}
