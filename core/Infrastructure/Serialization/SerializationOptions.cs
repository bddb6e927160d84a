/*
 * Shared JSON settings for every message: web defaults give camelCase, case-insensitive names, and
 * enums travel as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Serialization;


public static class SerializationOptions
{
	public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter() }
	};
}
