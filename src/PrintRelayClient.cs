/*
 * Keeps one WebSocket connection to a print relay server: it stores a configuration, opens the
 * socket, waits until the connection can be authenticated, sends the configured credentials, and
 * forwards printer added, removed and status events. ConfigureAsync, ConnectAsync and
 * DisconnectAsync serialize through a single semaphore and do their work in private Internal
 * methods that assume the semaphore is held. A connect creates the connection through the factory,
 * starts a background task that keeps listening until the connection closes, then polls in
 * WaitForReadyAsync and starts AuthenticateAsync once the connection reports Ready. Every
 * transition goes through ChangeState, which raises StateChanged only on a real change.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Events;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Options;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Connection.Exceptions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Listening.Exceptions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Authentication;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Events;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Models.Printers;
using Microsoft.Extensions.Logging;

namespace Argon.Sdk.Printers.Relays.WebSocket.Client;

public class PrintRelayClient : IPrintRelayClient, IDisposable
{
    private readonly ILogger<PrintRelayClient> _logger;
    private readonly PrintRelayClientOptions _options;
    private readonly IPrintRelayClientConnectionFactory _connectionFactory;

    /// <summary>
    /// Set at the start of Dispose and checked by ThrowIfDisposed at the start of the public
    /// methods.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Binary semaphore around connection and configuration changes; it is not reentrant, so code
    /// already holding it calls the Internal methods rather than the public ones.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private PrintRelayClientConnection? _connection;
    private PrintRelayClientConfiguration? _configuration;
    /// <summary>
    /// Incremented before each authentication request and compared with MaxAuthenticationAttempts
    /// in WaitForReadyAsync.
    /// </summary>
    private int _authenticationAttempts;
    private CancellationTokenSource? _connectionCancellationTokenSource;

    public PrintRelayClientState State { get; private set; } = PrintRelayClientState.NotConfigured;

    /// <summary>
    /// MemberNotNullWhen lets callers use the token source without a null check once this returns
    /// true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_connectionCancellationTokenSource))]
    private bool HasPendingConnectionTask => _connectionCancellationTokenSource is not null;

    public bool IsConfigured => _configuration is not null;

    /// <summary>
    /// Counts any state whose enum value is at or above Connected, so it depends on the declaration
    /// order of PrintRelayClientState; a connection object must also exist.
    /// </summary>
    public bool IsConnected => State >= PrintRelayClientState.Connected && _connection is not null;

    /// <summary>
    /// Needs both the client-level Ready state set by AuthenticateAsync and the connection
    /// reporting Authenticated.
    /// </summary>
    public bool IsReady => State is PrintRelayClientState.Ready
                           && _connection?.State == PrintRelayConnectionState.Authenticated;

    public event EventHandler<PrintRelayClientStateChangedEventArgs>? StateChanged;

    public PrintRelayClient(ILogger<PrintRelayClient> logger, PrintRelayClientOptions options,
        IPrintRelayClientConnectionFactory connectionFactory)
    {
        _logger = logger;
        _options = options;
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Stores the configuration and, when a connection existed, closes it without state events; it
    /// reconnects only if a connection existed and reconnect is true, so configuring an idle client
    /// never opens a socket.
    /// </summary>
    public async Task ConfigureAsync(PrintRelayClientConfiguration configuration, bool reconnect = true,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var uuid = Guid.NewGuid().ToString();

        await AcquireLockAsync(uuid, cancellationToken);

        try
        {
            // Captured before any change, because the disconnect below clears _connection and the
            // reconnect decision needs the earlier value.
            var hadActiveConnection = _connection is not null;

            // Record value equality compares ServerUri and Credentials, so passing an equal but
            // separate instance keeps the attempt count.
            if (_configuration != configuration)
            {
                // Reset authentication attempts if config changes
                _authenticationAttempts = 0;
            }

            _configuration = configuration;

            if (hadActiveConnection)
            {
                _logger.LogDebug("PrintRelayClient connection exists. Disconnecting before reconfiguration...");
                // notifyStateChange is false, so no Disconnecting event is raised; the Configured
                // or NotConfigured state set below reports the outcome instead.
                await DisconnectInternalAsync(_configuration is null ? "Client unconfigured." : "Configuration changed. See you soon.", false);
                _logger.LogDebug("PrintRelayClient connection disconnected.");
            }

            // A null argument clears the configuration, making IsConfigured false so later
            // ConnectAsync calls throw until a new one is set.
            if (_configuration is null)
            {
                _logger.LogDebug("PrintRelayClient configuration cleared. Staying offline.");
                ChangeState(PrintRelayClientState.NotConfigured);
                return; // Nothing to connect to if configuration is cleared
            }

            _logger.LogDebug("PrintRelayClient configured for {Uri}", _configuration.ServerUri);
            ChangeState(PrintRelayClientState.Configured);

            // If we reconfigured and want to reconnect immediately:
            if (hadActiveConnection && reconnect)
            {
                _logger.LogDebug("Reconnecting PrintRelayClient after configuration change...");
                // The lock is already held here, which is why the Internal variant is used instead
                // of ConnectAsync.
                await ConnectInternalAsync(cancellationToken);
                _logger.LogDebug("PrintRelayClient connection restarted successfully. The client can still be unauthenticated or offline.");
            }
        }
        finally
        {
            ReleaseLock(uuid);
        }
    }

    /// <summary>
    /// Checks configuration before waiting for the lock, then replaces any existing connection;
    /// exceptions from the connect reach the caller after the state has been set to
    /// ConnectionFailed.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotConfigured();

        var uuid = Guid.NewGuid().ToString();

        await AcquireLockAsync(uuid, cancellationToken);

        try
        {
            await ConnectInternalAsync(cancellationToken);
        }
        finally
        {
            ReleaseLock(uuid);
        }
    }

    private async Task ConnectInternalAsync(CancellationToken cancellationToken = default)
    {
        // Closing the previous connection first leaves _connection null so HandleConnectAsync
        // builds a new one; notifyStateChange false keeps the old connection's teardown from
        // raising state events.
        await DisconnectInternalAsync("Renewing connection.", false);
        // The linked source lets DisconnectInternalAsync or Dispose cancel an in-flight connect in
        // addition to the caller's token. It is disposed when the connect ends, which removes its
        // registration on the caller's token.
        using var connectionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _connectionCancellationTokenSource = connectionCancellationTokenSource;

        try
        {
            await HandleConnectAsync(_connectionCancellationTokenSource.Token);
        }
        finally
        {
            // Cleared in finally so HasPendingConnectionTask turns false even when the connect
            // throws; the using declaration disposes the source after this block.
            _connectionCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Opens the socket, wraps it in a connection, starts the listening task and waits for
    /// authentication; the state moves through Connecting and Connected, then to whatever
    /// WaitForReadyAsync and AuthenticateAsync set. Any exception inside the try, cancellation
    /// included, sets ConnectionFailed and is rethrown.
    /// </summary>
    private async Task HandleConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotConfigured();

        try
        {
            if (_connection is not null)
            {
                _logger.LogDebug("Connection already exists. No need to connect again.");
                return;
            }

            ChangeState(PrintRelayClientState.Connecting);

            var webSocket = new ClientWebSocket();
            await webSocket.ConnectAsync(_configuration.ServerUri, cancellationToken);

            // ConnectAsync may finish just as cancellation is requested; the client then closes the
            // socket, reports Disconnected and creates no connection.
            if (cancellationToken.IsCancellationRequested)
            {
                webSocket.Dispose();
                ChangeState(PrintRelayClientState.Disconnected);
                return;
            }

            // Heartbeat threshold, buffer size and request timeout are copied from the client
            // options into each new connection.
            _connection = _connectionFactory.Create(webSocket, new PrintRelayConnectionOptions
            {
                HeartbeatThreshold = _options.HeartbeatThreshold,
                MessageBufferSize = _options.MessageBufferSize,
                RequestTimeout = _options.RequestTimeout
            });

            ChangeState(PrintRelayClientState.Connected);

            // Fire and forget the heartbeat and message handling loops
            var connection = _connection;
            // The connection captured in a local lets the finally compare against the connection
            // this task served, not whatever _connection holds later. CancellationToken.None keeps
            // the listener independent of the connect token, so it stops only when its loop ends.
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger.LogDebug("Connection handling task started.");
                    await HandleConnectionAsync(connection);
                }
                finally
                {
                    _logger.LogDebug("Connection handling task completed.");
                    // A connection that was already replaced or closed by the client is left
                    // alone, so the listener never disconnects a newer connection.
                    if (_connection == connection)
                        await DisconnectAsync("Normal closure.");
                }
            }, CancellationToken.None);

            _logger.LogInformation("Connected to {Uri}. Waiting for connection ready...", _configuration.ServerUri);

            // A failed authentication returns normally rather than throwing, so the IsReady check
            // below is what tells success from failure.
            await WaitForReadyAsync(cancellationToken);

            if (IsReady)
            {
                _logger.LogInformation("Connection to {Uri} is ready.", _configuration.ServerUri);
            }
            else
            {
                _logger.LogDebug("Connection to {Uri} is not ready after waiting.", _configuration.ServerUri);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Failed to connect to {Uri}", _configuration?.ServerUri);
            _logger.LogDebug(ex, "Exception during connection: {Message}", ex.Message);

            // ConnectionFailed replaces whatever state was reached, then the exception goes on to
            // the caller of ConnectAsync or ConfigureAsync.
            ChangeState(PrintRelayClientState.ConnectionFailed, ex);
            throw;
        }
    }

    /// <summary>
    /// Polls every 100 ms until the client is ready, the connection closes, the token is cancelled
    /// or the attempts are used up, running at most one authentication at a time and only while the
    /// connection itself reports Ready. Example with the default limit of 3: attempts 1 and 2 fail
    /// and clear authTask, attempt 3 fails, the counter reads 3 with authTask null, and the loop
    /// breaks into the not-ready branch.
    /// </summary>
    private async Task WaitForReadyAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotConnected();

        // Non-null while an authentication is in flight; the continuation clears it only after a
        // failure, which lets the next pass retry.
        Task? authTask = null;

        var timer = new Stopwatch();
        timer.Start();
        
        LogThreadInfo();

        while (!cancellationToken.IsCancellationRequested
               && !IsReady
               && _connection.IsOpen)
        {
            // The count carries over between connects and resets only after success or a
            // configuration change. With the default of 3, three failed requests stop further
            // tries once the last one has been answered.
            if (_authenticationAttempts >= _options.MaxAuthenticationAttempts && authTask is null)
            {
                break;
            }

            if (_connection.State == PrintRelayConnectionState.Ready && authTask is null)
            {
                // Task.Run unwraps the Task returned by AuthenticateAsync, so this continuation
                // runs only after AuthenticateAsync's own continuation has set Ready or
                // AuthenticationFailed.
                authTask = Task.Run(() => AuthenticateAsync(cancellationToken), cancellationToken)
                    .ContinueWith(_ =>
                    {
                        // If authentication fails, we need to start again
                        if (State != PrintRelayClientState.Ready)
                        {
                            authTask = null;
                        }
                    }, cancellationToken);
            }

            // If the token is cancelled during this delay, Task.Delay throws and the exception
            // leaves through HandleConnectAsync's catch, so the cancellation branch below runs
            // only when the loop condition sees the cancellation.
            await Task.Delay(100, cancellationToken);
        }

        timer.Stop();

        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("WaitForReadyAsync was cancelled after {ElapsedMilliseconds} ms",
                timer.ElapsedMilliseconds);
            return;
        }

        // Reached when the attempts ran out or the connection closed; either way the connection is
        // dropped without state events and AuthenticationFailed is reported.
        if (!IsReady)
        {
            _logger.LogWarning("Service is not ready after {ElapsedMilliseconds} ms. State: {State}, Authentication Attempts: {Attempts}",
                timer.ElapsedMilliseconds, State, _authenticationAttempts);
            await DisconnectInternalAsync("Not ready after connection.", false);
            ChangeState(PrintRelayClientState.AuthenticationFailed);
            return;
        }

        _logger.LogInformation("Service is ready after {ElapsedMilliseconds} ms. State: {State}, Authentication Attempts: {Attempts}",
            timer.ElapsedMilliseconds, State, _authenticationAttempts);

        _authenticationAttempts = 0;
    }

    /// <summary>
    /// Unlike the internal calls this one notifies, so listeners see Disconnecting followed by
    /// Configured or NotConfigured; with no connection nothing happens. The token only limits the
    /// wait for the lock.
    /// </summary>
    public async Task DisconnectAsync(
        string reason = "Normal closure",
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var uuid = Guid.NewGuid().ToString();

        await AcquireLockAsync(uuid, cancellationToken);

        try
        {
            await DisconnectInternalAsync(reason);
        }
        finally
        {
            ReleaseLock(uuid);
        }
    }

    /// <summary>
    /// Sends a request over the current connection and returns its result; in this class only
    /// AuthenticateAsync calls it.
    /// </summary>
    private async Task<RequestResult<TResult>> RequestAsync<TResult>(IRequest<TResult> request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotConnected();

        return await _connection.RequestAsync(request, cancellationToken);
    }

    private async Task DisconnectInternalAsync(string reason, bool notifyStateChange = true)
    {
        // Returning early means no state change is raised when there is nothing to close.
        if (_connection is null)
        {
            return;
        }

        var connection = _connection;
        // Cleared before closing so the listener task's finally sees a different connection and
        // does not disconnect again, and IsConnected turns false at once.
        _connection = null;

        try
        {
            if (notifyStateChange)
            {
                ChangeState(PrintRelayClientState.Disconnecting);
            }

            // Aborts a connect still in progress, stopping its WebSocket connect or its ready
            // wait.
            if (HasPendingConnectionTask)
            {
                await _connectionCancellationTokenSource.CancelAsync();
                _connectionCancellationTokenSource = null;
            }

            // Close errors are logged, not thrown, so the state update in finally always runs.
            await connection.CloseAsync(reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during disconnection: {Message}", ex.Message);
        }
        finally
        {
            if (notifyStateChange)
                ChangeState(_configuration is not null
                    ? PrintRelayClientState.Configured
                    : PrintRelayClientState.NotConfigured);
        }
    }

    /// <summary>
    /// Calls ListenAsync repeatedly while the connection is open; invalid messages and
    /// uninitialized-connection errors are logged and listening resumes, while any other exception
    /// ends the loop and sets ConnectionFailed. Returning lets the caller's finally disconnect the
    /// client if this is still the current connection.
    /// </summary>
    private async Task HandleConnectionAsync(PrintRelayClientConnection connection)
    {
        try
        {
            while (connection.IsOpen)
            {
                try
                {
                    await connection.ListenAsync();
                }
                catch (InvalidMessageException ex)
                {
                    // Handle invalid message
                    _logger.LogWarning(ex, "Invalid message received: {Message}", ex.Message);
                }
                catch (PrintRelayConnectionNotInitializedException ex)
                {
                    // Handle connection not initialized
                    _logger.LogError(ex, "Connection not initialized: {Message}", ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Handle any exceptions that occur during the connection handling
            _logger.LogError(ex, "Error in connection handling: {Message}", ex.Message);

            ChangeState(PrintRelayClientState.ConnectionFailed, ex);
        }
    }

    /// <summary>
    /// Counts the attempt, sends the relay id and secret as an AuthenticateRequest and maps the
    /// outcome to Ready or AuthenticationFailed. It returns the continuation, so awaiting it waits
    /// until the state is set; CancellationToken.None ensures the failure state is still recorded
    /// when the request is cancelled.
    /// </summary>
    private Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ThrowIfNotConnected();
        ThrowIfNotConfigured();

        ChangeState(PrintRelayClientState.Authenticating);
        
        LogThreadInfo();

        _authenticationAttempts++;

        var request = new AuthenticateRequest
        {
            RelayId = _configuration.Credentials.RelayId,
            Secret = _configuration.Credentials.Secret
        };

        return RequestAsync(request, cancellationToken)
            .ContinueWith(task =>
            {
                // The || chain reads task.Result only when the task completed normally, so a
                // faulted or cancelled request does not throw here.
                if (task.IsFaulted || task.IsCanceled || !task.Result.IsSuccess)
                {
                    ChangeState(PrintRelayClientState.AuthenticationFailed);
                }
                else
                {
                    ChangeState(PrintRelayClientState.Ready);
                    _logger.LogInformation("Authenticated successfully.");
                }
            }, CancellationToken.None);
    }

    /// <summary>
    /// A transition to the current state is ignored, so StateChanged fires once per real change;
    /// handlers run synchronously on the calling thread, which may be the authentication
    /// continuation or the listener task.
    /// </summary>
    private void ChangeState(PrintRelayClientState newState, Exception? error = null)
    {
        _logger.LogTrace("Changing state from {PreviousState} to {NewState}. Error: {Error}", State, newState,
            error?.Message ?? "None");

        if (State == newState)
        {
            _logger.LogTrace("State change ignored, already in state {State}", newState);
            return;
        }

        var previousState = State;
        State = newState;
        StateChanged?.Invoke(this, new PrintRelayClientStateChangedEventArgs(previousState, newState, error));

        _logger.LogTrace("Event called for state change from {PreviousState} to {NewState}", previousState, newState);
    }

    /// <summary>
    /// The refer id only pairs acquire and release entries in trace logs; the token cancels only
    /// the wait for the lock.
    /// </summary>
    private Task AcquireLockAsync(string refer, CancellationToken cancellationToken = default)
    {
        _logger.LogTrace("Attempting to acquire lock ({refer}) for PrintRelayClient..., Thread ID: {ThreadId}", refer,
            Environment.CurrentManagedThreadId);

        return _lock.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Blocking variant for the synchronous Dispose.
    /// </summary>
    private void AcquireLock(string refer)
    {
        _logger.LogTrace("Attempting to acquire lock ({refer}) for PrintRelayClient...", refer);
        _lock.Wait();
    }

    private void ReleaseLock(string refer)
    {
        _logger.LogTrace("Releasing lock ({refer}) for PrintRelayClient...", refer);
        _lock.Release();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// MemberNotNull lets the compiler treat _configuration as non-null in the caller after this
    /// returns.
    /// </summary>
    [MemberNotNull(nameof(_configuration))]
    private void ThrowIfNotConfigured()
    {
        if (!IsConfigured || _configuration is null)
        {
            throw new InvalidOperationException("Service is not configured. Call ConfigureAsync first.");
        }
    }
    
    /// <summary>
    /// MemberNotNull lets the compiler treat _connection as non-null in the caller after this
    /// returns.
    /// </summary>
    [MemberNotNull(nameof(_connection))]
    private void ThrowIfNotConnected()
    {
        if (!IsConnected || _connection is null)
        {
            throw new InvalidOperationException("Service is not connected. Call ConnectAsync first.");
        }
    }

    /// <summary>
    /// Marks the client disposed before taking the lock, so new calls throw ObjectDisposedException
    /// while it waits. It detaches the connection, cancels any pending connect and disposes the
    /// connection without calling CloseAsync or changing State.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        var uuid = Guid.NewGuid().ToString();
        AcquireLock(uuid);

        try
        {
            var connection = _connection;
            _connection = null;

            if (HasPendingConnectionTask)
            {
                _connectionCancellationTokenSource.Cancel();
                _connectionCancellationTokenSource = null;
            }

            connection?.Dispose();
        }
        finally
        {
            ReleaseLock(uuid);
        }

        // Disposed only after the release, since releasing a disposed SemaphoreSlim throws
        // ObjectDisposedException.
        _lock.Dispose();

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Needs only a current connection, not the Ready state; the event goes out through Notify.
    /// </summary>
    public void NotifyPrinterStatusChanged(PrinterInfo printerInfo)
    {
        ThrowIfDisposed();
        ThrowIfNotConnected();

        _connection.Notify(new PrinterStatusChangedEvent
        {
            PrinterInfo = printerInfo
        });
    }

    /// <summary>
    /// Same requirements as the status notification, sending a PrinterAddedEvent.
    /// </summary>
    public void NotifyPrinterAdded(PrinterInfo printerInfo)
    {
        ThrowIfDisposed();
        ThrowIfNotConnected();

        _connection.Notify(new PrinterAddedEvent
        {
            PrinterInfo = printerInfo
        });
    }

    /// <summary>
    /// Identifies the removed printer by name only.
    /// </summary>
    public void NotifyPrinterRemoved(string printerName)
    {
        ThrowIfDisposed();
        ThrowIfNotConnected();

        _connection.Notify(new PrinterRemovedEvent
        {
            PrinterName = printerName
        });
    }
    
    /// <summary>
    /// CallerMemberName fills caller with the invoking method's name, so trace lines show which
    /// step logged them.
    /// </summary>
    private void LogThreadInfo([CallerMemberName] string caller = "")
    {
        _logger.LogTrace("[Thread Info ({caller})] Thread ID: {ThreadId}, Authentication Attempts: {AuthAttempts}, State: {State}",
            caller, Environment.CurrentManagedThreadId, _authenticationAttempts, State);
    }
}
