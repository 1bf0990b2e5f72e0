using Zalritor;
using UnityEngine;
using Zalritor.Net;

namespace Zalritor {
[RequireComponent(typeof(RecPlayer), typeof(Player))]
public class mgNetPlayer : NetworkBehaviour {

	[System.NonSerialized] public string login;
	public static int prevFlagGrabTimeBlue;
	public static int prevFlagGrabTimeRed;
	Vector3 correctPlayerPos = Vector3.zero;		   // We lerp towards this
	Vector3 prevCorrectPlayerPos = Vector3.zero;
	Quaternion correctPlayerRot = Quaternion.identity; // We lerp towards this	
	Vector3 correctPlayerVel = Vector3.zero;		   // It's used to help Sync players.
	Vector3 correctPlayerAngularVel = Vector3.zero;	   // It's used to help Sync players.
	Quaternion prevCorrectPlayerRot = Quaternion.identity;
	[HideInInspector]
	public Vector3 correctAimPos = Vector3.zero;
	public float carLerpRate=1.0f;
	public float soldierLerpRate=1.0f;

	bool hasReceivedNetState=false;
	float correctThrottle;
	float correctEngineThrottle;
	float correctSteer;
	bool correctTurboActive;
	float correctInputVertical;
	float correctInputSideways;
	bool correctInputIsSprinting;
	bool correctInputIsJumping;
	bool correctInputIsCrouching;

	public bool currentlyNetworked { 
        get {
			return (NetworkSession.Room != null || Game.isMultiplayer || !Game.netOff || (NetworkSession.Room != null && NetworkSession.Room.PlayerCount > 1));
        } }


	RecPlayer recPlayer=null;
	Player player=null;
	Game g=null;

	private void Awake()
	{
		g = Game.s;
		recPlayer = GetComponent<RecPlayer>();
		player = GetComponent<Player>();
	}



	private void OnNetworkViewIdRebound(int newViewId)
	{
		if(player!=null)
		{
			player.networkId = newViewId;
		}
	}	


	public override void OnNetworkInstantiate(NetworkMessageInfo info) {

		int CarTypeIndex = int.Parse((string)NetworkView.Owner.CustomProperties["chosenCarNum"]);

		bool isCar=false;
        var isMine = NetworkView.IsMine;
        if(isMine) {
			prevFlagGrabTimeBlue=int.MinValue;
			prevFlagGrabTimeRed=int.MinValue;
			print("RESET prevFlagGrabTimeBlue = "+prevFlagGrabTimeBlue);
			print("RESET prevFlagGrabTimeRed = "+prevFlagGrabTimeRed);
		}

        login = (string)NetworkView.Owner.CustomProperties["login"];

		object[] data = gameObject.GetNetworkView().InstantiationData;
		if (data != null && data.Length >= 2) {
			CarTypeIndex = (int)data[1];
		}

        if (BotManager.s && BotManager.s.isActive && !isMine) {    // If /botsInRoom is active on the server.. spawn in bots on other client(s)
			BotManager.s.otherPlayerJoinedRoom();
		}

		readInitPlayerProps();
        player.init(isMine, NetworkView.ViewId, NetworkView.Owner.ActorId, player.teamName, CarTypeIndex, isCar);
		if (isMine) {
			QA.GameEventRaiser.s?.RaiseSpawned();
		}

		if (g.gameManager == null)
        {
			print("WARNING: g.gameManager==null .. trying NetworkSession.LeaveRoom() and LoadLevel(Splash) ");
			if (NetworkSession.Room!=null) NetworkSession.LeaveRoom();
			if (Application.loadedLevelName!="Lobby") SceneRouter.Leave();
			return;
        }

        // add this player to the session's callback targets...
        NetworkSession.CallbackTargets.Add(player.gameObject);
		// add as other player to our game..
		if(!player.isClient) g.addOtherPlayer(player);


		// Start off with the position as we know it
		this.correctPlayerPos = transform.position;
        this.correctPlayerRot = transform.rotation; // set what is this player's current rotation.  It is correct right now.

		if (Game.playMode == PlayMode.Arena && !NetworkView.IsMine)
        {
			string teamName = player.teamName;

			player.assignTeam(teamName,networkRequested:true);
			

			// if we are a client, decide whether this player is an enemy
			if (g.hasClient) {
                player.assignIsEnemy();
            }

            if (NetworkView.Owner.CustomProperties["drivingCarID"]!=null)
            {
                int drivingCarID=int.Parse((string)NetworkView.Owner.CustomProperties["drivingCarID"]);
                if (drivingCarID > 0)
                {
                    print ("insert player viewID: "+NetworkView.ViewId);
					// the carManager will insert this player into the car
					CarManager.s.insertPlayer(drivingCarID,NetworkView.ViewId);
                }
            }

        }


        gameObject.name = gameObject.name + NetworkView.ViewId;

		//If a flagIs already owned (carried) by this player, then attach the flag to that player
		string flagOwner = (string)NetworkSession.Room.CustomProperties[Zalritor.Core.Keys.NetworkPropertyKeys.FlagOwner(player.enemyTeamName)];

		if (flagOwner!=null && flagOwner.Length>0)
		{
			if (flagOwner==player.networkId.ToString())
			{
				FlagManager.s.getFlagNamed(player.enemyTeamName)
					.attachTo(player.curEntity, "OnNetworkInstantiate");
				print ("As i enter room, i see the enemy flag attached to :"+player.nickname);
			}
		}
		if (Game.upgradesEnabled)
		{
			if (NetworkView.Owner.CustomProperties["upgrades"]!=null) 
			{
				player.curEntity.assignUpgrades(phpLogin.getUpgradesList((string)NetworkView.Owner.CustomProperties["upgrades"]));
			}
		}

		// apply this player's MTAvatar config (this particular player can customize their MTAvatar!)
		MTAvatar mtavatar = player.curEntity.GetComponentInChildren<MTAvatar>();
		if (mtavatar)
		{
			if (NetworkView.IsMine) // it's my player so just get the local config
			{
				mtavatar.avatarConfig = mtavatar.getLocalAvatarConfig();
			}
			else if (NetworkView.Owner.CustomProperties["avatarConfig"] != null) //else, it's another user.. and we should use the CustomProperties..
			{
				mtavatar.avatarConfig = (string)NetworkView.Owner.CustomProperties["avatarConfig"];
			} else
			{
				mtavatar.avatarConfig = MTAvatar.getRndAvatarConfig();
			}
		}


		if (NetworkSession.IsMasterClient) g.gameManager.roomNicknames_updateForLobby();
	}

