// Stand-in for the host SDK (PriraTor.Connectors.Sdk): a host's registry of the actions a connector registers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Hosting
{
	/// <summary>
	/// One registered action provider, described by its ActionDescriptor attribute.
	/// </summary>
	public class ActionRegistration
	{
		private readonly Func<object> _factory;

		internal ActionRegistration(Type interface_type, Type implementation_type, Func<object> factory)
		{
			InterfaceType = interface_type;
			ImplementationType = implementation_type;
			_factory = factory;

			var client_descriptor = implementation_type.GetCustomAttribute<Client.Actions.ActionDescriptorAttribute>();
			var service_descriptor = implementation_type.GetCustomAttribute<Service.ActionDescriptorAttribute>();

			Id = client_descriptor?.Id ?? service_descriptor?.Id;
			DisplayName = client_descriptor?.DisplayName ?? service_descriptor?.DisplayName;
			Description = service_descriptor?.Description;
		}

		public Type InterfaceType { get; }

		public Type ImplementationType { get; }

		/// <summary>
		/// The ActionDescriptor id; null or empty when the descriptor gives none.
		/// </summary>
		public string Id { get; }

		public string DisplayName { get; }

		public string Description { get; }

		/// <summary>
		/// A new provider from the connector's factory.
		/// </summary>
		public object Create()
		{
			return _factory();
		}

		public override string ToString()
		{
			return InterfaceType.Name + " " + (string.IsNullOrEmpty(Id) ? ImplementationType.Name : Id);
		}
	}

	/// <summary>
	/// The registry a host hands to IConnector.RegisterActions.
	/// </summary>
	public class HostActions : IConnectorActions
	{
		private readonly List<ActionRegistration> _registrations = new List<ActionRegistration>();

		public IReadOnlyList<ActionRegistration> Registrations => _registrations;

		public void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface
		{
			if (factory == null)
			{
				throw new ArgumentNullException(nameof(factory));
			}

			_registrations.Add(new ActionRegistration(typeof(TInterface), typeof(TImplementation), () => factory()));
		}

		/// <summary>
		/// The providers registered under the interface, in registration order.
		/// </summary>
		public IEnumerable<ActionRegistration> Find<TInterface>()
		{
			return _registrations.Where(registration => registration.InterfaceType == typeof(TInterface));
		}

		/// <summary>
		/// A new provider registered under the interface whose descriptor id (or, lacking one, class
		/// name) is the given id, ignoring case; throws a KeyNotFoundException when there is none.
		/// </summary>
		public TInterface Create<TInterface>(string id)
		{
			var registration = Find<TInterface>().FirstOrDefault(candidate =>
				string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase)
				|| (string.IsNullOrEmpty(candidate.Id) && string.Equals(candidate.ImplementationType.Name, id, StringComparison.OrdinalIgnoreCase)));

			if (registration == null)
			{
				throw new KeyNotFoundException($"No {typeof(TInterface).Name} action '{id}'");
			}

			return (TInterface)registration.Create();
		}
	}
}
