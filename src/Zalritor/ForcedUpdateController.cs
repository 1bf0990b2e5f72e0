using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Zalritor
{
	/// <summary>
	/// Hands a required update to the updater installed beside the game: downloads the update zip,
	/// checks its SHA-256, starts the updater with --pid --zip --install --exe --sha and quits so
	/// the updater can replace the files and relaunch the game.
	/// </summary>
	public class ForcedUpdateController : MonoBehaviour
	{
		/// <summary>The updater program's file name in the install folder.</summary>
		public static string UpdaterFileName => RuntimeInformation.IsOSPlatform (OSPlatform.Windows) ? "updater.exe" : "updater";

		/// <summary>The folder the game runs from, which the update is applied over (a test may point it at a scratch install).</summary>
		public static string InstallDir = AppContext.BaseDirectory;

		public static bool HasUpdater => File.Exists (Path.Combine (InstallDir, UpdaterFileName));

		static ForcedUpdateController runner;

		public static void Begin (string url, int thisVersion, int newestVersion, string sha)
		{
			if (runner != null)
				return;
			var go = new GameObject ("ForcedUpdateController");
			DontDestroyOnLoad (go);
			runner = go.AddComponent<ForcedUpdateController> ();
			runner.StartCoroutine (runner.Run (url, thisVersion, newestVersion, sha));
		}

		IEnumerator Run (string url, int thisVersion, int newestVersion, string sha)
		{
			Debug.Log ("[ForcedUpdate] downloading build " + newestVersion + " (running " + thisVersion + ") from " + url);
			byte[] zip;
			using (UnityWebRequest req = UnityWebRequest.Get (url)) {
				yield return req.SendWebRequest ();
				if (req.result != UnityWebRequest.Result.Success) {
					Fail ("download failed: " + req.error, thisVersion, newestVersion, url);
					yield break;
				}
				zip = req.downloadHandler.data;
			}
			string digest = Sha256Hex (zip);
			if (!string.IsNullOrEmpty (sha) && !string.Equals (digest, sha.Trim (), StringComparison.OrdinalIgnoreCase)) {
				Fail ("SHA-256 mismatch (expected " + sha + ", got " + digest + ")", thisVersion, newestVersion, url);
				yield break;
			}
			string zipPath = Path.Combine (Path.GetTempPath (), "update-" + newestVersion + "-" + Guid.NewGuid ().ToString ("N") + ".zip");
			try {
				File.WriteAllBytes (zipPath, zip);
				var start = new ProcessStartInfo (Path.Combine (InstallDir, UpdaterFileName)) {
					UseShellExecute = false,
					WorkingDirectory = InstallDir,
				};
				start.ArgumentList.Add ("--pid");
				start.ArgumentList.Add (Environment.ProcessId.ToString ());
				start.ArgumentList.Add ("--zip");
				start.ArgumentList.Add (zipPath);
				start.ArgumentList.Add ("--install");
				// Without the trailing separator (AppContext.BaseDirectory has one), or the updater does not
				// recognise its own running image in the install folder and cannot swap it.
				start.ArgumentList.Add (Path.TrimEndingDirectorySeparator (InstallDir));
				start.ArgumentList.Add ("--exe");
				start.ArgumentList.Add (GameExeName ());
				start.ArgumentList.Add ("--sha");
				start.ArgumentList.Add (digest);
				Process.Start (start);
			} catch (Exception ex) {
				Fail ("could not start the updater: " + ex.Message, thisVersion, newestVersion, url);
				yield break;
			}
			Debug.Log ("[ForcedUpdate] updater started; quitting so it can apply build " + newestVersion);
			Application.Quit ();
		}

		/// <summary>The game's own executable: this process's file when it lives in the install folder, else the entry program's.</summary>
		static string GameExeName ()
		{
			string process = Environment.ProcessPath;
			if (!string.IsNullOrEmpty (process)
				&& string.Equals (Path.GetFullPath (Path.GetDirectoryName (process)).TrimEnd (Path.DirectorySeparatorChar),
					Path.GetFullPath (InstallDir).TrimEnd (Path.DirectorySeparatorChar), StringComparison.Ordinal))
				return Path.GetFileName (process);
			string entry = System.Reflection.Assembly.GetEntryAssembly ()?.GetName ().Name ?? "game";
			return RuntimeInformation.IsOSPlatform (OSPlatform.Windows) ? entry + ".exe" : entry;
		}

		// The download stays unapplied; the wrong-version panel offers the manual download instead.
		void Fail (string why, int thisVersion, int newestVersion, string url)
		{
			Debug.LogError ("[ForcedUpdate] " + why);
			if (WrongVersionPanel.s)
				WrongVersionPanel.s.HandleWrongVersion (thisVersion, newestVersion, url);
			runner = null;
			Destroy (gameObject);
		}

		static string Sha256Hex (byte[] data)
		{
			using (var sha = SHA256.Create ()) {
				var sb = new StringBuilder (64);
				foreach (byte b in sha.ComputeHash (data))
					sb.Append (b.ToString ("x2"));
				return sb.ToString ();
			}
		}
	}
}