	void readInitPlayerProps()
	{
		var nickname = (string)NetworkView.Owner.CustomProperties["nickname"];
		if (System.String.IsNullOrEmpty(nickname)) nickname= NetworkView.Owner.NickName;
		player.nickname= (nickname ?? "").VisibleNickname();

		player.teamName=(string)NetworkView.Owner.CustomProperties["teamName"];

		if (!player.isClient)
        {
            int xp=0;
			if (NetworkView.Owner.CustomProperties["xp"]!=null) 
			{
				xp=int.Parse((string)NetworkView.Owner.CustomProperties["xp"]);
			}
			player.assignLevel(xp);

            player.killsWon=int.Parse((string)NetworkView.Owner.CustomProperties["killsWon"]);
			player.deathsDone=ReadIntPlayerProp("deathsDone");

			if (GameData.s.settings.isSoccarGame)
            {
				player.goalsWon=int.Parse((string)NetworkView.Owner.CustomProperties["goalsWon"]);
            }
            player.flagsWon = int.Parse((string)NetworkView.Owner.CustomProperties["flagsWon"]);
			player.addXPearned(int.Parse((string)NetworkView.Owner.CustomProperties["xpEarned"]));
        } 
		else
        {
			// record my own current XP
			player.assignLevel(phpLogin.curXP);
        }
	}

	public override void OnPlayerDisconnected(NetworkPlayer networkPlayer) {
        
		Player aPlayer=g.getPlayerWithActorID(networkPlayer.ActorId);

		if (aPlayer != null)
		{
			PlayerEntity disconnectedPentity=aPlayer.curEntity;

			// check to see if this player was holding a flag and attached to him, if so, drop it or the flag will stay attached to the player entity
			if (disconnectedPentity != null && disconnectedPentity.flagAttached)
			{
				print("EXITING player was carrying flag, so we must now cleanup the flag for him!");
				disconnectedPentity.flagAttached.drop("Player Disconnected: "+networkPlayer.NickName);
			}
			if (disconnectedPentity != null) disconnectedPentity.addHealth(-100,PlayerEntity.InjuryCause.Suicide); //make sure he's dead
			g.removeOtherPlayer(aPlayer); // remove from g.otherPlayer..


			//if player is driving car, eject to prevent weird destroyed objects
			if(aPlayer.drivingCar != null)
			{
				//allows players in transit to exit carproperly

				if(aPlayer.canExitCar)
				{
					aPlayer.drivingCar.ejectPlayer();
				}else
				{
					Destroy(aPlayer.drivingCar.gameObject);				
				}
			}

			if (disconnectedPentity != null) Destroy(disconnectedPentity.gameObject); // delete the entity

			// Check to see if we are the MasterClient and update the room title
			if (NetworkSession.IsMasterClient) g.gameManager.roomNicknames_updateForLobby();
		}

		// Bots: are the other players all disconnected?
		if(BotManager.s && g.hasClient)
		{
			if(g.otherPlayers.Count == 0)
			{
				BotManager.s.allPlayersLeftRoom();
			}
		}

    }

	public void updateGameStateRoomProp(GameState newGameState)
	{
		if (NetworkSession.IsMasterClient)
		{
			// don't touch gameState good or bad for these..
			if (newGameState == GameState.FlagCaptured || newGameState == GameState.GoalWon) return;

			g.gameManager.setMyRoomProp("curGameState", (int)newGameState);
		}
	}


	private NetworkProperties OwnerCustomProperties()
	{
		if (NetworkView == null) return null;

		NetworkPlayer owner = NetworkView.Owner;
		if (owner == null) return null;

		return owner.CustomProperties;
	}

	private int ReadIntPlayerProp(string key)
	{
		return ReadIntPlayerProp(OwnerCustomProperties(), key);
	}

	public static int ReadIntPlayerProp(NetworkProperties props, string key)
	{
		if (props == null || string.IsNullOrEmpty(key)) return 0;

		object value = props[key];
		int parsedValue;
		if (value == null || !int.TryParse(value.ToString(), out parsedValue)) return 0;

		return parsedValue;
	}

	public static int ReadBattleXp(NetworkProperties props)
	{
		if (props == null) return 0;

		if (props["xp"] != null) return ReadIntPlayerProp(props, "xp");

		return ReadIntPlayerProp(props, "honorPoints");
	}
   
	public void readBattleResultProps()
	{
		if (player == null) return;

		NetworkProperties props = OwnerCustomProperties();
		if (props == null) return;

		player.assignLevel(ReadBattleXp(props));
		player.assignXPearned(ReadIntPlayerProp(props, "xpEarned"));
		player.killsWon = ReadIntPlayerProp(props, "killsWon");
		player.deathsDone = ReadIntPlayerProp(props, "deathsDone");
		player.flagsWon = ReadIntPlayerProp(props, "flagsWon");
		if (GameData.s != null && GameData.s.settings != null && GameData.s.settings.isSoccarGame)
        {
			player.goalsWon = ReadIntPlayerProp(props, "goalsWon");
        }
	}

