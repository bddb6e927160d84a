/*
 * A printer's name and its status as free text.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


public class PrinterInfo
{
	public required string Name { get; init; }
	public required string Status { get; init; }
}
