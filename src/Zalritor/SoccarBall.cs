/*
 * Runs the single match ball of a car-soccer mode. It detects goal-line crossings, tracks who last
 * touched the ball on each team and keeps the ball's motion in step with networked players.
 * FixedUpdate runs physics only in the Battle state and otherwise locks the ball at its spawn
 * point. A goal sets inGoalMode, raises onGoal, credits a scorer, locks the ball and schedules
 * resetGoalRound after scoreTimeDur seconds. That reset unlocks the ball, clears touch records,
 * restarts cars and raises onNextRound. Remote state from updatePhysics is blended in by
 * FixedUpdate, and the room property "SoccarBallToucher" decides which client broadcasts the
 * ball's state.
 */
using UnityEngine;
using System;
using Zalritor.Net;



namespace Zalritor {
[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(SphereCollider))]
public class SoccarBall : MonoBehaviour {

	/// <summary>
	/// Assigned in Awake, so the most recently awakened ball is the one other code reaches.
	/// </summary>
	public static SoccarBall s;
	public event Action onGoal = delegate {};
	public event Action onNextRound = delegate {};
	public GameObject[] explodePrefabs;
	public AudioClip[] bounceSounds;
	AudioSource asrc;

	/// <summary>
	/// Seconds between a goal and the Invoke of resetGoalRound.
	/// </summary>
	public float scoreTimeDur = 5;

	/// <summary>
	/// Absolute z of both goal lines: FixedUpdate scores for Red at z &lt;= -goalZ and for Blue at
	/// z &gt;= goalZ.
	/// </summary>
	public float goalZ = 209;

	/// <summary>
	/// Per-second blend rate toward updatePos; with lerpRate 1 and a fixedDeltaTime of 0.02, each
	/// physics step closes 2% of the remaining gap.
	/// </summary>
	public float lerpRate = 1;

	public Transform tf {
		get;
		private set;
	}



	/// <summary>
	/// The position passed to hitGoal, or the ball's own position when none was given.
	/// </summary>
	public Vector3 hitGoalPos {
		get;
		private set;
	}
	float hitGoalTime;

	/// <summary>
	/// Contact point of the first obstacle predictBall finds; it keeps its old value when a
	/// prediction hits nothing.
	/// </summary>
	public Vector3 futureBouncePos {
		get;
		private set;
	}

	#region teamManagement

	/// <summary>
	/// Per-team last toucher; hitGoal credits the opposing team's record, so a ball in Red's goal
	/// credits Blue's last toucher.
	/// </summary>
	Player lastTouchedByRed;
	Player lastTouchedByBlue;

	public Player lastTouchedBy {
		get;
		set;
	}
		
	#endregion

	public Rigidbody rb {
		get;
		private set;
	}


	public SphereCollider col {
		get;
		private set;
	}




	public bool inGoalMode {
		get;
		private set;
	}

	/// <summary>
	/// Caches components and records the spawn point that lockBall and resetGoalRound return the
	/// ball to.
	/// </summary>
	void Awake(){
		s = this;

		asrc = GetComponent<AudioSource>();

		rb = GetComponent<Rigidbody>();
		tf = transform;
		col = GetComponent<SphereCollider>();
		startPos = tf.position;

	}

	/// <summary>
	/// Chooses the goal by half-field: z of exactly 0 counts as Blue's side.
	/// </summary>
	public void hitClosestGoal(){
		if(tf.position.z>=0)
			hitGoal(TeamName.Blue);
		else
		hitGoal(TeamName.Red);
	}

	Vector3 startPos;