	public void kickPlayer()
    {
		NetworkView.SendRpc("RPCkickPlayer", RpcTarget.Others, player.networkId, Game.s.client.networkId);
    }
	[NetworkRpc]
	void RPCkickPlayer(int networkId, int kickerID)
    {
		print(kickerID + " kicked: " + networkId);
		if (Game.s.client.networkId == networkId)
		{
			GameManager.s.LeaveRoom(false);
		}
    }
    public void grabFlag(string flagName)
    {
		var timestamp = NetworkSession.ServerTimestamp;
		global::db.log("I am CLIENT (ID=" + NetworkView.ViewId + " grabbing: " + flagName);
        NetworkView.SendRpc("RPCgrabFlag", RpcTarget.Others, timestamp,g.client.networkId,flagName);
		if (NetworkSession.IsMasterClient) GameManager.s.updateRoomPropFlagOwner(flagName, Game.s.client);
		if (flagName=="blue") 
		{
			prevFlagGrabTimeBlue=timestamp;
		} else if (flagName=="red") 
		{

			prevFlagGrabTimeRed=timestamp;
		}
		QA.GameEventRaiser.s?.RaiseFlagGrabbed();
	}
	//On every host//
	[NetworkRpc]
    void RPCgrabFlag(int networkTime, int grabbingPlayerNetworkId, string flagName)
    {
		Flag flag=FlagManager.s.getFlagNamed(flagName);

		//Validation incase object or component is missing or destroyed
		if (flag==null) 
        {
			global::db.log("RPCgrabFlag: no flag named " + flagName + " [IGNORING]");
			return;
        }

		Player grabbingPlayer = g.getPlayerWithNetworkId(grabbingPlayerNetworkId);
		if (grabbingPlayer==null || grabbingPlayer.curEntity==null) 
        {
			global::db.log("RPCgrabFlag: grabbingPlayer (networkId="+grabbingPlayerNetworkId+") or its entity is null [IGNORING]");
			return;
        }

		global::db.log("I am OTHER player observing " + grabbingPlayer.nickname + " ID:" + grabbingPlayerNetworkId + " grabbing Flag: "+flagName);

		string enemyFlagOwner = NetworkSession.Room?.CustomProperties[Zalritor.Core.Keys.NetworkPropertyKeys.FlagOwner(flagName)] as string;
		if (!FlagCaptureGuard.RoomAllowsFlagGrab(enemyFlagOwner, grabbingPlayer))
		{
			global::db.log("RPCgrabFlag: room owner for " + flagName + " is " + enemyFlagOwner + ", not " + grabbingPlayerNetworkId + " [IGNORING]");
			return;
		}
		if (!FlagCaptureGuard.CanGrabFlag(g.gameState, grabbingPlayer.curEntity, flag))
		{
			global::db.log("RPCgrabFlag: " + flagName + " is not currently grabbable [IGNORING]");
			return;
		}
			


		//MasterClient: Update Room Props
		if (NetworkSession.IsMasterClient) GameManager.s.updateRoomPropFlagOwner(flagName, grabbingPlayer);
			  

		//EVERYONE: attach flag to player
		flag.attachTo(grabbingPlayer.curEntity, "OtherPlayer: RPCgrabFlag for: " + grabbingPlayer.nickname + "  On Team: " + grabbingPlayer.teamName);

        if (flagName == "blue")
            prevFlagGrabTimeBlue = networkTime;
        else if (flagName == "red")
            prevFlagGrabTimeRed = networkTime;


    }
	public void dropFlag(string flagName)
    {
		NetworkView.SendRpc("RPCdropFlag", RpcTarget.Others, g.client.networkId, flagName);
		if (NetworkSession.IsMasterClient) GameManager.s.updateRoomPropFlagOwner(flagName, null);
	}
	[NetworkRpc]
	void RPCdropFlag(int droppingPlayerNetworkId, string flagName, NetworkMessageInfo info)
    {
		Flag flag = FlagManager.s.getFlagNamed(flagName);
		Player pWhoDropped = g.getPlayerWithNetworkId(droppingPlayerNetworkId);

		//MasterClient: Update Room Props
		if (NetworkSession.IsMasterClient) GameManager.s.UpdateRoomPropDropFlag(pWhoDropped, flagName);

		//EVERYONE: drop flag 
		if (flag.isAttachedToPentity && flag.ownerPentity.player== pWhoDropped)
        {
            flag.drop("RPCdropFlag: I (" + Game.s.client.nickname + ") notice OTHER player (" + pWhoDropped.nickname+ ") on Team: " + pWhoDropped.teamName + " DROPPED: " + flagName + " Flag");
		}
		else
        {
			string owner = flag.ownerPentity?.player?.nickname;
			if (owner == null || owner.Length == 0) owner = flag.attachedToBase ? "BASE" : "UNKNOWN";
			db.log("Ignoring " + flagName + " Drop because " + pWhoDropped.nickname + " does not hold it.  The Owner is: " + owner);
		}
	}

