// Stands in for the portal SDK's rewarded ads: there is no ad to show, so every request fails, unless a test's own ProvideRewardedAd call has queued one.
using System;

namespace CrazyGames
{
    public static class PortalAds
    {
        private static int _queuedAds;

        /// <summary>For tests: the next rewarded-ad request plays one ad to its end.</summary>
        public static void ProvideRewardedAd()
        {
            _queuedAds++;
        }

        /// <summary>Plays a queued ad (started, then finished) or fails with "no ad available".</summary>
        public static void RequestRewardedAd(Action started, Action finished, Action<string> failed)
        {
            if (_queuedAds <= 0)
            {
                failed?.Invoke("no ad available");
                return;
            }
            _queuedAds--;
            started?.Invoke();
            finished?.Invoke();
        }
    }
}
