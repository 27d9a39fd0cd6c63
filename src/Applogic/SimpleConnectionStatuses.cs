/*
 * Reduced status set that ConnectionStatusesHelper.Simplyfy produces from ConnectionStatuses.
 */
namespace Garvotia.SGS.Applogic
{
	public enum SimpleConnectionStatuses
	{
		CONNECTION_STATUS_NONE,
		CONNECTION_STATUS_CONNECTING,
		CONNECTION_STATUS_READY,
		CONNECTION_STATUS_DISCONNECTED,
		CONNECTION_STATUS_RECONNECTING
	}
}