	/// <summary>
	/// Returns early during Results or while a goal is pending, so a ball still past the line on
	/// later steps scores only once until resetGoalRound clears inGoalMode.
	/// </summary>
	public void hitGoal(TeamName goalColor, Vector3? goalPos = null){

		print("hitGoal: " + goalColor.ToString());
		print("Game.s.gameState="+Game.s.gameState);
		if(Game.s.gameState == GameState.Results)
			return;
		print("inGoalMode="+inGoalMode);

		if(inGoalMode)
			return;


		if(!goalPos.HasValue)
			goalPos = tf.position;
		hitGoalPos = goalPos.Value;
		inGoalMode = true;

		startInvokeResetGoalRound();

		onGoal();

		hitGoalTime = Time.time;

		print("EXPLODE!  hitGoal: " + goalColor.ToString());
		Instantiate(explodePrefabs[0], tf.position, Quaternion.identity);
		// Single player only changes the game state, with no scorer lookup.
		if(Game.isSinglePlayer){
			Game.s.startGameState(GameState.GoalWon);
		}
		else{
			Player scorer = goalColor==TeamName.Red? lastTouchedByBlue : lastTouchedByRed;
			if(scorer && scorer.isBot){
				BotManager.s.goalWon(scorer.curEntity);
			}
			else if(BotManager.s.isActive && scorer==null){
				Game.s.addTeamGoal(Game.s.client.teamNameEnum);
			}
			else if(scorer==null || scorer != null && !scorer.isClient)
			{
				// Reached when the scorer is absent or is a remote non-bot player; the local
				// client is told it lost only if it made the last touch.
				if(lastTouchedBy && lastTouchedBy.isClient){
					Game.s.client.netPlayer.goalLose();
				}
			}
			// Client touched it and scored
			else if(scorer && scorer.isClient){
				Game.s.client.netPlayer.goalWon();
			}
		}

		// Leaves the ball kinematic at spawn; FixedUpdate keeps it locked outside Battle.
		lockBall();
	}

	/// <summary>
	/// Writes both the transform and the Rigidbody position so the two agree straight away.
	/// </summary>
	void lockBall(){
		rb.linearVelocity=Vector3.zero;
		tf.position = startPos;
		rb.position = tf.position;
		rb.isKinematic=true;

	}

	/// <summary>
	/// Counts resets; the countdown below is skipped on the first reset of a multiplayer room
	/// holding more than one player.
	/// </summary>
	int cRound;

	/// <summary>
	/// The flag makes repeated calls schedule a single pending reset; resetGoalRound clears it when
	/// it runs.
	/// </summary>
	public void startInvokeResetGoalRound(){
		if(!invokingResetGoalRound){
			invokingResetGoalRound=true;
			print("invokingResetGoalRound in: "+scoreTimeDur+" secs");
			Invoke("resetGoalRound",scoreTimeDur);
		}
		else{
			print("Already invokingResetGoalRound");
		}
	}
	bool invokingResetGoalRound;

	/// <summary>
	/// Unlike lockBall, this also clears angular velocity and makes the ball dynamic again before
	/// cars restart and onNextRound fires.
	/// </summary>
	public void resetGoalRound(){
		cRound++;
		print("SoccarBall: resetGoalRound! "+cRound);
		invokingResetGoalRound=false;
		inGoalMode=false;
		rb.isKinematic=false;
		tf.position = startPos;
		rb.linearVelocity=Vector3.zero;
		rb.angularVelocity=Vector3.zero;

		lastTouchedBy=null;
		lastTouchedByBlue=null;
		lastTouchedByRed=null;

		// Cars, including every bot's, restart only when a local client exists.
		if(Game.s.hasClient){
			Game.s.client.drivingCar.beginNextSoccarRound();
			foreach(var bot in BotManager.s.bots){
				bot.drivingCar.beginNextSoccarRound();
			}
		}
		print("Game.s.otherPlayers.Count = "+Game.s.otherPlayers.Count);
		if(cRound>1 || Game.isSinglePlayer || 
			NetworkSession.Room!=null && NetworkSession.Room.PlayerCount==1)
			GameManager.s.startCountdownToNextCarRound();

		onNextRound();
	}





