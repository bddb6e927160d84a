/*
 * Exercises the client end to end against the base class's relay server: the state sequence of a
 * connect, three failed authentication tries, printers and label requests reaching the test
 * handler, notifications arriving as server events, disconnecting, reconfiguring while ready, and
 * the server going away. Each test reads the client's state history from Changes, which holds
 * every StateChanged since the client was built.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Events;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Labels;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;


namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Tests;


public class PrintRelayClientTests : RelayTestBase
{
	[Fact]
	public async Task ConnectingWithTheRightCredentialsEndsReady()
	{
		await ConnectAsync();

		Assert.True(Client.IsReady);
		// Configured comes first because ConnectAsync in the base class configures before
		// connecting, and that change is recorded too.
		Assert.Equal(
			[PrintRelayClientState.Configured, PrintRelayClientState.Connecting, PrintRelayClientState.Connected, PrintRelayClientState.Authenticating, PrintRelayClientState.Ready],
			Changes.Select(change => change.CurrentState));
	}


	[Fact]
	public async Task AWrongSecretEndsAuthenticationFailedAfterThreeTries()
	{
		await ConnectAsync("wrong");

		Assert.Equal(PrintRelayClientState.AuthenticationFailed, Client.State);
		Assert.False(Client.IsReady);
		// Each try passes through Authenticating, so three entries mean three tries before the
		// client stops.
		Assert.Equal(3, Changes.Count(change => change.CurrentState == PrintRelayClientState.Authenticating));
	}


	[Fact]
	public async Task ConnectingBeforeConfiguringThrows()
	{
		await Assert.ThrowsAsync<InvalidOperationException>(() => Client.ConnectAsync());
	}


	[Fact]
	public async Task TheServerGetsTheHandlersPrinters()
	{
		Printers.Printers.Add(Zebra);
		await ConnectAsync();

		var result = await Server.RequestAsync(new GetPrintersRequest());

		var printer = Assert.Single(result.Result!.PrinterInfos);
		Assert.Equal((Zebra.Name, Zebra.Status), (printer.Name, printer.Status));
	}


	[Fact]
	public async Task ALabelReachesTheHandlerAndAFailureComesBackAsPrintError()
	{
		Printers.Printers.Add(Zebra);
		await ConnectAsync();

		var printed = await Server.RequestAsync(new PrintInventoryLabelRequest { PrinterName = Zebra.Name, Label = new InventoryLabel { Sku = "SKU-1", Name = "Blue mug" } });
		// "other" is not in the handler's list, so the handler returns a failure whose message the
		// server sees under PRINT_ERROR.
		var failed = await Server.RequestAsync(new PrintInventoryLabelRequest { PrinterName = "other", Label = new InventoryLabel { Sku = "SKU-2", Name = "Cup" } });

		Assert.True(printed.IsSuccess);
		// The first queued print is the SKU-1 label, since the two requests were awaited one after
		// the other.
		var (label, printerName) = Printers.Printed.First();
		Assert.Equal(("SKU-1", "Blue mug", Zebra.Name), (label.Sku, label.Name, printerName));
		Assert.Equal(("PRINT_ERROR", "Printer 'other' not found"), (failed.Error?.Code, failed.Error?.Message));
	}


	[Fact]
	public async Task NotificationsReachTheServerAsEvents()
	{
		await ConnectAsync();

		Client.NotifyPrinterAdded(Zebra);
		Client.NotifyPrinterStatusChanged(new PrinterInfo { Name = Zebra.Name, Status = "paused" });
		Client.NotifyPrinterRemoved(Zebra.Name);
		// The Notify calls are not awaited, so the test polls until all three events have reached
		// the server.
		await WaitUntilAsync(() => Events.Count == 3);

		Assert.Equal(Zebra.Status, Events.OfType<PrinterAddedEvent>().Single().PrinterInfo.Status);
		Assert.Equal("paused", Events.OfType<PrinterStatusChangedEvent>().Single().PrinterInfo.Status);
		Assert.Equal(Zebra.Name, Events.OfType<PrinterRemovedEvent>().Single().PrinterName);
	}


	[Fact]
	public async Task DisconnectingEndsConfigured()
	{
		await ConnectAsync();

		await Client.DisconnectAsync();

		Assert.Equal(PrintRelayClientState.Configured, Client.State);
		Assert.False(Client.IsConnected);
	}


	[Fact]
	public async Task ACallCancelledWhileWaitingForTheLockLeavesTheLockToItsHolder()
	{
		var connectingStarted = new TaskCompletionSource();
		using var proceed = new ManualResetEventSlim();
		// When ConnectAsync reports Connecting, this handler blocks that thread on proceed,
		// parking the connect midway until the test releases it.
		Client.StateChanged += (_, change) =>
		{
			if (change.CurrentState == PrintRelayClientState.Connecting)
			{
				connectingStarted.SetResult();
				proceed.Wait();
			}
		};
		await ConfigureAsync(Secret);
		// Task.Run keeps the blocking handler off the test's own thread, so the test can go on to
		// await connectingStarted.
		var connecting = Task.Run(() => Client.ConnectAsync());
		await connectingStarted.Task;

		// The token is already cancelled, so DisconnectAsync must give up while waiting and leave
		// the parked connect alone; the Ready state at the end confirms the connect was untouched.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client.DisconnectAsync(cancellationToken: new CancellationToken(true)));
		proceed.Set();
		await connecting;

		Assert.True(Client.IsReady);
	}


	[Fact]
	public async Task ConfiguringWhileReadyReconnectsAndStillAnswers()
	{
		Printers.Printers.Add(Zebra);
		await ConnectAsync();

		await ConfigureAsync(Secret);
		var result = await Server.RequestAsync(new GetPrintersRequest());

		Assert.True(result.IsSuccess);
		Assert.Equal(PrintRelayClientState.Ready, Client.State);
		// Two Connected entries show the second ConfigureAsync connected again instead of keeping
		// the first connection.
		Assert.Equal(2, Changes.Count(change => change.CurrentState == PrintRelayClientState.Connected));
	}


	[Fact]
	public async Task TheServerDroppingTheConnectionGivesConnectionFailedThenConfigured()
	{
		await ConnectAsync();

		// Disposing the server closes the connection from the far side; the client must report
		// ConnectionFailed with an error, then pass through Disconnecting back to Configured.
		Server.Dispose();
		await WaitUntilAsync(() => Client.State == PrintRelayClientState.Configured);

		var failed = Assert.Single(Changes, change => change.CurrentState == PrintRelayClientState.ConnectionFailed);
		Assert.NotNull(failed.Error);
		Assert.Equal(
			[PrintRelayClientState.ConnectionFailed, PrintRelayClientState.Disconnecting, PrintRelayClientState.Configured],
			Changes.Select(change => change.CurrentState).TakeLast(3));
	}
}
