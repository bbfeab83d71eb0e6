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
		readonly Dictionary<Type, List<Func<object>>> _registrations = new Dictionary<Type, List<Func<object>>>();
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
					_registrations[service] = list = new List<Func<object>>();
				}
				list.Add(reuse == Reuse.Singleton ? () => Singleton(implementation) : (Func<object>) (() => Construct(implementation)));
			}
		}

		public TService Resolve<TService>() => (TService) Resolve(typeof(TService));

		internal List<Func<object>> Factories(Type service)
		{
			lock (_lock)
			{
				return _registrations.TryGetValue(service, out var list) ? list.ToList() : new List<Func<object>>();
			}
		}

		object Resolve(Type service)
		{
			var factories = Factories(service);
			if (factories.Count > 0)
			{
				// Several registrations for one service are all kept, and this stub resolves the
				// last one; DryIoc itself throws when more than one default registration matches.
				return factories.Last()();
			}
			// This stub builds an unregistered concrete type and passes an unregistered
			// abstraction to ProgramInfo, while DryIoc by default throws for any service that has
			// no registration.
			if (service.IsInterface || service.IsAbstract)
			{
				// Not in the container: the program-wide registry may know it.
				return ((ProgramInfo) ProgramInfo.Current ?? throw new InvalidOperationException($"Nothing registered for {service}")).Resolve(service);
			}
			return Construct(service);
		}

		object Singleton(Type type)
		{
			lock (_lock)
			{
				if (_singletons.TryGetValue(type, out var instance))
				{
					return instance;
				}
			}
			// One object per implementation type; a class with a static Current is that same object.
			var created = Current(type) ?? Construct(type);
			lock (_lock)
			{
				if (!_singletons.TryGetValue(type, out var existing))
				{
					_singletons[type] = existing = created;
				}
				return existing;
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