	/// <summary>
	/// Volume and clip scale with impact speed: at a relative speed of 50, forceRat is 0.5, so with
	/// 5 clips index round(4*0.5)=2 plays at volume 0.5. Below 20, no sound plays.
	/// </summary>
	void OnCollisionExit(Collision collision) {
		if(BotManager.s.isActive){
			predictBall(5,4);

		}
		var rb = collision.rigidbody;
		float forceRat = Mathf.Clamp01(collision.relativeVelocity.magnitude/100);
		if(forceRat>=.2){
			int clipInd = Mathf.RoundToInt((bounceSounds.Length-1)*forceRat);
			asrc.PlayOneShot(bounceSounds[clipInd],forceRat);
		}


		// Only hits from bodies with a Rigidbody count as touches; clients report and sync, while
		// bots only record.
		if(rb){
			Player touchedBy = null;
			touchedBy = rb.GetComponent<PlayerEntity>().player;
			if(touchedBy.isClient)
			{	
				lastTouchedBy=touchedBy;

				reportClientTouch();

			}
			else if(touchedBy.isBot){
				reportBotTouch(touchedBy);
			}
		}


	}
	public void reportBotTouch(Player bot){
		assignToucher(bot);
	}
	public void clientBulletHit(){
		reportClientTouch();
	}
	/// <summary>
	/// The time stamp makes updatePhysics ignore remote state for one second after a local hit.
	/// </summary>
	public void reportClientTouch(){
		timeOfClientTouchReport=Time.time;
		assignToucher(Game.s.client);
		if(Game.isMultiplayer)
			Game.s.client.netPlayer.touchBall(rb.linearVelocity,
			                                      rb.angularVelocity,
			                                      rb.position);
	}

	bool lastTouchedByBot;

	/// <summary>
	/// Players on neither Red nor Blue update only lastTouchedBy; the master client writes the room
	/// property only when it already exists.
	/// </summary>
	public void assignToucher(Player touchedBy){
		lastTouchedBy=touchedBy;
		if(touchedBy.teamNameEnum==TeamName.Red) {
			lastTouchedByRed = touchedBy;
		} else if(touchedBy.teamNameEnum==TeamName.Blue) {
			lastTouchedByBlue = touchedBy;
		}

		// Gates the room-property check in FixedUpdate.
		lastTouchedByBot = lastTouchedBy.isBot;
		if(NetworkSession.IsMasterClient && NetworkSession.Room.CustomProperties["SoccarBallToucher"]!=null)
			GameManager.s.setMyRoomProp("SoccarBallToucher",
			                            touchedBy.networkId);

	}



	/// <summary>
	/// Steps a gravity-plus-linear-damping model in chunks of skipFrames physics steps and stops at
	/// the first sphere-cast hit. With fixedDeltaTime 0.02 and skipFrames 4, the step is 0.08 s, so
	/// projectTime 4 gives 50 steps.
	/// </summary>
	Vector3 predictBall(float projectTime, int skipFrames=4) {
		
		
		float stepSize = Time.fixedDeltaTime*skipFrames;
		// When the time is shorter than half a step, no prediction is made.
		if (projectTime < (stepSize/2f)) {
			db.p("projectTime is not greater than stepSize/2 : "+(stepSize/2f));
			return rb.position;
		}
		int steps = Mathf.RoundToInt(projectTime / stepSize);
		Vector3 pos = rb.position;
		Vector3 prevPos = pos;
		Vector3 velocity = rb.linearVelocity;
		float drag = rb.linearDamping;
		float curStepTime = 0;
		for (int i = 0; i < steps; ++i) {
			velocity += Physics.gravity * stepSize;
			// Approximates damping: with drag 0.5 and a 0.08 s step, velocity shrinks by 4% each
			// step.
			velocity *= (1f - stepSize * drag);
			pos += velocity * stepSize;
			
			if (pos.y < col.radius){
				pos = pos.newY(col.radius);
			}
			
			float curRayLen = (prevPos - pos).magnitude;

			RaycastHit curHit;
			int mask = (1 << LayerMask.NameToLayer("Ground")) | (1 << LayerMask.NameToLayer("Default"));
			if(Physics.SphereCast (new Ray(prevPos, 
			                             (pos-prevPos).normalized), 
			                       col.radius, 
			                       out curHit, 
			                       curRayLen,
			                       mask))
			{
				velocity = Vector3.Reflect(velocity, curHit.normal);
				futureBouncePos = curHit.point;
				break;
			}
			
			curStepTime += stepSize;
			prevPos = pos;
			
		}

		return pos;
	}


