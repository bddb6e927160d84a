/*
 * Pairs a relay identifier with its secret as an immutable value.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;


public sealed record PrintRelayClientCredentials(PrintRelayId RelayId, string Secret);
