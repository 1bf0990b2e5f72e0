/*
 * A per-car component that sends the car's enter, exit, race-start and finish events either as
 * network RPCs or as direct local calls, depending on the multiplayer flags. enterCar and exitCar
 * only act online: they set the drivingCarID custom property and send an RPC with the car's netID
 * and the player's view id. startRace applies upgrades for the local client's car, then has the
 * master client broadcast the start, or starts the race locally. rankWon finishes the game
 * manager, then sends RPCrankWon online or calls rankWonBot directly. rankWonBot raises the shared
 * Game.rankCount, saves the local player's progress on a first-place finish, stores the rank on
 * the finishing car and re-sorts the player list.
 */
using UnityEngine;
using Zalritor.Core.Keys;

namespace Zalritor
{

/// <summary>
/// Helper functions related to whole racing cars, such as enterCar()/exitCar().
/// </summary>
public class NetCar : MonoBehaviour
{
	[HideInInspector] public int drivingCarID;
	/// <summary>
	/// Filled in Awake from this GameObject's PlayerEntity, so startRace and rankWon need Awake to
	/// have run first.
	/// </summary>
	[HideInInspector] public PlayerEntity car;
	
	/// <summary>
	/// Cached Game.s singleton from Awake.
	/// </summary>
	private Game g;
	
	void Awake()
	{
		g = Game.s;
		
		car = this.GetComponent<PlayerEntity>();
	}
	
	public void enterCar(PlayerEntity _car)
	{
		print ("Enter STEP 1 - 1/2 - NetCar: enterCar");
		// Offline or with the network turned off, enterCar only logs.
		if (Game.isMultiplayer && !Game.netOff) {
			print ("Enter STEP 1 - 2/2 - NetCar: enterCar");
			print ("NetworkSession.MasterClient=" + Zalritor.Net.NetworkSession.MasterClient + ":" + Zalritor.Net.NetworkSession.MasterClient.UserId);
			print (_car + ":" + _car.player + ":" + _car.player.netPlayer + ":" + _car.player.netPlayer.NetworkView);
			
			// The property holds the car's netID as a string; exitCar puts it back to "0".
			GameManager.s.setMyCustomProp("drivingCarID", _car.netID.ToString());
			// The receiving RPC reads its arguments in this order: the car's netID first, then the
			// sender's view id.
			_car.player.netPlayer.NetworkView.SendRpc("RPCenterCar", Zalritor.Net.RpcTarget.ViewId, new object[] {_car.netID, _car.player.netPlayer.NetworkView.ViewId});
		}
	}
	
	public void exitCar(PlayerEntity _car, bool carIsExploding)
	{
		print("Local exitCar()  viewID=" + _car.player.netID);
		
		if (Game.isMultiplayer && !Game.netOff) {
			// Same argument order as the enter RPC, plus the exploding flag as the third argument.
			_car.player.netPlayer.NetworkView.SendRpc("RPCexitCar", Zalritor.Net.RpcTarget.ViewId, new object[] {_car.netID, _car.player.netPlayer.NetworkView.ViewId, carIsExploding});
			
			GameManager.s.setMyCustomProp("drivingCarID", "0");
		}
	}
	
	public void startRace()
	{
		print ("NetCar: startRace()");
		// Upgrades are applied before the start on both paths, and only on the local client's own
		// car.
		if (car.player.isClient && Game.upgradesEnabled) {
			car.assignUpgrades(phpLogin.getUpgradesList(phpLogin.getUpgradesTxt()));
		}
		
		if (Game.isMultiplayer) {
			// Only the master client sends the start, and it targets All, so every peer receives
			// it once, the sender included.
			if (Zalritor.Net.NetworkSession.IsMasterClient) {
				car.player.netPlayer.NetworkView.SendRpc("RPCstartRace", Zalritor.Net.RpcTarget.All);
			}
		}
		else {
			(g.gameManager as GameManagerRace).StartRace();
		}
	}
	
	public void rankWon()
	{
		// finish runs before the rank is reported, in both modes.
		g.gameManager.finish();
		if (Game.isMultiplayer && !Game.netOff	) {
			print ("XXXX CALL RPCrankWon!");
			// Sends the local client's networkId and the game's elapsed time, not values taken
			// from this car.
			car.player.netPlayer.NetworkView.SendRpc("RPCrankWon", Zalritor.Net.RpcTarget.ViewId, new object[] {g.client.networkId, g.elapsedTime});
			
		} else {
			print ("SINGLEPLAYER: rankWonBot: g.player.networkId=" + g.client.networkId);
			rankWonBot(g.client.networkId);
		}
	}
	
