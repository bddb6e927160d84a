namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;


/// <summary>
/// TResponse is what a successful answer carries as its RequestResult's Result.
/// </summary>
public interface IRequest<TResponse> : IRequest;
