// Stands in for the print relay server, which can't be had here: its console, on 127.0.0.1.
using System.Text.Json;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Serialization;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;
using Microsoft.Extensions.Logging;
using RelayServer;


if (args.Length != 3 || !int.TryParse(args[0], out var port) || !Guid.TryParse(args[1], out var relayId))
{
	Console.Error.WriteLine("usage: RelayServer <port> <relayId> <secret>");
	return 1;
}

using var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole());
using var server = new StubRelayServer(new PrintRelayId(relayId), args[2], new PrintRelayConnectionOptions(), loggerFactory);
server.EventReceived += @event => Console.WriteLine($"event {@event.GetType().Name} {JsonSerializer.Serialize(@event, @event.GetType(), SerializationOptions.Json)}");
server.Start(port);
Console.WriteLine($"listening on {server.Uri}");

while (Console.ReadLine() is { } line)
{
	try
	{
		switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			case ["printers"]:
				var printers = await server.RequestAsync(new GetPrintersRequest());
				Console.WriteLine(printers.IsSuccess
					? string.Join(Environment.NewLine, printers.Result!.PrinterInfos.Select(printer => $"printer {printer.Name} {printer.Status}").DefaultIfEmpty("no printers"))
					: Describe(printers.Error));
				break;
			case ["print", var printerName, var sku, .. var name] when name.Length > 0:
				var printed = await server.RequestAsync(new PrintInventoryLabelRequest
				{
					PrinterName = printerName,
					Label = new InventoryLabel { Sku = sku, Name = string.Join(' ', name) }
				});
				Console.WriteLine(printed.IsSuccess ? "printed" : Describe(printed.Error));
				break;
			case ["quit"]:
				return 0;
			default:
				Console.WriteLine("commands: printers | print <printer> <sku> <name> | quit");
				break;
		}
	}
	catch (Exception ex)
	{
		Console.WriteLine(ex.Message);
	}
}

return 0;


static string Describe(RequestError error) => $"error {error.Code}: {error.Message}";
