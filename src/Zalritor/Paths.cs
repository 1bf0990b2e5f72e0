/*
 * Holds the track path as a list of position and rotation points. Awake registers the instance as
 * Paths.s and Game.s.paths and starts an empty list, which addPoint fills. showPaths drops a
 * primitive sphere at each point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor {
    [System.Serializable]
	public struct Point {
		public Vector3      position;
		public Quaternion   rotation;

		public Point(Vector3 pos, Quaternion rot) {
			position = pos;
			rotation = rot;
		}
	}

	public class Paths : MonoBehaviour {
		public static Paths s;
		public List<Point> points;

		void Awake () {
			s = this;
			Game.s.paths = this;

			points = new List<Point>();

		}

		public void showPaths(){
			foreach (Point point in points){
				GameObject.CreatePrimitive(PrimitiveType.Sphere).transform.position = point.position;
			}
		}
		
		public void addPoint(Vector3 pos, Quaternion rot){
			points.Add(new Point(pos, rot));
		}
		
	}
}
