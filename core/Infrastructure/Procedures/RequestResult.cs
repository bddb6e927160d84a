/*
 * Request reply holding a Result or an Error; IsSuccess checks only that Error is null, and the
 * implicit conversions let handlers return a TResult or RequestError directly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;


public class RequestResult<TResult>
{
	public TResult? Result { get; init; }
	public RequestError? Error { get; init; }

	[JsonIgnore]
	[MemberNotNullWhen(false, nameof(Error))]
	public bool IsSuccess => Error is null;


	public static implicit operator RequestResult<TResult>(TResult result) => new() { Result = result };

	public static implicit operator RequestResult<TResult>(RequestError error) => new() { Error = error };
}