    [NetworkRpc]
	void RPCflagWon(int winningNetworkId, string msg)
    {
		Player winningPlayer = g.getPlayerWithNetworkId(winningNetworkId);
		if (winningPlayer==null || winningPlayer.curEntity==null)
        {
			db.log("RPCflagWon: winning player/entity missing for networkId="+winningNetworkId+" [IGNORING]");
			return;
        }

        PlayerEntity winningPlayerEntity = winningPlayer.curEntity;

        if (g.hasClient && winningPlayerEntity.player.isClient)
        {
            db.log("WARNING: receiving RPCflagWon, but i am the winner!  ABORTing");
            return;
        }

		Flag verifiedFlag=FlagManager.s.getFlagNamed(winningPlayerEntity.player.enemyTeamName);
		if (!FlagCaptureGuard.CanScoreFlag(g.gameState, winningPlayerEntity, verifiedFlag))
		{
			db.log("RPCflagWon: " + winningPlayerEntity.player.nickname + " is not the active owner of " + verifiedFlag?.teamNameTxt + " [IGNORING]");
			return;
		}

		if(NetworkSession.IsMasterClient)
        {
			// Validate with room prop
			var rpFlagOwner = (string)NetworkSession.Room.CustomProperties[Zalritor.Core.Keys.NetworkPropertyKeys.FlagOwner(verifiedFlag.teamNameTxt)];
            db.log("I am MasterClient .. flagOwner Room Prop = " + rpFlagOwner);
            if(!string.IsNullOrEmpty(rpFlagOwner))
            {
				if(winningNetworkId == int.Parse(rpFlagOwner))
                {
                    db.log("I am MasterClient .. winningNetworkId does in fact match the flagOwner: " + winningNetworkId + " ..So setting RoomProp flag holder to null");
                    GameManager.s.updateRoomPropFlagOwner(verifiedFlag.teamNameTxt, null);
                }else
                {
                    db.log("I am MasterClient .. winningNetworkId:"+winningNetworkId+"does NOT match the flagOwner = "+rpFlagOwner );
                    return;
                }
            }
            else
            {
				db.log("I am MasterClient .. rejecting RPCflagWon because no room owner is set for " + verifiedFlag.teamNameTxt);
				return;
            }

        }



        if (!winningPlayerEntity.player.isClient)
        {
			// drop/remove flag first because it's pre calculating winning first..
			if(verifiedFlag.isAttachedToPentity && verifiedFlag.ownerPentity.player==winningPlayerEntity.player)
            {
				db.log("I am OTHER player observing flagWon by: " + winningPlayerEntity.player.nickname);
				verifiedFlag.drop("I am noticing other player requesting Flag Drop: " + winningPlayerEntity.player.nickname);
            } else
            {
				db.log("OOPS! ABORT!  I am OTHER player observing flagWon by: "+ winningPlayerEntity.player.nickname + " BUT the current holder is: "+ verifiedFlag.ownerPentity?.player.nickname);
                return;
            }
		}


        
        g.inform(msg, 5.0f);
        g.winningTeam = winningPlayerEntity.player.teamName;
        g.flagCaptured(winningPlayerEntity); // handles predicting flag lands, so we don't need to sync it.


        if(g.hasClient && g.winningTeam == g.client.teamName)
		{
			// Capture Assist XP: grant some xp to YOU! based on the damage you caused since the last capture
			int captureAssistXP = Mathf.FloorToInt(g.client.damageICausedSinceCapture * 3f);

			// make sure you don't get more than a POTENTIAL winner for killing
			int maxCaptureAssistXP = Mathf.FloorToInt(GameData.s.settings.flagWinBonusCoef * (g.getTeamEnemies(g.client).Length + 1) * 0.75f);
			maxCaptureAssistXP = Mathf.RoundToInt(maxCaptureAssistXP * GameData.s.settings.distBetweenBasesFlagWinBonusCoef * g.distBetweenBases);

			// clamp the assist to no more than the possible kill reward
			if(captureAssistXP > maxCaptureAssistXP)
			{
				print("--->captureAssistXP is bigger than half the winner's earning.  Clamping to:"+maxCaptureAssistXP);
				captureAssistXP = maxCaptureAssistXP;
			}

			// if we won at least 10 xp, show it in the XP window
			if(captureAssistXP >= 10)
			{
				g.client.addXPearned(captureAssistXP);
				g.gameManager.informXPEarned(Mathf.FloorToInt(captureAssistXP * Game.xpCoef),"Flag");
			}
		}

		if (g.hasClient) g.client.damageICausedSinceCapture=0;
        
        //update flags won
        if (g.winningTeam == "red") {
			g.teamRedFlags++;
		} else if (g.winningTeam == "blue") {
			g.teamBlueFlags++;
		}
        g.updateTeamStats();
    }
	[NetworkRpc]
	void RPCrankWon(int rankWonCarNetworkId, double elapsedTime)
    {
        print("MasterClient=> RPCrankWon: "+rankWonCarNetworkId+" ... elapsedTime:"+elapsedTime);

        // these checks are making it so only the first player to finish is counted
        if (elapsedTime<g.elapsedTime)
        {
            print("WARNING! cheater? MasterClient=> RPCrankWon: time discrepancy=" + (g.elapsedTime-elapsedTime));
            // this probably introduces cheating...
            if ((g.elapsedTime - elapsedTime) > 3.0) elapsedTime = g.elapsedTime;
        }

        if (g.gameManager.prevRankTime <= elapsedTime) // if the client's elapsed time is actually EARLIER than the preceding, snap it to the mastermclient's elapsed time. NOTE: this doesn't prevent cheating, because the timediff between masterclient time and this won't be much... but hey at least no elapsedTime <=0. That could ruin the leaderboard if for some reason it came out that way... Server side calculation is really the way to go here rather tahn this ad hoc solution...
        {
            print("RPCrankWon=> WARNING: prevRankTime<elapsedTime for this player! (ADJUSTING) " + rankWonCarNetworkId);
            elapsedTime = g.gameManager.prevRankTime - .100;
        }


        Game.rankCount++;
		NetworkView.SendRpc("RPCrankWonInform", RpcTarget.All, rankWonCarNetworkId, Game.rankCount, elapsedTime);
		print("XXXX CALL:RPCrankWonInform: "+rankWonCarNetworkId+":  Game.rankCount="+Game.rankCount+":"+elapsedTime);

	}
	[NetworkRpc]
	void RPCrankWonInform(int rankWonCarNetworkId, int rankNum, double elapsedTime)
    {
        print("XXXX RPCrankWonInform:"+rankWonCarNetworkId+":"+rankNum+":"+elapsedTime);
        if (rankNum > Game.rankCount)
        {
            Game.rankCount = rankNum;
			print("Synced Game.rankCount=" + Game.rankCount);
		}


		Player rankPlayer=g.getPlayerWithNetworkId(rankWonCarNetworkId);
		mgCar driveable=rankPlayer!=null ? rankPlayer.drivingCar : null;
		if (driveable==null) return; // the racer left or is out of its car
		driveable.rankWon = rankNum;
		driveable.rankWonElapsedTime = elapsedTime;

		print("---RPCrankWonInform-----------");
		print("rankWonCarNetworkId:"+rankWonCarNetworkId);
		print("rankWon:"+driveable.rankWon);
		print("rankWonElapsedTime:"+driveable.rankWonElapsedTime);

		if (g.hasClient && driveable.player.isClient) {
			g.gameManager.setMyCustomProp("rankWonElapsedTime", elapsedTime.ToString ());
			g.gameManager.setMyCustomProp("rankWon", rankNum.ToString ());
			g.saveClientXP();


			print ("-- ADDED HONOR POINTS --");
			print ("TODO: update the player's clock display to the now adjusted, authoritated elapsed time");
		
		} else {
			string suffix="";
			switch (rankNum) {
				case 1:
					suffix="1st";
					break;
				case 2:
					suffix="2nd";
					break;
				case 3:
					suffix="3rd";
					break;
				default:
					suffix=rankNum+"th";
					break;
			}
			g.inform(driveable.player.nickname+" finished "+suffix+" place!",4.0f);

		}
		g.gameManager.sortThePlayerList();

	}
	[NetworkRpc]
	void RPCstartRace()
    {
		print("RPCstartRace()");
		(g.gameManager as GameManagerRace).StartRace();
	}
	public void changeGun(int gunID)
	{
		if(currentlyNetworked)
		{
			NetworkView.SendRpc("RPCchangeGun",RpcTarget.Others,gunID);
		}
	}
	[NetworkRpc]
	void RPCchangeGun(int gunID)
	{
		//sends gun set by player
		player.soldier.gunventory.changeGun(gunID);
	}

	public void clientShowThrowGrenade()
	{
		if(currentlyNetworked){
			NetworkView.SendRpc("RPCshowThrowGrenade",RpcTarget.Others,g.client.networkId,g.client.curEntity.gun.aimPos);
		}
	}

	[NetworkRpc]
	void RPCshowThrowGrenade(int playerThrowing_networkId,Vector3 _aimPos)
	{
		Player playerWhoThrew=g.getPlayerWithNetworkId(playerThrowing_networkId);
		playerWhoThrew.curEntity.gun.aimPos=_aimPos;
		(playerWhoThrew.curEntity as mgSoldier).grenadeThrower.tryThrowGrenade();   // called on EVERYONE's end (not server only) because remote players make a copy of their own GrenadeThrower, and it's weirdly internal in scope
	}

