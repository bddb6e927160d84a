/*
 * Asks the relay to print one inventory label on the named printer; a successful reply carries an
 * empty PrintLabelResponse.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests.Labels;


public class PrintInventoryLabelRequest : IRequest<PrintLabelResponse>
{
	public required InventoryLabel Label { get; init; }
	public required string PrinterName { get; init; }
}
