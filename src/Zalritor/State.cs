using Zalritor.Net.Colyseus.Wire;

namespace Zalritor {
	/// <summary>
	/// One recorded network state of a player (see RecPlayer), its vectors in wire form.
	/// </summary>
	public class State {
		public int time;
		public Vec3 pos;
		public Vec3 rot;
		public Vec3 vel;
		public Vec3 angVel;
		public Vec3 aimPos;
		public float throttle;
		public float engineThrottle;
		public float steer;
		public bool turboActive;
	}
}