	public void showFireAim(Vector3 _aimPos, Vector3 dir)
	{
		if(currentlyNetworked){
			NetworkView.SendRpc("RPCshowFireAim",RpcTarget.Others,g.client.networkId,_aimPos, dir);
		}
	}
	[NetworkRpc]
	void RPCshowFireAim(int playerFiring_networkId,Vector3 _aimPos) => RPCshowFireAim(playerFiring_networkId, _aimPos, null);
	[NetworkRpc]
	void RPCshowFireAim(int playerFiring_networkId,Vector3 _aimPos, Vector3? dir)
	{
		bool verbose=false;
		if (verbose) print("RPCshowFireAim: "+playerFiring_networkId+":"+_aimPos+":"+dir);
		Player playerFiring=g.getPlayerWithNetworkId(playerFiring_networkId);
		if (playerFiring == null)
		{
			return;
		}

		PlayerEntity firingPentity=playerFiring.curEntity;
        
		var functioningDist=firingPentity.distToCam;
        
        float aimDot=0;
		if (g.hasClient)
		{
			// Get the dot of aiming at the client.. and decrease rarity of shots if the client is aiming towards the shot position ..
			Vector3 pentityAim=(firingPentity.gun.aimPos-firingPentity.tf.position).normalized;
			Vector3 clientDir=(g.client.tf.position-firingPentity.tf.position).normalized;
			aimDot=Vector3.Dot(pentityAim, clientDir);
			if (verbose) print("angle=" + aimDot);

            // double the distance if on the client's team
            if (firingPentity.player.teamName==g.client.teamName) functioningDist*=2;

        }

        // only show fires within some distance of the camera
        if (functioningDist<6000)
        {
            if (!GameData.s.settings.isSoccarGame)
            {
                if (functioningDist > 250)
                {
                    if (aimDot < .1f && Time.time - firingPentity.gun.timeOfLastShowFire < functioningDist * 0.0006f)
                    { // if the last shown fire is recent, they are not aiming at you and the distance is above 250.. don't render this shot... it's too hard to see.. 
                        return;
                    }
                    else if (aimDot < .3f)
                    {
                        if (verbose) print("BAD AIM!");
                        if (Time.time - firingPentity.gun.timeOfLastShowFire < functioningDist * 0.0004f)
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (verbose) print("GOOD AIM!");
                        if (Time.time - firingPentity.gun.timeOfLastShowFire < functioningDist * 0.0002f)
                        {
                            return;
                        }
                    }
                }
                else if (aimDot < -.1f && functioningDist > 100) //
                { // but if an enemy player is pointing AWAY from you and it's pretty close (100m) hide the fire anyway.
                    if (verbose) print("VERY close, but TERRIBLE shot!");
                    return;
                }
                else
                {
                    if (verbose) print("VERY CLOSE! Show Bullet! " + functioningDist);
                }
            }
            if (verbose)
            {
                print("RPCshowFire:" + firingPentity.name);
                db.line(firingPentity.gun.firePoint.position, _aimPos, 0.1f);
            }

            // called on EVERYONE's end (not server only) because client side gun plays audio and effects
            firingPentity.gun.showFire(_aimPos, dir);
        }
        else
        {
            if (verbose) print("RPCShowFIre:" + firingPentity.name + " ignoring distance:" + functioningDist);
        }
    }
	
	
	[NetworkRpc]
	void RPCdoDamage(int attackerNetworkId, int victimNetworkId, float dmg, Vector3 relativePos, PlayerEntity.InjuryCause injuryCause, NetworkMessageInfo info)
	{

		if (attackerNetworkId == victimNetworkId) return;
		Player attacker = g.getPlayerWithNetworkId(attackerNetworkId);
		Player victim = g.getPlayerWithNetworkId(victimNetworkId);

		// this should never happen anymore..
		if (!attacker || !victim)
		{
			UnityEngine.Debug.Log("Warning:  a Player is missing! -> " + attacker + "  ID:" + attackerNetworkId + "  [][][]  " + victim + "   ID:" + victimNetworkId);
			return;
		}
		
		PlayerEntity attackerEntity=attacker.curEntity;
		PlayerEntity victimEntity=victim.curEntity;

		if (!attackerEntity || !victimEntity)
		{
			UnityEngine.Debug.Log("Warning:  a PlayerEntity is missing! -> " + attackerEntity + ":" + victimEntity);
			return;
		}

		if (!victimEntity.isAlive) return;

		//Every body CLIENT SIDE AUTHENTICITY:
		if (g.hasClient && victim.isClient &&  g.client.isAlive)
		{
			    
			// prevent duplicate health deductions, using the message timestamp to order the damage
			if (g.client.recordDamageThisLife(attackerNetworkId, dmg, injuryCause, info.Timestamp) == false)
				return;

			victimEntity.addHealth(dmg, injuryCause);
			g.informDmg(dmg, victimEntity.tf.position + relativePos, victimEntity.rb.linearVelocity);

			mgProjectile projectileHit = attackerEntity.gun.curGunController ? attackerEntity.gun.curGunController.projectile : attackerEntity.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>();
			victimEntity.showDamageBlast(attackerEntity, projectileHit, victimEntity.tf.position + relativePos);

			// tell everyone the new health, as the damaged (authoritative) client
			NetworkView.SendRpc("RPCnewHealth", RpcTarget.All, g.client.networkId, victimEntity.health);

			if (victimEntity.health <= 0)
			{
				print(victimEntity.player.nickname + " Announcing MY Kill: " + victimEntity);
				NetworkView.SendRpc("RPCnewKill", RpcTarget.All, attacker.networkId, victim.networkId);
			}
		}
		else if (victim.isBot && victimEntity.isAlive && NetworkSession.IsMasterClient)   
		//BOTS ARE AUTHORITATIVE ON THE MASTER CLIENT
		{
			victimEntity.addHealth(dmg, injuryCause);
			NetworkView.SendRpc("RPCnewHealth", RpcTarget.All, victim.networkId, victimEntity.health);

			if (victimEntity.health <= 0)
			{
				print("Announcing New Bot Kill: " + victimEntity);
				NetworkView.SendRpc("RPCnewKill", RpcTarget.All, attacker.networkId, victim.networkId);
			}
		}

	}

