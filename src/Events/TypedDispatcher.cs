/*
 * Holds one multicast delegate per event name and invokes the one matching an event's Name.
 */
using System;
using System.Collections.Generic;

namespace Garvotia.SGS.Events
{
	internal class TypedDispatcher<T> where T : IEventClass
	{
		Dictionary<string, Action<T>> handlers = new Dictionary<string, Action<T>>(); 

		internal void AddListener(string name, Action<T> action)
		{
			if (!handlers.ContainsKey(name))
				handlers[name] = (_) => {};

			// Adding the same action twice makes it run twice; each removal takes one occurrence
			// away.
			handlers[name] += action;
		}

		internal void RemoveListener(string name, Action<T> action)
		{
			if (handlers.ContainsKey(name))
				handlers[name] -= action;
		}

		internal void Dispatch(T eventObject)
		{
			// Events whose name has no registered listener are ignored.
			if (handlers.ContainsKey(eventObject.Name))
				handlers[eventObject.Name](eventObject);
		}
	}
}