	// On successfully finishing a level or unlocking new phase of the maps, insert data to PlayerPrefs
	// This function automatically called in Local(SingleMode):  rankWon -> finish event
	public void rankWonBot(int rankWonNetworkId)
	{
		// rankCount is not reset here, so each call ranks the next finisher: the first call gives
		// 1, the second 2.
		Game.rankCount++;
		print ("rankWonBot() > Game.rankCount=" + Game.rankCount);
		
		
		// Progress is saved only when the local player is the first finisher; a local finish after
		// a bot has finished leaves rankCount at 2 or more and saves nothing.
		if (rankWonNetworkId == g.client.networkId && Game.rankCount == 1) {
			int numberOfRacesWon = PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginRacesWon(phpLogin.formLogin), 0) + 1;
			PlayerPrefs.SetInt(PlayerPrefsKeys.PerLoginRacesWon(phpLogin.formLogin), numberOfRacesWon);
			print ("INCREMENTING "+ phpLogin.formLogin + "-playerRacesWon >> " + numberOfRacesWon);
			
			int phasesCompleted = PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginLevelPhasesCompleted(phpLogin.formLogin, Game.curMapLevelNum), 0);
			// Advances by at most one phase per win, and only while below the chosen phase:
			// completed 1 with chosenPhase 3 becomes 2.
			if (phasesCompleted < Game.chosenPhase) {
				phasesCompleted += 1;
				PlayerPrefs.SetInt(PlayerPrefsKeys.PerLoginLevelPhasesCompleted(phpLogin.formLogin, Game.curMapLevelNum), phasesCompleted);
				print ("!!! INCREMENTING Game.chosenPhase:" + Game.chosenPhase + " phasesCompleted >> " + phasesCompleted);
				// If they chose to win championship, when they finished the race, auto select the 'Kill All' to proceed to next phase
				PlayerPrefs.SetInt(PlayerPrefsKeys.PerLoginLevelPrevPhaseSelected(phpLogin.formLogin, Game.curMapLevelNum), Game.kPhaseKillAll);
			}
			
			print ("Game.curMapLevelNum=" + Game.curMapLevelNum);
			int numberOfRacesDone = PlayerPrefs.GetInt(PlayerPrefsKeys.PerLoginNumberOfRacesDone(phpLogin.formLogin), 0);
			// Counts races done only up to the current map level: 2 done on level 5 becomes 3; 5
			// done on level 5 stays 5.
			if (numberOfRacesDone < Game.curMapLevelNum) {
				numberOfRacesDone += 1;
				PlayerPrefs.SetInt(PlayerPrefsKeys.PerLoginNumberOfRacesDone(phpLogin.formLogin), numberOfRacesDone);
				print ("!!! INCREMENTING Game.curMapLevelNum:" + Game.curMapLevelNum + " numberOfRacesDone >> " + numberOfRacesDone);
			}
		}
		
		print (Game.rankCount + ". rankWonBot:" + rankWonNetworkId);
		mgCar car = g.getPlayerWithNetworkId(rankWonNetworkId).drivingCar;
		
		// The rank and time must be on the car before updateCarInfo and the sort below read them.
		car.rankWon = Game.rankCount;
		car.rankWonElapsedTime = g.elapsedTime;		
		(g.gameManager as GameManagerRace).updateCarInfo(car);
		
		print ("BOT! ---RPCrankWonInform-----------");
		print ("BOT! rankWonCarName:" + rankWonNetworkId);
		print ("BOT! rankWon:" + car.rankWon);
		print ("BOT! rankWonElapsedTime:" + car.rankWonElapsedTime);
		string rank ="";
		// Picks the ordinal suffix: 1, 2 and 3 get their own; any other count appends "th", e.g. 4
		// gives "4th".
		switch (Game.rankCount) {
		case 1: rank = "1st"; break;
		case 2: rank = "2nd"; break;
		case 3: rank = "3rd"; break;
		default: rank = Game.rankCount + "th"; break;
		}
		string msg = car.player.nickname+ " finished " + rank + " place!";
		g.inform(msg, 4);
		
		
		// The list is sorted only after the rank and elapsed time have been stored on the car.
		g.gameManager.sortThePlayerList();
	}
}

}
