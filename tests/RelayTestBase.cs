/*
 * Gives each test a fresh relay server and a client built the way AddPrintRelaysWebSocketClient
 * registers it, with a TestPrintersHandler put in as its printers handler. Server and client share
 * RelayId and Secret, so ConnectAsync with its default authenticates, while any other secret
 * fails. Events and Changes record what the server receives and every client state change for
 * tests to assert on. Dispose ends the scope, then the provider, then the server.
 */
using System.Collections.Concurrent;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Events;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Extensions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Relays;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RelayServer;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Tests;


/// <summary>
/// A client as AddPrintRelaysWebSocketClient joins it, and the stand-in relay server on a free
/// loopback port, whose requests time out after two seconds.
/// </summary>
public abstract class RelayTestBase : IDisposable
{
	protected const string Secret = "s3cret";
	/// <summary>
	/// Static, so every test shares one id, and each new server is built with it.
	/// </summary>
	protected static readonly PrintRelayId RelayId = new(Guid.NewGuid());
	protected static readonly PrinterInfo Zebra = new() { Name = "zebra", Status = "online" };

	readonly ServiceProvider _services;
	readonly IServiceScope _scope;
	protected readonly TestPrintersHandler Printers = new();
	protected readonly StubRelayServer Server = new(RelayId, Secret, new PrintRelayConnectionOptions { RequestTimeout = TimeSpan.FromSeconds(2) }, NullLoggerFactory.Instance);
	protected readonly ConcurrentQueue<IEvent> Events = new();
	protected readonly ConcurrentQueue<PrintRelayClientStateChangedEventArgs> Changes = new();
	protected readonly IPrintRelayClient Client;


	protected RelayTestBase()
	{
		Server.EventReceived += Events.Enqueue;
		Server.Start();
		_services = new ServiceCollection()
			.AddLogging()
			.AddPrintRelaysWebSocketClient()
			.AddSingleton<IPrintRelayPrintersHandler>(Printers)
			.BuildServiceProvider();
		_scope = _services.CreateScope();
		Client = _scope.ServiceProvider.GetRequiredService<IPrintRelayClient>();
		Client.StateChanged += (_, change) => Changes.Enqueue(change);
	}


	/// <summary>
	/// A null serverUri targets the base server; ConnectionRulesTests passes its own listener's
	/// address instead.
	/// </summary>
	protected Task ConfigureAsync(string secret, Uri? serverUri = null) =>
		Client.ConfigureAsync(new PrintRelayClientConfiguration
		{
			ServerUri = serverUri ?? Server.Uri,
			Credentials = new PrintRelayClientCredentials(RelayId, secret)
		});


	protected async Task ConnectAsync(string secret = Secret)
	{
		await ConfigureAsync(secret);
		await Client.ConnectAsync();
	}


	protected static async Task WaitUntilAsync(Func<bool> condition)
	{
		// At most 400 waits of 25 ms, about 10 s, then the final assert fails the test if the
		// condition still isn't true.
		for (var tries = 0; tries < 400 && !condition(); tries++)
		{
			await Task.Delay(25);
		}

		Assert.True(condition());
	}


	public void Dispose()
	{
		_scope.Dispose();
		_services.Dispose();
		Server.Dispose();
		GC.SuppressFinalize(this);
	}
}
