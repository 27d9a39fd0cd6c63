/*
 * Base contract for dispatched events, each carrying a string name.
 */
namespace Garvotia.SGS.Events
{
	public interface IEventClass
	{
		string Name
		{
			get;
		}
	}
}
