using CrazyGames;
using UnityEngine;
using UnityEngine.Events;

namespace Zalritor
{
	/// <summary>
	/// Plays a rewarded ad through the portal's ad service and reports how it ended. The game's
	/// sound is muted while an ad plays.
	/// </summary>
	public class RewardAd : MonoBehaviour
	{
		public static RewardAd s;

		public UnityEvent OnAdCompleted = new UnityEvent ();
		public UnityEvent OnAdFailed = new UnityEvent ();

		// True from the request until the ad ends.
		bool showing;

		void Awake ()
		{
			s = this;
		}

		public void startRewardAd ()
		{
			if (showing)
				return;
			showing = true;
			PortalAds.RequestRewardedAd (
				() => AudioListener.volume = 0f,
				() => End (true, null),
				error => End (false, error));
		}

		void End (bool completed, string error)
		{
			showing = false;
			AudioListener.volume = 1f;
			if (completed)
				OnAdCompleted.Invoke ();
			else {
				Debug.Log ("[RewardAd] no reward: " + error);
				OnAdFailed.Invoke ();
			}
		}
	}
}
