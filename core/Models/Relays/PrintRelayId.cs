/*
 * Wraps a relay's Guid; the record struct gives the value equality used when ids are compared.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;


public readonly record struct PrintRelayId(Guid Value);
