/*
 * Empty result of a successful authentication; success means Error is null.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;


public class AuthenticateResponse;
