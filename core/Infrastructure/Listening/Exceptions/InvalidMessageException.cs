/*
 * Thrown for received messages that are oversized, unparsable, without payload or of an unexpected
 * type.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Listening.Exceptions;


public class InvalidMessageException(string message, Exception? innerException = null) : Exception(message, innerException);
