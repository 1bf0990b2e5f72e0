using System.Diagnostics;
using Zalritor;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Debug output: print and log lines (log also goes to the developer console), lines drawn in
/// the scene view, and a simple stopwatch.
/// </summary>
public static class db {
	static readonly Stopwatch bench = new Stopwatch();

	public static void p(object msg) {
		Debug.Log(msg);
	}

	public static void log(object msg) {
		Debug.Log(msg);
		if (Admin.s != null) Admin.s.addLine(msg + "");
	}

	public static void line(Vector3 from, Vector3 to, float duration) {
		Debug.DrawLine(from, to, UnityEngine.Color.red, duration);
	}

	/// <summary>
	/// A line tagged with an id (such as a player's network id), drawn in that id's colour.
	/// </summary>
	public static void lineFollow(int id, Vector3 from, Vector3 to, float duration) {
		UnityEngine.Color color = new UnityEngine.Color((id * 37 % 256) / 255f, (id * 101 % 256) / 255f, (id * 197 % 256) / 255f);
		Debug.DrawLine(from, to, color, duration);
	}

	public static void benchStart() {
		bench.Restart();
	}

	public static void benchStop(string label) {
		bench.Stop();
		Debug.Log("bench " + label + ": " + bench.Elapsed.TotalMilliseconds.ToString("F2") + " ms");
	}
}
