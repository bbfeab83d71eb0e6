// Stand-in for the DryIoc container: registrations, singletons and constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuabeNix;

namespace DryIoc
{
	public interface IReuse
	{
	}

	public static class Reuse
	{
		public static readonly IReuse Singleton = new SingletonReuse();

		sealed class SingletonReuse : IReuse
		{
		}
	}

	public class Container
	{
		sealed class Registration
		{
			public Type Implementation;
			public bool Singleton;
			public object Instance;
		}

		readonly Dictionary<Type, List<Registration>> _registrations = new Dictionary<Type, List<Registration>>();
		readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
		readonly object _lock = new object();

		public void Register<TService, TImpl>(IReuse reuse = null) where TImpl : TService => Register(typeof(TService), typeof(TImpl), reuse);
		public void Register<TService>(IReuse reuse = null) => Register(typeof(TService), typeof(TService), reuse);

		void Register(Type service, Type implementation, IReuse reuse)
		{
			lock (_lock)
			{
				if (!_registrations.TryGetValue(service, out var list))
				{
					_registrations[service] = list = new List<Registration>();
				}
				list.Add(new Registration { Implementation = implementation, Singleton = reuse == Reuse.Singleton });
			}
		}

		public bool IsRegistered<TService>()
		{
			lock (_lock)
			{
				return _registrations.ContainsKey(typeof(TService));
			}
		}

		public TService Resolve<TService>() => (TService) Resolve(typeof(TService));
		public IEnumerable<TService> ResolveMany<TService>() => Factories(typeof(TService)).Select(f => (TService) f()).ToList();
		internal IEnumerable<Func<object>> Factories(Type service) => All(service).Select(r => (Func<object>) (() => Create(r))).ToList();

		List<Registration> All(Type service)
		{
			lock (_lock)
			{
				return _registrations.TryGetValue(service, out var list) ? list.ToList() : new List<Registration>();
			}
		}

		public object Resolve(Type service)
		{
			var registration = All(service).LastOrDefault();
			if (registration != null)
			{
				return Create(registration);
			}
			if (service.IsInterface || service.IsAbstract)
			{
				// Not in the container: the program-wide registry may know it.
				var info = ProgramInfo.Current ?? throw new InvalidOperationException($"Nothing registered for {service}");
				try
				{
					return typeof(IProgramInfo).GetMethod(nameof(IProgramInfo.Resolve), Type.EmptyTypes).MakeGenericMethod(service).Invoke(info, null);
				}
				catch (TargetInvocationException e)
				{
					e.InnerException.Rethrow();
					throw;
				}
			}
			return Construct(service);
		}

		object Create(Registration registration)
		{
			if (!registration.Singleton)
			{
				return Construct(registration.Implementation);
			}
			var type = registration.Implementation;
			lock (_lock)
			{
				if (registration.Instance != null || _singletons.TryGetValue(type, out registration.Instance))
				{
					return registration.Instance;
				}
			}
			// One object per implementation type; a class with a static Current is that same object.
			var instance = Current(type) ?? Construct(type);
			lock (_lock)
			{
				if (!_singletons.TryGetValue(type, out var existing))
				{
					_singletons[type] = existing = instance;
				}
				return registration.Instance = existing;
			}
		}

		static object Current(Type type)
		{
			try
			{
				var value = type.GetProperty("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null);
				return type.IsInstanceOfType(value) ? value : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		object Construct(Type type)
		{
			var constructors = type.GetConstructors();
			var constructor = (constructors.Length > 0 ? constructors : type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance))
				.OrderByDescending(c => c.GetParameters().Length).First();
			try
			{
				return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
			}
			catch (TargetInvocationException e)
			{
				e.InnerException.Rethrow();
				throw;
			}
		}
	}
}