	// if projecting, dragged below ground, shoot up above it
	void stayAboveGround(){
		if(rb.position.y<col.radius)
			rb.position = rb.position.newY(col.radius);
		
		
	}



	float timeOfClientTouchReport;




	/// <summary>
	/// Outside Battle the ball is locked. Otherwise velocities are applied at once and the position
	/// is handed to FixedUpdate to blend.
	/// </summary>
	public void updatePhysics(Vector3 vel, Vector3 angVel, Vector3 pos, float latency){
		if(Game.s.gameState == GameState.Battle)
			rb.isKinematic=false;
		else{
			lockBall();
			return;
		}
		if(Time.time - timeOfClientTouchReport < 1){
			updatePos = Vector3.zero;
			return;
		}

		rb.linearVelocity=vel;
		rb.angularVelocity=angVel;
		updatePos=pos;



	}
	/// <summary>
	/// Vector3.zero means no pending target position.
	/// </summary>
	Vector3 updatePos=Vector3.zero;


	int cFixedUpdate;

	void FixedUpdate() {
		if(Game.s.gameState == GameState.Battle)
			rb.isKinematic=false;
		else{
			lockBall();
			return;
		}

		cFixedUpdate++;

		if(updatePos!=Vector3.zero){
			// Gaps over 100 units snap to the target; smaller gaps are lerped, and the target
			// keeps pulling until it is replaced.
			if((updatePos - rb.position).magnitude > 100){
				db.p("forcing pos");
				rb.position = updatePos;
			}
			else
				rb.position = Vector3.Lerp(rb.position,
				                            updatePos,
				                            lerpRate*Time.fixedDeltaTime);



		}



		// Every tenth step, if the last touch was not by a bot: when the room toucher is this
		// client, it drops its target and broadcasts its own state to all; otherwise it adopts
		// that player as the toucher.
		if(!lastTouchedByBot){
			if(cFixedUpdate%10==0 && NetworkSession.Room!=null && NetworkSession.Room.CustomProperties["SoccarBallToucher"]!=null){
				int toucherNetworkId = (int)NetworkSession.Room.CustomProperties["SoccarBallToucher"];
				if(toucherNetworkId!=0){
					
					if(toucherNetworkId == Game.s.client.networkId){
						updatePos = Vector3.zero;
						Game.s.client.netPlayer.NetworkView.SendRpc("RPCUpdateBallAccordingToMasterToucher", RpcTarget.All,
						                         rb.linearVelocity, rb.angularVelocity,rb.position);
					}
					else{
						var tPlayer = Game.s.getPlayerWithNetworkId(toucherNetworkId);
						if(tPlayer == null){
							db.p("toucherNetworkId doesn't exist:"+toucherNetworkId);
						}
						else{
							if(tPlayer!=lastTouchedBy){
								assignToucher(tPlayer);
							}
						}
					}
					
				}
				
			}
		}



		stayAboveGround();
		// Every eighth step, casts from (0,1,0) toward the ball against Ground. A hit means ground
		// lies in between, so the ball is pulled back to one radius from the hit point, on the
		// side facing that origin.
		if(cFixedUpdate%8==0){
			RaycastHit hit;
			Vector3 abovePos = Vector3.up;
			if(Physics.Raycast(abovePos, tf.position-abovePos,
			                   out hit, 
			                   (tf.position-abovePos).magnitude, 
			                   1 << LayerMask.NameToLayer("Ground"))){
				tf.position = hit.point + (abovePos-tf.position).normalized * col.radius;

				db.p("Out of bounds!  Hit: "+hit.collider.gameObject.name);
			}

		}



		// A ball last touched by a remote player does not trigger a goal here.
		if(tf.position.z<=-goalZ){
			if(lastTouchedBy==null || lastTouchedBy.isBot || lastTouchedBy.isClient)
				hitGoal(TeamName.Red);
		}
		else if(tf.position.z>=goalZ){
			
			if(lastTouchedBy==null || lastTouchedBy.isBot || lastTouchedBy.isClient)
				hitGoal(TeamName.Blue);
		}

	}


}//class SoccarBall
  
}//namespace
