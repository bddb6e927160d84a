/*
 * Console demo of a relay client. It builds a service provider with the client library and the
 * console printer handler, configures and connects from the three arguments, then runs one command
 * per input line until quit or end of input. Printer commands change the local dictionary first
 * and then notify the server, so a later printer request sees the same state.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Client;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Extensions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RelayClient;


if (args.Length != 3)
{
	Console.Error.WriteLine("usage: RelayClient <server-uri> <relayId> <secret>");
	return 1;
}

// The same instance is registered below and kept here, so commands edit the printers the client
// reports.
var printers = new ConsolePrintersHandler();
await using var services = new ServiceCollection()
	.AddLogging(logging => logging.AddSimpleConsole())
	.AddPrintRelaysWebSocketClient()
	.AddSingleton<IPrintRelayPrintersHandler>(printers)
	.BuildServiceProvider();
await using var scope = services.CreateAsyncScope();
var client = scope.ServiceProvider.GetRequiredService<IPrintRelayClient>();
client.StateChanged += (_, change) =>
	Console.WriteLine($"state {change.PreviousState} -> {change.CurrentState}{(change.Error is null ? "" : $": {change.Error.Message}")}");

// Sent through the same switch, so a malformed URI or Guid is printed instead of ending the
// program, and connect is still attempted afterwards.
await Run(["configure", .. args]);
await Run(["connect"]);

// Ends on quit or when ReadLine returns null at end of input; a blank line splits to an empty
// array and prints the help.
while (Console.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { } command and not ["quit"])
{
	await Run(command);
}

client.Dispose();
return 0;


async Task Run(string[] command)
{
	try
	{
		switch (command)
		{
			case ["add", var name, var status]:
				// The indexer assignment adds or replaces the entry and yields the new
				// PrinterInfo, which is then sent as the event.
				client.NotifyPrinterAdded(printers.Printers[name] = new PrinterInfo { Name = name, Status = status });
				break;
			case ["status", var name, var status]:
				// Like add, but sent as a status change; a name not yet known is added as well.
				client.NotifyPrinterStatusChanged(printers.Printers[name] = new PrinterInfo { Name = name, Status = status });
				break;
			case ["remove", var name]:
				printers.Printers.TryRemove(name, out _);
				// The server is told of the removal even when no such printer was held.
				client.NotifyPrinterRemoved(name);
				break;
			case ["configure", var uri, var relayId, var secret]:
				// new Uri and Guid.Parse throw on malformed input, and the catch below prints the
				// error.
				await client.ConfigureAsync(new PrintRelayClientConfiguration
				{
					ServerUri = new Uri(uri),
					Credentials = new PrintRelayClientCredentials(new PrintRelayId(Guid.Parse(relayId)), secret)
				});
				break;
			case ["connect"]:
				await client.ConnectAsync();
				break;
			case ["disconnect"]:
				await client.DisconnectAsync();
				break;
			default:
				Console.WriteLine("commands: add <name> <status> | status <name> <status> | remove <name> | configure <uri> <relayId> <secret> | connect | disconnect | quit");
				break;
		}
	}
	catch (Exception ex)
	{
		// A failed command is printed and the loop continues.
		Console.WriteLine(ex.Message);
	}
}
