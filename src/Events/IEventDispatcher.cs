namespace Garvotia.SGS.Events
{
	/// <summary>
	/// The whole surface of a dispatcher: dispatching, and tracking listeners.
	/// </summary>
	internal interface IEventDispatcher : IEventDispatchable, IEventTrackable
	{
	}
}
