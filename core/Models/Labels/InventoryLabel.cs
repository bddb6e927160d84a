/*
 * Label content: a SKU and a display name.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;


public class InventoryLabel
{
	public required string Sku { get; init; }
	public required string Name { get; init; }
}
