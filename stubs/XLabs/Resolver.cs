// Stand-in for the XLabs.IoC package (XLabs.Ioc): the service resolver. The platform fills a
// SimpleContainer, hands its resolver to Resolver.SetResolver, and the app calls Resolver.Resolve<T>().
using System;
using System.Collections.Generic;

namespace XLabs.Ioc
{
	public interface IResolver
	{
		T Resolve<T>() where T : class;
	}

	public static class Resolver
	{
		static IResolver current;

		public static bool IsSet
		{
			get { return current != null; }
		}

		public static void SetResolver(IResolver resolver)
		{
			current = resolver;
		}

		public static T Resolve<T>() where T : class
		{
			if (current == null)
				throw new InvalidOperationException("IResolver not set.");
			return current.Resolve<T>();
		}
	}

	public class SimpleContainer : IResolver
	{
		readonly Dictionary<Type, Func<IResolver, object>> registrations = new Dictionary<Type, Func<IResolver, object>>();

		public SimpleContainer Register<T>(T instance) where T : class
		{
			return Register<T>(r => instance);
		}

		public SimpleContainer Register<T>(Func<IResolver, T> func) where T : class
		{
			registrations[typeof(T)] = func;
			return this;
		}

		public IResolver GetResolver()
		{
			return this;
		}

		// An unregistered type resolves to null.
		public T Resolve<T>() where T : class
		{
			Func<IResolver, object> func;
			return registrations.TryGetValue(typeof(T), out func) ? (T)func(this) : null;
		}
	}
}
