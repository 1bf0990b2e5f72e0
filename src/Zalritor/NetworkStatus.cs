/*
 * Holds the global network status; setting curStatus stores it and always calls onStatusChange,
 * even when unchanged.
 */
using System;
using UnityEngine;

namespace Zalritor {
	public class NetworkStatus {
		public static Action<NetStatus> onStatusChange = (NetStatus a) => { };
		public static NetStatus _curStatus = NetStatus.NotConnected;

		public static NetStatus curStatus {
			get { return _curStatus; }
			set {
				_curStatus = value;
				onStatusChange(_curStatus);
			}
		}
	}
}
