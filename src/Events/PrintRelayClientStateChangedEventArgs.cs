/*
 * Carries one client state transition: the state before it, the state after it, and any exception
 * that came with the change.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Events;


public class PrintRelayClientStateChangedEventArgs(PrintRelayClientState previousState, PrintRelayClientState currentState, Exception? error = null) : EventArgs
{
	public PrintRelayClientState PreviousState { get; } = previousState;
	public PrintRelayClientState CurrentState { get; } = currentState;
	public Exception? Error { get; } = error;
}
