/*
 * Contract for raising an event of any IEventClass type.
 */
namespace Garvotia.SGS.Events
{
	public interface IEventDispatchable
	{
		void Dispatch<T>(T e) where T : IEventClass;
	}
}
