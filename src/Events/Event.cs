/*
 * Carries an event's name; CLOSE and CONNECT are static strings holding two such names.
 */
namespace Garvotia.SGS.Events
{
	public class Event : IEventClass
	{
		public string Name { get; set; }

		public Event(string name)
		{
			Name = name;
		}

		public static string CLOSE = "EVENT_CLOSE";
		public static string CONNECT = "EVENT_CONNECT";
	}
}
