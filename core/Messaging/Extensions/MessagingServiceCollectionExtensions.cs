/*
 * Scans an assembly by reflection and adds handler classes to dependency injection as transient
 * services. Each closed handler interface a class implements gets its own registration, so a class
 * handling two request types is registered twice.
 */
using System.Reflection;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Handling;
using Microsoft.Extensions.DependencyInjection;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Extensions;


public static class MessagingServiceCollectionExtensions
{
	public static IServiceCollection AddRequestHandlers(this IServiceCollection services, Assembly assembly) =>
		services.AddHandlers(assembly, typeof(IRequestHandler<,>));

	public static IServiceCollection AddEventHandlers(this IServiceCollection services, Assembly assembly) =>
		services.AddHandlers(assembly, typeof(IEventHandler<>));


	/// <summary>
	/// Registers each concrete class of the assembly, transient, against every closed form of the
	/// open generic handler interface that it implements.
	/// </summary>
	static IServiceCollection AddHandlers(this IServiceCollection services, Assembly assembly, Type handlerInterface)
	{
		// Open generic class definitions are skipped because they cannot back a closed interface;
		// abstract classes cannot be constructed.
		foreach (var type in assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }))
		{
			// Registrations are added, not replaced: when two classes handle the same type, both
			// are registered and a single-service resolve gives the one added last.
			foreach (var implemented in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface))
			{
				services.AddTransient(implemented, type);
			}
		}

		return services;
	}
}
