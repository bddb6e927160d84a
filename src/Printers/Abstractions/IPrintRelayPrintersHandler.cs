/*
 * Abstracts the local printers: it lists the available printers and prints an inventory label on a
 * named printer, reporting the outcome as a result object.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;


public interface IPrintRelayPrintersHandler
{
	Task<ICollection<PrinterInfo>> GetPrintersAsync(CancellationToken cancellationToken = default);

	Task<PrintLabelResult> PrintLabelAsync(InventoryLabel label, string printerName, CancellationToken cancellationToken = default);
}
