/*
 * Thrown when a request or event arrives before the setup exchange.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection.Exceptions;


public class PrintRelayConnectionNotInitializedException(string message) : Exception(message);
