/*
 * Offers a rewarded-ad XP bonus to a player who logs in after more than rewardIntervalHrs hours
 * away. The login event runs checkOffer, which calls qualifyLogin to work out the reward, fill in
 * the button and offer texts, show the button and hook the shared ad result events. handleReward
 * then saves the XP on success and closes the offer panel either way. The two static fields expose
 * the offer state and label to other code.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
public class DailyEarnXP : MonoBehaviour {
	public static bool loginIsQualified = false;
    public static string OfferRewardLabel = "";
	
	public float rewardIntervalHrs = 4;
	public bool editorOverride = true;
	
    public Text offerDescriptionText; // 'Watch an Ad for ... XP?'
	public Button openBtn; // 'EARN ... XP'
    public Button confirmBtn; // 'WATCH' in offer panel

    public GameObject offerRewardPanel; // the panel that shows when clicking the above openBtn


    Text earnTxt;
    private int earnXP;

    void Start() {
        openBtn.gameObject.SetActive(false);
        if (phpLogin.s) phpLogin.s.OnBecameLogged.AddListener(checkOffer);
    }

    private void checkOffer() {
        if (openBtn == null) return;

	    float hoursSinceLastLogin;
        // The elapsed login time is treated as seconds, so 18000 gives 5 hours, which beats the
        // default 4 and qualifies; exactly 4 hours does not.
        hoursSinceLastLogin = phpLogin.s.playerLoginData.timeSinceLastLogin / 60f / 60f;
	    if (hoursSinceLastLogin > rewardIntervalHrs) {
            qualifyLogin();
        }
	}

	void qualifyLogin() {
		
		if (openBtn == null) return;

		loginIsQualified = true;

        earnTxt = openBtn.GetComponentInChildren<Text>(true);
        // The reward grows with level: level 10 gives 5000 + 750 = 5750 XP.
        earnXP = 5000 + phpLogin.curLevel * 75;
        earnTxt.text = "EARN " + earnXP.Commas() + " XP";
        OfferRewardLabel = earnTxt.text;
        offerDescriptionText.text = "Watch an Ad for " + earnXP.Commas() + " XP?";
        openBtn.gameObject.SetActive(true);

        // Clearing the ad events first, including any other listeners on them, means a repeated
        // qualification does not stack handlers and grant the reward twice.
        RewardAd.s.OnAdCompleted.RemoveAllListeners();
        RewardAd.s.OnAdCompleted.AddListener(() => {
            handleReward(true);
        });
        RewardAd.s.OnAdFailed.RemoveAllListeners();
        RewardAd.s.OnAdFailed.AddListener(() => {
            handleReward(false);
        });
    }

    void handleReward(bool succeeded) {
        if (succeeded) {
            loginIsQualified = false;
            print("handleReward : Give player XP: " + earnXP);
            // The new total is the current XP plus the reward, sent to be saved; handleXpSaved
            // runs once that finishes.
            Game.s.updateAndSaveClientXP(phpLogin.curXP + earnXP, handleXpSaved);
            openBtn.gameObject.SetActive(false);
        }
        else {
            print("RewardAd Failed!");
        }

        // The panel closes whether the ad finished or failed, but after a failure the button stays
        // visible.
        offerRewardPanel.SetActive(false);
    }

    private void handleXpSaved() {
        if (LegacyLobbyView.Current != null) {
            LegacyLobbyView.Current.updateUI();
        }
    }

    public void test() {
		
	}
}
}
