/*
 * Prints each network State received for its Player to the debug console and keeps it in a list
 * while isRecording is set. It also draws a debug line from the gun's fire point to the aim
 * position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor {
	[RequireComponent(typeof(Player))]
	public class RecPlayer : MonoBehaviour {
		Player player;
		int prevFrame;
		
		void Awake() {
			player = GetComponent<Player>();
		}

		List<State> states = new List<State>();
		bool isRecording;
		
		public void addState(State state) {
			if(isRecording) {
				states.Add(state);
			}
			
			// The console is cleared on the first state of each new game frame, so it shows only
			// the current frame's states.
			if(Game.s.cFrame != prevFrame) {
				Admin.s.clearConsole();
				prevFrame = Game.s.cFrame;
			}

			Vector3 pos = state.pos.ToVector3();
			Vector3 aimPos = state.aimPos.ToVector3();
			// Only magnitudes of velocity and angular velocity are logged, not their directions.
			Vector3 vel = state.vel.ToVector3();

			db.log("===========" + player.nickname + "==============");
			db.log("time: " + state.time);
			db.log("pos: " + pos);
			db.log("vel: " + vel.magnitude);
			db.log("angVel: " + state.angVel.ToVector3().magnitude);
			db.log("aimPos: " + aimPos);
			db.lineFollow(player.networkId, player.curEntity.gun.firePoint.position, aimPos, 0.1f);
			db.log("throttle: " + state.throttle);
			db.log("engineThrottle: " + state.engineThrottle);
			db.log("steer: " + state.steer);
			db.log("turboActive: " + state.turboActive);

		}
	}
}
