/*
 * Empty result of a printed label; a failure comes as RequestError.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests.Labels;


public class PrintLabelResponse;
