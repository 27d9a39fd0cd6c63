/*
 * Keeps one TypedDispatcher per event class, created lazily, and routes each call to it by the
 * generic type argument.
 */
using System;
using System.Collections.Generic;

namespace Garvotia.SGS.Events
{
	internal class EventDispatcher : IEventDispatcher, IEventDispatchable, IEventTrackable
	{
		Dictionary<Type, object> typedDispatchers = new Dictionary<Type, object>();

		/// <summary>
		/// Keyed by the compile-time T, not the runtime type, so an event reaches only listeners
		/// registered under the same T. Any call, even RemoveListener or Dispatch, creates an empty
		/// dispatcher for a new T.
		/// </summary>
		public TypedDispatcher<T> GetDispatcher<T>() where T : IEventClass
		{
			Type targetType = typeof(T);

			if (!typedDispatchers.ContainsKey(targetType))
				typedDispatchers.Add(targetType, new TypedDispatcher<T>());

			return typedDispatchers[targetType] as TypedDispatcher<T>;
		}

		public void AddListener<T>(string name, Action<T> action) where T : IEventClass
		{
			GetDispatcher<T>().AddListener(name, action);
		}

		public void RemoveListener<T>(string name, Action<T> action) where T : IEventClass
		{
			GetDispatcher<T>().RemoveListener(name, action);
		}

		public void Dispatch<T>(T e) where T : IEventClass
		{
			GetDispatcher<T>().Dispatch(e);
		}

		/// <summary>
		/// Drops every typed dispatcher; the next call recreates an empty one.
		/// </summary>
		public void RemoveAllListeners()
		{
			typedDispatchers.Clear();
		}
	}
}