	//This function is normally for a Gun or Launcher that hits a car/legacy but just the NetworkID here
	[NetworkRpc]
	void RPCdoDamage(int attackerNetworkId, int victimNetworkId, float dmg, Vector3 relativePos, NetworkMessageInfo info)
	{

		if (attackerNetworkId == victimNetworkId) return;
		Player attacker = g.getPlayerWithNetworkId(attackerNetworkId);
		Player victim = g.getPlayerWithNetworkId(victimNetworkId);

		// this should never happen anymore..
		if (!attacker || !victim)
		{
			UnityEngine.Debug.Log("Warning:  a Player is missing! -> " + attacker + "  ID:" + attackerNetworkId + "  [][][]  " + victim + "   ID:" + victimNetworkId);
			return;
		}

		PlayerEntity attackerEntity = attacker.curEntity;
		PlayerEntity victimEntity = victim.curEntity;

		if (!attackerEntity || !victimEntity)
		{
			UnityEngine.Debug.Log("Warning:  a PlayerEntity is missing! -> " + attackerEntity + ":" + victimEntity);
			return;
		}

		if (!victimEntity.isAlive) return;
		
		//Every body CLIENT SIDE AUTHENTICITY:
		if (g.hasClient && victim.isClient && g.client.isAlive)
		{
			
			// prevent duplicate health deductions, using the message timestamp to order the damage
			if (g.client.recordDamageThisLife(attackerNetworkId, dmg, PlayerEntity.InjuryCause.Projectile, info.Timestamp) == false)
				return;

			victimEntity.addHealth(dmg, PlayerEntity.InjuryCause.Projectile);
			g.informDmg(dmg, victimEntity.tf.position + relativePos, victimEntity.rb.linearVelocity);

			mgProjectile projectileHit = attackerEntity.gun.curGunController ? attackerEntity.gun.curGunController.projectile : attackerEntity.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>();
			victimEntity.showDamageBlast(attackerEntity, projectileHit, victimEntity.tf.position + relativePos);

			// tell everyone the new health, as the damaged (authoritative) client
			NetworkView.SendRpc("RPCnewHealth", RpcTarget.All, g.client.networkId, victimEntity.health);

			if (victimEntity.health <= 0)
			{
				NetworkView.SendRpc("RPCnewKill", RpcTarget.All, attacker.networkId, victim.networkId);
			}
		}
		else if (victim.isBot && victimEntity.isAlive && NetworkSession.IsMasterClient)   
		//BOTS ARE AUTHORITATIVE ON THE MASTER CLIENT
		{
			victimEntity.addHealth(dmg, PlayerEntity.InjuryCause.Projectile);
			NetworkView.SendRpc("RPCnewHealth", RpcTarget.All, victim.networkId, victimEntity.health);

			if (victimEntity.health <= 0)
			{
				print("Announcing New Bot Kill: " + victimEntity);
				NetworkView.SendRpc("RPCnewKill", RpcTarget.All, attacker.networkId, victim.networkId);
			}
		}
	}

	[NetworkRpc]
	void RPCselfDestruct(int networkId, string msg)
	{
		Player robotPlayer = g.getPlayerWithNetworkId(networkId);
		if (robotPlayer == null) 
		{ 
			return;		// a null case can occur if the robot dies before he is networkInstatiated on the client
		}

		msg = robotPlayer.nickname + " " + msg;
		if(g.gameState == GameState.Battle || g.gameState == GameState.Racing)
        {
		    g.inform(msg, 1f);
        }

		robotPlayer.curEntity.updateHealth(0f, PlayerEntity.InjuryCause.Suicide);
	}
	[NetworkRpc]
	void RPCnewKill(int carNetworkIdKiller, int carNetworkIdKilled)
	{
		Player playerKiller = g.getPlayerWithNetworkId(carNetworkIdKiller);
		Player playerKilled = g.getPlayerWithNetworkId(carNetworkIdKilled);

		if (!playerKiller || !playerKilled)
		{
			print("RPCnewKiller:"+carNetworkIdKiller+" KILLED:"+carNetworkIdKilled);
			UnityEngine.Debug.Log("RPCnewKill:Warning:  a car is missing! -> playerKiller=" + playerKiller);
			UnityEngine.Debug.Log("RPCnewKill:Warning:  a car is missing! -> playerKilled=" + playerKilled);
			return;
		}



		PlayerEntity pentityKiller=playerKiller.curEntity;
		PlayerEntity pentityKilled=playerKilled.curEntity;

		pentityKiller.player.killsWon ++;
		if (playerKiller==g.client) g.gameManager.setMyCustomProp ("killsWon", g.client.killsWon.ToString());
		
		g.addTeamKill(playerKiller.teamNameEnum);


		// Check to see if my team did the killing so that I get XP!
		if (g.hasClient && pentityKiller.player.teamName == g.client.teamName)
		{
			int killXP=pentityKilled.getXPEarnedForKill(pentityKiller);
			if (killXP > 0)
			{
				g.client.addXPearned(killXP);

				// write the new xp to screen
				string lbl="Kill";
				if (!pentityKiller.player.isClient) lbl="Assist"; // this is a little backwards from the corresponding projectileHit logic block.. this is the only one that counts all kills (not just the killer)
				g.gameManager.informXPEarned(Mathf.FloorToInt(killXP * Game.xpCoef), lbl); 
			}
		}


		// wipe the damageTracker so that multiple explosions from a single soldier death can accrue damage, but after that the next soldier will be fresh
		pentityKilled.player.dmgLocalPlayerCaused = 0;
		pentityKilled.player.secsSinceKilled=0;
		pentityKilled.player.killedHoldingFlag = false; // reset this on new life




		string wasOrWere = "was";
		if (pentityKilled.player.nickname == "You") wasOrWere = "were";
		string msg = pentityKilled.player.nickname + " " + wasOrWere + " killed by " + pentityKiller.player.nickname + "!";
		if (g.gameState == GameState.Battle) g.inform(msg, 2f);

		if (pentityKilled.player.soldier && pentityKilled.player.drivingCar == pentityKilled)
		{
			pentityKilled.updateHealth(0, PlayerEntity.InjuryCause.CarExplosion);
		}
	}
	[NetworkRpc]
	void RPCnewHealth(int playerNetworkId, float newHealth)
	{
		Player playerRPC = g.getPlayerWithNetworkId(playerNetworkId);
		if (playerRPC == null)
        {
			UnityEngine.Debug.Log("RPCnewHealth:Warning:  a player is missing! -> " + playerRPC);
			return;
        }


		// updating health also sets health state, so only do this for players other than the local client
		if (!g.hasClient || !playerRPC.isClient)
		{
			if(playerRPC.drivingCar != null)
			{
				playerRPC.drivingCar.updateHealth(newHealth, PlayerEntity.InjuryCause.Projectile);
			}
			else
			{
				playerRPC.curEntity.updateHealth(newHealth, PlayerEntity.InjuryCause.Projectile);
			}
		}
	}


