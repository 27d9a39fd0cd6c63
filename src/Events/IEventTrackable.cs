/*
 * Listener registration by event type and string name, with removal, clearing and a per-type
 * TypedDispatcher lookup.
 */
using System;

namespace Garvotia.SGS.Events
{
	internal interface IEventTrackable
	{
		TypedDispatcher<T> GetDispatcher<T>() where T : IEventClass;
		void AddListener<T>(string name, Action<T> action) where T : IEventClass;
		void RemoveListener<T>(string name, Action<T> action) where T : IEventClass;
		void RemoveAllListeners();
	}
}
