/*
 * Declares the public contract for a print relay client: configure it, connect or disconnect it,
 * follow its state through StateChanged, and push printer additions, removals and status changes.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Client.Events;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Abstractions;


public interface IPrintRelayClient : IDisposable
{
	bool IsConfigured { get; }
	bool IsConnected { get; }
	bool IsReady { get; }
	PrintRelayClientState State { get; }

	event EventHandler<PrintRelayClientStateChangedEventArgs>? StateChanged;


	/// <summary>
	/// When callers omit it, the reconnect flag defaults to true.
	/// </summary>
	Task ConfigureAsync(PrintRelayClientConfiguration configuration, bool reconnect = true, CancellationToken cancellationToken = default);

	Task ConnectAsync(CancellationToken cancellationToken = default);

	Task DisconnectAsync(string reason = "Normal closure", CancellationToken cancellationToken = default);

	void NotifyPrinterStatusChanged(PrinterInfo printerInfo);

	void NotifyPrinterAdded(PrinterInfo printerInfo);

	void NotifyPrinterRemoved(string printerName);
}
