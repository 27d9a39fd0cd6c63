/*
 * Folds the seven ConnectionStatuses into the five SimpleConnectionStatuses with an extension
 * method. Both connecting variants become CONNECTING, both disconnect variants become
 * DISCONNECTED, and the remaining values map one to one.
 */
using System;

namespace Garvotia.SGS.Applogic
{
	internal static class ConnectionStatusesHelper
	{
		internal static SimpleConnectionStatuses Simplyfy(this ConnectionStatuses connectionStatus)
		{
			switch (connectionStatus)
			{
			case ConnectionStatuses.CONNECTION_STATUS_NONE:
				return SimpleConnectionStatuses.CONNECTION_STATUS_NONE;
			case ConnectionStatuses.CONNECTION_STATUS_CONNECTING:
			case ConnectionStatuses.CONNECTION_STATUS_CONNECTING_TRANSFER:
				return SimpleConnectionStatuses.CONNECTION_STATUS_CONNECTING;
			case ConnectionStatuses.CONNECTION_STATUS_READY:
				return SimpleConnectionStatuses.CONNECTION_STATUS_READY;
			case ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED_BAD_CREDENTIALS:
			case ConnectionStatuses.CONNECTION_STATUS_DISCONNECTED:
				return SimpleConnectionStatuses.CONNECTION_STATUS_DISCONNECTED;
			case ConnectionStatuses.CONNECTION_STATUS_RECONNECTING:
				return SimpleConnectionStatuses.CONNECTION_STATUS_RECONNECTING;
			default:
				// A value outside the seven named members, such as a cast integer, throws
				// ArgumentOutOfRangeException naming the parameter.
				throw new ArgumentOutOfRangeException("connectionStatus");
			}
		}
	}
}