	public void goalWon()
	{
		NetworkView.SendRpc("RPCGoalWon", RpcTarget.Others, g.client.networkId, SoccarBall.s.tf.position);
		g.client.goalsWon ++;
		g.gameManager.setMyCustomProp ("goalsWon", g.client.goalsWon.ToString());
		g.addTeamGoal(g.client.teamNameEnum, g.client);

		var opponents = g.getTeamEnemies(g.client).Length;
		if (opponents > 0)
		{
			int earnedXP=Mathf.FloorToInt(GameData.s.settings.xpEarnedForGoal * (opponents+1));
			earnedXP=Mathf.RoundToInt(earnedXP*GameData.s.settings.earnXPcoef);
			// cut xp earned if bots in room
			if(BotManager.s && BotManager.s.bots.Count > 0)
			{
				earnedXP=Mathf.RoundToInt(earnedXP*.1f);
			}
			g.client.addXPearned(earnedXP);
			g.gameManager.informXPEarned(Mathf.FloorToInt(earnedXP * Game.xpCoef), "Goal"); 
		}
	}
	public void goalLose()
	{
		g.addTeamGoal(g.client.enemyTeamNameEnum, null);
		NetworkView.SendRpc("RPCGoalLose", RpcTarget.Others, g.client.networkId, SoccarBall.s.tf.position);
	}
	[NetworkRpc]
	void RPCGoalLose(int networkId, Vector3 goalPos)
    {
		var player = g.getPlayerWithNetworkId(networkId);
		print("RPCGoalLose");
		if (!player)
		{
			UnityEngine.Debug.Log("RPCGoalLose:Warning:  a car is missing: " + networkId);

			// do this if you don't have the inGoalMode set YET but you still need it set for predicting the ball's reset.. you do this because the ball could
			// still be rolling after a goal..
			if (!SoccarBall.s.inGoalMode)
			{
				SoccarBall.s.hitClosestGoal();
			}
			return;
		}
	
		SoccarBall.s.hitGoal((player.teamNameEnum == TeamName.Red) ? TeamName.Red : TeamName.Blue, goalPos);
		g.addTeamGoal(player.enemyTeamNameEnum, null);
	}
	[NetworkRpc]
	void RPCGoalWon(int networkId, Vector3 goalPos)
    {

		var player = g.getPlayerWithNetworkId(networkId);
		print("RPCGoalWon");
		
		if (!player)
		{
			UnityEngine.Debug.Log("RPCGoalWon:Warning:  a car is missing: " + networkId);

			// do this if you don't have the inGoalMode set YET but you still need it set for predicting the ball's reset.. you do this because the ball could
			// still be rolling after a goal..
			if(!SoccarBall.s.inGoalMode)
            {
				SoccarBall.s.hitClosestGoal();
			}
			return;
		}

		SoccarBall.s.assignToucher(player);
		print("SoccarBall.s.inGoalMode="+SoccarBall.s.inGoalMode);
		if (!SoccarBall.s.inGoalMode)
		{
			print("playerStriker.teamNameEnum: "+player.teamNameEnum);

			SoccarBall.s.hitGoal((player.teamNameEnum == TeamName.Red) ? TeamName.Blue : TeamName.Red, goalPos);
		}

        player.goalsWon++;
        g.addTeamGoal(player.teamNameEnum, player);
	}


	public void touchBall(Vector3 vel, Vector3 angVel, Vector3 pos)
	{
		NetworkView.SendRpc("RPCTouchBall", RpcTarget.Others, g.client.networkId, vel, angVel, pos);
	}
	double prevTouchBallTime=0;
	[NetworkRpc]
	void RPCTouchBall(int networkId, Vector3 vel, Vector3 angVel, Vector3 pos, NetworkMessageInfo info)
    {
		if (prevTouchBallTime > info.Timestamp) return; // ignore because a more recent touch has been made.
		prevTouchBallTime = info.Timestamp;

		Player player = g.getPlayerWithNetworkId(networkId);
		
		if (!player)
		{
			UnityEngine.Debug.Log("RPC:Warning:  a car is missing: " + networkId);
			return;
		}

		SoccarBall.s.assignToucher(player);
		float secsLate = (float)(NetworkSession.Time - info.Timestamp);
		SoccarBall.s.updatePhysics(vel, angVel, pos, secsLate);
	}
	double prevMasterTouchTime=0;
	[NetworkRpc]
	void RPCUpdateBallAccordingToMasterToucher(Vector3 vel, Vector3 angVel, Vector3 pos, NetworkMessageInfo info)
	{
		if (prevMasterTouchTime > info.Timestamp)
		{
			db.p("OOPS!  This message is old:  " + (prevMasterTouchTime - info.Timestamp));
			return; // ignore because a more recent touch has been made by MasterClient
		}
		prevMasterTouchTime = info.Timestamp;
		float secsLate = (float)(NetworkSession.Time - info.Timestamp);
		SoccarBall.s.updatePhysics(vel, angVel, pos, secsLate);
	}

	// send this instruction to the MasterClient only.. so he can rule who is inserted and when
	// after the MasterClient is sure the player has the driveable, it sends out the instruction to the other players to insert the car
	[NetworkRpc]
	void RPCenterCar(int _netID, int _playerViewID)
    {
		print("EnterCar Step 2 - 1/2");

		if (CarManager.s.insertPlayer(_netID, _playerViewID))
		{
            print(">>>>>>>>>>>>>>>>>>>> SUCCESS!!!");
            print("EnterCar Step 2 - 2/2 MasterClient:RPCenterCar:netID=" + _netID + "  _playerViewID=" + _playerViewID);
            NetworkView.SendRpc("RPCmasterInsertPlayer", RpcTarget.Others, _netID, _playerViewID);
        } else
        {
            print(">>>>>>>>>>>>>>>>>>>> FAILURE!!!");
        }
    }
	[NetworkRpc]
	void RPCmasterInsertPlayer(int _netID, int _playerViewID)
    {
		print("RPCmasterInsertPlayer:" + _netID + ":" + _playerViewID);

		// I know I was already driving...
		if (g.hasClient && _playerViewID != g.client.networkId && g.client.drivingCar != null && g.client.drivingCar.netID == _netID)
		{
			print("PROBLEM!  Another player has got to the car we are driving FIRST!  EJECT!!");
			g.client.soldier.driver.clientExitCar(false);
		}


        CarManager.s.insertPlayer(_netID, _playerViewID);

    }
	[NetworkRpc]
	void RPCexitCar(int _netID, int _playerViewID, bool carIsExploding)
    {



        if(CarManager.s.exitPlayer(_netID, _playerViewID, carIsExploding))
        {
			print("MasterClient:RPCexitCar:netID=" + _netID + "  _playerViewID=" + _playerViewID);
            NetworkView.SendRpc("RPCmasterExitPlayer", RpcTarget.Others, _netID, _playerViewID, carIsExploding);
        }
    }
	[NetworkRpc]
	void RPCmasterExitPlayer(int _netID, int _playerViewID, bool carIsExploding)
    {
		print("RPCmasterExitPlayer:" + _netID + ":" + _playerViewID + ":" + carIsExploding);
		CarManager.s.exitPlayer(_netID, _playerViewID, carIsExploding);
	}

	[NetworkRpc]
	void ReceiveProtectedChatMessage(string text, string login, string ip, NetworkMessageInfo info)
	{
		if (phpLogin.blockedLogins.Contains(login))
		{
			print("Login blocked");
			return; 
		}
		mgChat.s.AddMessage(text);
	}

