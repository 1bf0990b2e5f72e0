/*
 * Three network statuses: not connected, connected, or offline.
 */
namespace Zalritor {
	public enum NetStatus {
		NotConnected,
		Connected,
		Offline
	}
}
