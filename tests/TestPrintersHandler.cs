/*
 * Acts as the client's printers handler in tests: it reports a list the test fills, logs every
 * label it is asked to print, and fails a print whose printer name is not in that list.
 */
using System.Collections.Concurrent;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Tests;


public class TestPrintersHandler : IPrintRelayPrintersHandler
{
	public List<PrinterInfo> Printers { get; } = [];
	public ConcurrentQueue<(InventoryLabel Label, string PrinterName)> Printed { get; } = new();
	public Func<Task<ICollection<PrinterInfo>>>? GetPrinters { get; set; }


	/// <summary>
	/// With GetPrinters unset, the list itself is returned; tests set GetPrinters to throw or never
	/// finish.
	/// </summary>
	public Task<ICollection<PrinterInfo>> GetPrintersAsync(CancellationToken cancellationToken = default) =>
		GetPrinters?.Invoke() ?? Task.FromResult<ICollection<PrinterInfo>>(Printers);


	public Task<PrintLabelResult> PrintLabelAsync(InventoryLabel label, string printerName, CancellationToken cancellationToken = default)
	{
		// Queued before the lookup, so failed prints are recorded too.
		Printed.Enqueue((label, printerName));

		return Task.FromResult(Printers.Exists(printer => printer.Name == printerName)
			? PrintLabelResult.Success
			: PrintLabelResult.Failure($"Printer '{printerName}' not found"));
	}
}
