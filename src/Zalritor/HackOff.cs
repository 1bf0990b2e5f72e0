/*
 * Watches a human player's car speed and reports it, and lets one player request a stats dump from
 * another. A coroutine samples the car's horizontal position every half second, keeps the last ten
 * per-sample speeds in a ring and tracks the highest ten-sample average. Now and then it reports
 * that peak to the server once it passes maxSpeed. analyze sends an RPC to the owner of this
 * object, whose RPCanalyzePlayer builds a text dump of its local car and gun values and sends it
 * back through RPCreceiveAnalysis, which logs and uploads it. isSendingReport is shared by both
 * paths, so a report and an analysis cannot be in flight at once on one component.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor.Net;

namespace Zalritor {
	public class HackOff : NetworkBehaviour {
		
		public float maxSpeed = 260;
		Game g;
		public bool reported;


		int avgSpeed;
		public int topAvgSpeed;
		float cAvgSpeedTime;
		Vector3 prevAvgSpeedPos = Vector3.zero;
		/// <summary>
		/// Ring of the last ten per-sample speeds, filled through the 1-based index
		/// cPrevAvgSpeedSamples.
		/// </summary>
		int[] prevAvgSpeedSamples = new int[10];
		int cPrevAvgSpeedSamples;
		int prevDistTraveled;
		int cAvgSpeedTimeSample;
		float reportedTopAvgSpeed;
		Player player;
		

		bool isSendingReport = false;
		
		/// <summary>
		/// Bots drop the component entirely, so they are never measured or reported.
		/// </summary>
		void Start() {
			g = Game.s;
			player = GetComponent<Player>();
			if(player.isBot) {
				Destroy(this);
				return;
			}
			// Seeding the timestamp here makes the first delta cover the time since Start.
			timeOfLastSample = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		    StartCoroutine(step());
	    }
	    
		private long timeOfLastSample;

		IEnumerator step() {
			yield return new WaitForSeconds(0.5f);
			while(true) {
				// With no car, neither the timestamp nor the last position moves, so the next real
				// sample's delta and distance span the whole gap.
				if(player == null || player.drivingCar == null || player.drivingCar.tf == null) {
					yield return new WaitForSeconds(.5f);
				}
				else {
				long nowMs = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
				// Milliseconds are rounded and scaled to seconds, so 500 ms gives 0.5.
				float deltaTime = Mathf.RoundToInt((nowMs - 
					 timeOfLastSample)) * 0.001f;
				Vector3 newAvgSpeedPos = player.drivingCar.tf.position;
				// Height is dropped, so only horizontal travel counts.
				newAvgSpeedPos.y = 0;
				int newDistTraveled = Mathf.FloorToInt(Vector3.Distance(newAvgSpeedPos, prevAvgSpeedPos));
				// A distance that jumps more than 400 above the previous sample is replaced by
				// that previous value: 30 then 500 keeps 30.
				if(newDistTraveled - prevDistTraveled > 400) newDistTraveled = prevDistTraveled;
				
				// The index runs 1 to 10 and wraps, so each new sample overwrites the oldest slot.
				if(++cPrevAvgSpeedSamples > 10) {
					cPrevAvgSpeedSamples = 1;
				}
				
				// Distance over time gives units per second: 50 units in 0.5 s is 100.
				prevAvgSpeedSamples[cPrevAvgSpeedSamples - 1] = Mathf.FloorToInt(newDistTraveled / deltaTime);
				timeOfLastSample = nowMs;

				avgSpeed = 0;
				for (int i = 0; i < 10; i++)  {
					avgSpeed += prevAvgSpeedSamples[i];
				}
				// The sum is always divided across all ten slots, so early on empty slots pull it
				// down: three samples of 100 average to 30.
				avgSpeed = Mathf.FloorToInt(avgSpeed * 0.1f);
				
				if(topAvgSpeed < avgSpeed) {
					topAvgSpeed = avgSpeed;
				}
				
				cAvgSpeedTimeSample++;
				// Checked every 20th sample, about every 10 seconds, and only when the peak is
				// above maxSpeed and higher than the last reported peak: with maxSpeed 260, a peak
				// of 300 after a reported 280 sends again.
				if(cAvgSpeedTimeSample % 20 == 0 && topAvgSpeed > maxSpeed && reportedTopAvgSpeed < topAvgSpeed) {
					sendReport("Speeding");
					reported = true;
					GetComponent<Player>().reported = true;
					reportedTopAvgSpeed = topAvgSpeed;
				}
				prevAvgSpeedPos = newAvgSpeedPos;
				prevDistTraveled = newDistTraveled;
				cAvgSpeedTime = 0;
				yield return new WaitForSeconds(.5f);
				}
			}
		}

		public void sendReport(string type) {
			if(isSendingReport) return;
			isSendingReport = true;
			StartCoroutine(sendingReport(type));
		}

		IEnumerator sendingReport(string type) {
			WWWForm form = new WWWForm();
			form.AddField("type", type);
			// A login recorded by IP wins; otherwise the form login is sent.
			string loginKey = phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
			form.AddField("login", loginKey);
			form.AddField("nickname", g.client.nickname);
			form.AddField("level", g.client.curLevel);
			// Fields starting with report describe the player this component belongs to, while
			// login, nickname and level describe the local client sending the report.
			form.AddField("reportSpeed", player.GetComponent<HackOff>().topAvgSpeed);
			form.AddField("reportLogin", (string)NetworkView.Owner.CustomProperties["login"]);
			form.AddField("reportLevel", player.curLevel);
			form.AddField("reportXP", player.curXP);
			form.AddField("game", GameData.s.settings.title);
			form.AddField("room", NetworkSession.Room.Name);
			form.AddField("reportUpgrades", (string)NetworkView.Owner.CustomProperties["upgrades"]);
			form.AddField("reportNickname", player.nickname);

			// Only the "cheating" type attaches chat, joined newest message first.
			if(type == "cheating") {
				string chatText = "";
				for (int i = mgChat.s.messages.Count - 1; i >= 0; i--)  {
					chatText += mgChat.s.messages[i];
				}
				form.AddField("chat", chatText);
			}

			using UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_reportPlayer, form);
			yield return www.SendWebRequest();
			// The guard is cleared before the result is checked, so a failed report can be sent
			// again.
			isSendingReport = false;
			if (www.hasError()) {
				print("www.error=" + www.error);
			}

			// Only a response body of exactly "success" counts as success; anything else ends
			// quietly unless the type is "cheating".
			if(www.hasError() || !string.Equals(www.text(), "success")) {
				if(type == "cheating") {
					g.inform("** OOPS: Report Failed! **");
				}
				yield break;
			}
			if(type == "cheating") {
				g.inform("Thank You!");
			}
		}
		
		public void analyze() {
			if (isSendingReport) {
				return;
			}

			isSendingReport = true;
			// The local player's owner is passed along so the analysed side knows where to send
			// the dump back; the guard stays set until doLogAnalysisToServer finishes on this
			// side.
			NetworkView.SendRpc("RPCanalyzePlayer", NetworkView.Owner, Game.s.client.netPlayer.NetworkView.Owner);
		}

		[NetworkRpc]
		void RPCanalyzePlayer(NetworkPlayer analyzer) {
			mgCar client = g.client.curEntity as mgCar;
			RTCTankController tc = client.GetComponent<RTCTankController>();
			mgProjectile proj = client.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>();
			string reportLogin = (string)NetworkView.Owner.CustomProperties["login"];
			
			string txt = "============ "+g.client.nickname+" ============"+
					"\n GameObject: "+client.gameObject.name+
					"\n Game Version: "+Game.displayVersion+
					"\n upgrades: "+(string)NetworkView.Owner.CustomProperties["upgrades"]+
					"\n room: "+NetworkSession.Room.Name+
					"\n map: "+GameData.s.choices.chosenMap.name+
					"\n curLevel: "+g.client.curLevel+

					"\n topAvgSpeed: "+topAvgSpeed+
					"\n damageRecord: "+g.client.damageRecord+
					"\n flagsWon: "+g.client.flagsWon+
					
					"\n killsWon: "+g.client.killsWon+
					"\n xpEarned: "+g.client.xpEarned+
					
					"\n airFrict: "+client.airFrict+
					"\n airTurboCoef: "+client.airTurboCoef+
					"\n apparentVel: "+client.apparentVel+
					"\n curSpeed: "+client.curSpeed+
					"\n curVelMag: "+client.curVelMag+
					"\n damageUpgrade: "+client.damageUpgrade+
					"\n engineThrottle: "+client.engineThrottle+
					"\n extraGrav: "+client.extraGrav+
					"\n groundFrict: "+client.groundFrict+
					"\n healthRegenRate: "+client.healthRegenRate+
					"\n jumpForce: "+client.jumpForce+
					"\n jumpInitForce: "+client.jumpInitForce+
					"\n maxJumpFrames: "+client.maxJumpFrames+
					"\n recordSpeed: "+client.recordSpeed+
					"\n rollStuntEnabled: "+client.rollStuntEnabled+
					"\n startTurboCost: "+client.startTurboCost+
					"\n throttle: "+client.throttle+
					"\n throttleCoef: "+client.throttleCoef+
					"\n turboJuice: "+client.turboJuice+
					"\n turboJuiceBurnRate: "+client.turboJuiceBurnRate+
					"\n turboJuicePressedBenefit: "+client.turboJuicePressedBenefit+
					"\n turboJuicePressedTimeCap: "+client.turboJuicePressedTimeCap+
					"\n turboJuiceRechargeRate: "+client.turboJuiceRechargeRate+
					"\n turboThrottleCoef: "+client.turboThrottleCoef+
					"\n waterFrict: "+client.waterFrict+
					"\n wheelsOnGround: "+client.wheelsOnGround+

					"\n\n ==== GUN ===="+
					"\n baseShootDelay: "+client.baseShootDelay+
					"\n gunRechargeUpgrade: "+client.gunRechargeUpgrade+
					"\n proj.damage: "+proj.damage+
					"\n proj.speed: "+proj.speed;

					// The tank section is added only when the car has an RTCTankController, and it
					// reads only the first left wheel.
					if(tc != null) {
						txt+="\n\n ==== TANK ====" +
							"\n airTurboFrict: "+tc.airTurboFrict+
							"\n engineTorque: "+tc.engineTorque+
							"\n fuelInput: "+tc.fuelInput+
							"\n maxEngineRPM: "+tc.maxEngineRPM+
							"\n maxSpeed: "+tc.maxSpeed+
							"\n minEngineRPM: "+tc.minEngineRPM+
							"\n throttle: "+tc.throttle+
							"\n wheelSlip: "+tc.wheelSlip+
							"\n Wheel motorTorque: "+tc.wheelColliders_L[0].motorTorque +
							"\n Wheel rpm: "+tc.wheelColliders_L[0].rpm;
					}
					// The dump and this object owner's login go back only to the requesting
					// player.
					NetworkView.SendRpc("RPCreceiveAnalysis", analyzer, txt, reportLogin);
		}

		[NetworkRpc]
		void RPCreceiveAnalysis(string analysisTxt, string reportLogin) {
			db.log(analysisTxt);
			StartCoroutine(doLogAnalysisToServer(analysisTxt, reportLogin));
		}
		
		IEnumerator doLogAnalysisToServer(string analysisTxt, string reportLogin) {
			WWWForm form = new WWWForm();
			string loginKey = phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
			form.AddField("game", GameData.s.settings.title);
			form.AddField("login", loginKey);
			form.AddField("nickname", g.client.nickname);
			form.AddField("analyzeLogin", (string)NetworkView.Owner.CustomProperties["login"]);
			// analyzeLogin is the owner of this object, meaning the analysed player.
			form.AddField("analysis", analysisTxt);

			using UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_analyzePlayer, form);
			yield return www.SendWebRequest();
			// Clears the guard that analyze set on this same component.
			isSendingReport = false;
			if (www.hasError()) {
				print("www.error=" + www.error);
			}
			
			if(www.hasError() || !string.Equals(www.text(), "success")) {
				g.informBottom("** OOPS: Analysis Failed! **", 2.0f); 
				yield break;
			}
			
			g.informBottom("Analysis Logged!  Thank You!", 2.0f); 
		}
		

	}

}
