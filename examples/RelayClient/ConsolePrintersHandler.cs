/*
 * Program edits Printers from console commands, so what the relay reports and accepts follows what
 * was typed. Names are matched exactly and with case, by the dictionary's default string comparer.
 */
using System.Collections.Concurrent;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace RelayClient;


/// <summary>
/// Holds the printers in memory and writes each label to the console in place of a printer.
/// </summary>
public class ConsolePrintersHandler : IPrintRelayPrintersHandler
{
	public ConcurrentDictionary<string, PrinterInfo> Printers { get; } = new();


	/// <summary>
	/// Returns a copied list, so later edits do not change a list already handed out.
	/// </summary>
	public Task<ICollection<PrinterInfo>> GetPrintersAsync(CancellationToken cancellationToken = default) =>
		Task.FromResult<ICollection<PrinterInfo>>(Printers.Values.ToList());


	public Task<PrintLabelResult> PrintLabelAsync(InventoryLabel label, string printerName, CancellationToken cancellationToken = default)
	{
		// An unknown name gives a failed result rather than an exception.
		if (!Printers.ContainsKey(printerName))
		{
			return Task.FromResult(PrintLabelResult.Failure($"Printer '{printerName}' not found"));
		}

		Console.WriteLine($"label {label.Sku} {label.Name} on {printerName}");

		return Task.FromResult(PrintLabelResult.Success);
	}
}
