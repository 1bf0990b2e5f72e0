/*
 * Sends a one-time speed-hack report to the server and then routes to the banned scene.
 * OnSpeedHackDetected calls sendReport, which starts a coroutine that gathers the local player's
 * details, recent chat and the login stored before. Because reported is set as soon as sending
 * starts, later detections are ignored.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor.Net;

namespace Zalritor {
	public class HackOffSpeed : NetworkBehaviour {
		
		
		Game g;
		public bool reported;

		bool isSendingReport = false;
		
		void Start() {
			g = Game.s;
	    }
	    
	    // Called when a speed hack has been detected
		
		public void OnSpeedHackDetected () {
			
			if(!reported) sendReport("SpeedHack");
		}
	    
		public void sendReport(string type) {
			// isSendingReport stops overlapping sends; reported stops any later ones.
			if(isSendingReport) return;
			
			if(!gameObject) {
				print("Speed report ignored because the gameObject HackOffSPeed is attached to does not exist!");
				return;
			}
			
			isSendingReport = true;
			
			StartCoroutine(sendingReport(type));
			reported = true;
		}

		IEnumerator sendingReport(string type) {
			// Each wait happens at most once, with no loop, so a game or client still missing
			// afterwards is not waited for again.
			if(g == null) {
				yield return new WaitForSeconds(0.5f);
				g = Game.s;
			}
			if(!g.hasClient) {
				yield return new WaitForSeconds(0.5f);
			}
			WWWForm form = new WWWForm();
			form.AddField("login", phpLogin.formLogin);
			form.AddField("reportLogin", phpLogin.formLogin);
			form.AddField("type", type);

			form.AddField("nickname", g.client.nickname);
			form.AddField("level", g.client.curLevel);
			// HackOff's peak speed is used only in multiplayer; otherwise "N/A" is sent.
			var reportSpeed = Game.isMultiplayer ? g.client.GetComponent<HackOff>().topAvgSpeed.ToString() : "N/A";
			form.AddField("reportSpeed", reportSpeed);  // might NOT be a network game
			form.AddField("reportLevel", g.client.curLevel);
			form.AddField("reportXP", g.client.curXP);
			form.AddField("game", GameData.s.settings.title);

			if(NetworkSession.Room != null) {
				form.AddField("room", NetworkSession.Room.Name);
			}

			var reportUpgrades = "N/A";
			if(Game.isMultiplayer) {
				reportUpgrades = (string)g.client.netPlayer.NetworkView.Owner.CustomProperties["upgrades"];
			}
			form.AddField("reportUpgrades", reportUpgrades);
			form.AddField("reportNickname", g.client.nickname);
			// The login saved under this key before is sent, then replaced with the current form
			// login for the next report.
			form.AddField("previousLogin", PlayerPrefs.GetString("PL"));
			PlayerPrefs.SetString("PL", phpLogin.formLogin);


			string chatText = "";
			for (int i = mgChat.s.messages.Count - 1; i >= 0; i--)  {
				chatText += mgChat.s.messages[i];
			}
			form.AddField("chat", chatText);

			string website = phpLogin.BuildPhpPath(GameData.s.settings.host, GameData.s.settings.phpRoot, GameData.s.settings.title, GameData.s.settings.phpFolder) + "reportPlayer.php";


			using UnityWebRequest www = UnityWebRequest.Post(website, form);
			yield return www.SendWebRequest();
			isSendingReport = false;
			// The banned scene loads after the request completes, whatever the server answered.
			SceneRouter.Banned();
		}
	}

}
