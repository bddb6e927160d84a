/*
 * The relay's printers, as a list of name and status pairs.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;


public class GetPrintersResponse
{
	public required List<PrinterInfo> PrinterInfos { get; init; }
}