	public override void OnNetworkSerialize(NetworkStream stream, NetworkMessageInfo info)
    {
		if (GameData.s.settings.isSoccarGame && SoccarBall.s.inGoalMode && !player.isClient)
		{
			player.drivingCar.rb.linearVelocity = Vector3.zero;
			player.drivingCar.rb.angularVelocity = Vector3.zero;
			return;
		}
		if (stream.IsWriting)
		{
			if(player.isInCar == true)
			{
				mgCar car = player.drivingCar;
				stream.SendNext(car.tf.position);
				stream.SendNext(car.tf.rotation);
				stream.SendNext(car.rb.angularVelocity);
				stream.SendNext(car.rb.linearVelocity);
				stream.SendNext(car.gun.aimPos);
				stream.SendNext(car.throttle);
				stream.SendNext(car.engineThrottle);
				stream.SendNext(car.steer);
				stream.SendNext(car.turboActive);
				if (GameManager.s.isRecording)
				{
					State state=new State();
					state.time=NetworkSession.ServerTimestamp;
					state.pos=car.tf.position.ToVec3();
					state.rot=car.tf.eulerAngles.ToVec3();
					state.vel=car.rb.linearVelocity.ToVec3();
					state.angVel=car.rb.angularVelocity.ToVec3();
					state.aimPos=car.gun.aimPos.ToVec3();
					state.throttle=car.throttle;
					state.engineThrottle=car.engineThrottle;
					state.steer=car.steer;
					state.turboActive=car.turboActive;
					recPlayer.addState(state);
				}
			}
			else
            {
				stream.SendNext(player.curEntity.tf.position);
				stream.SendNext(player.curEntity.tf.rotation);
				stream.SendNext(player.curEntity.rb.angularVelocity);
				stream.SendNext(player.curEntity.rb.linearVelocity);
				stream.SendNext(player.curEntity.gun.aimPos);


				stream.SendNext(player.soldier.controller.inputVertical);
				stream.SendNext(player.soldier.controller.inputSideways);
				stream.SendNext(player.soldier.controller.inputIsSprinting);
				stream.SendNext(player.soldier.controller.inputIsJumping);
				stream.SendNext(player.soldier.controller.inputIsCrouching);
            }


		}
		else
		{
			hasReceivedNetState = true;

			correctPlayerPos = (Vector3)stream.ReceiveNext();
			correctPlayerRot = (Quaternion)stream.ReceiveNext();
            correctPlayerAngularVel = (Vector3)stream.ReceiveNext();
            correctPlayerVel = (Vector3)stream.ReceiveNext();
            correctAimPos = (Vector3)stream.ReceiveNext();

            if (player.isInCar == true)
			{
				correctThrottle = (float)stream.ReceiveNext();
				correctEngineThrottle = (float)stream.ReceiveNext();
				correctSteer = (float)stream.ReceiveNext();
				correctTurboActive = (bool)stream.ReceiveNext();
			}
			else
			{
				correctInputVertical = (float)stream.ReceiveNext();
				correctInputSideways = (float)stream.ReceiveNext();
				correctInputIsSprinting = (bool)stream.ReceiveNext();
				correctInputIsJumping = (bool)stream.ReceiveNext();
				correctInputIsCrouching = (bool)stream.ReceiveNext();

			}

			// Add the state to recorded data
			if (GameManager.s.isRecording)
			{
				State state = new State();
				state.time = NetworkSession.ServerTimestamp;
				state.pos = correctPlayerPos.ToVec3();
				state.rot = correctPlayerRot.eulerAngles.ToVec3();
				state.vel = correctPlayerVel.ToVec3();
				state.angVel = correctPlayerAngularVel.ToVec3();
				state.aimPos = correctAimPos.ToVec3();
				state.throttle = correctThrottle;
				state.engineThrottle = correctEngineThrottle;
				state.steer = correctSteer;
				state.turboActive = correctTurboActive;
				recPlayer.addState(state);
			}


			updateNetPlayer();
		}
    }
	void updateNetPlayer()
	{
		if (Game.isSinglePlayer) return;
		if (player.isBot) return;

		if (NetworkView == null) return;

		if (NetworkView.IsMine) return;

		if (player.isInCar && !player.drivingCar.isAlive)
		{
			correctPlayerPos = Vector3.down * 1000f;
		}

		player.curEntity.gun.aimPos = correctAimPos;

		// update the timeOfLastActivity when necessary for AFK players
		if (correctSteer != 0 || correctThrottle != 0) { player.timeOfLastActivity = Time.time; }

		if (player.isInCar)
		{
			mgCar car = player.drivingCar;
			// This is necessary otherwise players attached to cars jitter in place
			if (!car.rb.isKinematic)
			{
				car.rb.linearVelocity = correctPlayerVel;
				car.rb.angularVelocity = correctPlayerAngularVel;
			}

			car.throttle = correctThrottle;
			car.engineThrottle = correctEngineThrottle;
			car.muTurboActive = correctTurboActive;
			car.steer = correctSteer;
		}
		else
		{
			// only apply physics once the entity is no longer kinematic
			if (!player.curEntity.rb.isKinematic)
			{
				player.curEntity.rb.linearVelocity = correctPlayerVel;
				player.curEntity.rb.angularVelocity = correctPlayerAngularVel;
				player.soldier.controller.inputVertical = correctInputVertical;
				player.soldier.controller.inputSideways = correctInputSideways;
				player.soldier.controller.inputIsSprinting = correctInputIsSprinting;
				player.soldier.controller.inputIsJumping = correctInputIsJumping;
				player.soldier.controller.inputIsCrouching = correctInputIsCrouching;
			}
		}
	}
	private void FixedUpdate()
    {
		if (player.isClient) return;
		if (player.isBot) return;

		if (!hasReceivedNetState) return;
		PlayerEntity pentity = player.curEntity;

		if (pentity == null || pentity.tf == null) return;

		float lerpCoefRate;

		if (Vector3.Distance(pentity.tf.position, correctPlayerPos) < GameData.s.settings.teleportPosThreshold)
		{
			float t;

			if (player.isInCar)
			{
				lerpCoefRate = carLerpRate;
			}
			else
			{
				lerpCoefRate = soldierLerpRate;
			}


			t = Time.fixedDeltaTime * lerpCoefRate;

			pentity.tf.position = Vector3.Lerp(pentity.tf.position, correctPlayerPos, t);
		}
		else
		{
			pentity.tf.position = correctPlayerPos;
		}
		pentity.tf.rotation = Quaternion.Lerp(pentity.tf.rotation, correctPlayerRot, Time.fixedDeltaTime * 2.0f);
	}







}

}
