/*
 * Answers a GetPrintersRequest by asking the injected printers handler for its printers and
 * returning them in a GetPrintersResponse. The cancellation token is passed through to the
 * printers handler.
 */
using System.Diagnostics.CodeAnalysis;
using Argon.Sdk.Printers.Relays.WebSocket.Client.Printers.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Messages.Printers.Requests;

namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Messaging;

/// <summary>
/// Tells the trimmer to keep all members of this type for reflection-based access.
/// </summary>
[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
public class GetPrintersRequestHandler : IRequestHandler<GetPrintersRequest, GetPrintersResponse>
{
    private readonly IPrintRelayPrintersHandler _printersHandler;

    public GetPrintersRequestHandler(IPrintRelayPrintersHandler printersHandler)
    {
        _printersHandler = printersHandler;
    }

    public async Task<RequestResult<GetPrintersResponse>> HandleAsync(GetPrintersRequest request,
        IPrintRelayConnection connection,
        CancellationToken cancellationToken = default)
    {
        var printers = await _printersHandler.GetPrintersAsync(cancellationToken);
        // ToList materializes the printer sequence once, so the response holds a fixed list
        // instead of a lazy enumeration.
        var response = new GetPrintersResponse
        {
            PrinterInfos = printers.ToList()
        };
        // The response converts implicitly to RequestResult<GetPrintersResponse>.
        return response;
    }
}
