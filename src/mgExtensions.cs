using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor.Net.Colyseus.Wire;

/// <summary>
/// Small helpers the game calls as extension methods.
/// </summary>
public static class mgExtensions {
	static readonly Regex RichTextTag = new Regex("<[^>]*>");

	/// <summary>
	/// Only the letters and digits: "Map-1 (v2)" gives "Map1v2".
	/// </summary>
	public static string AlphaNum(this string text) {
		if (string.IsNullOrEmpty(text)) return "";
		var sb = new StringBuilder(text.Length);
		foreach (char c in text) {
			if (char.IsLetterOrDigit(c)) sb.Append(c);
		}
		return sb.ToString();
	}

	/// <summary>
	/// A nickname as other players may see it: no rich-text tags or control characters, trimmed,
	/// and no longer than the settings' nicknameMaxChars.
	/// </summary>
	public static string VisibleNickname(this string nickname) {
		if (string.IsNullOrEmpty(nickname)) return "";
		string plain = RichTextTag.Replace(nickname, "");
		var sb = new StringBuilder(plain.Length);
		foreach (char c in plain) {
			if (!char.IsControl(c)) sb.Append(c);
		}
		string visible = sb.ToString().Trim();
		int maxChars = Zalritor.GameData.s != null && Zalritor.GameData.s.settings != null ? Zalritor.GameData.s.settings.nicknameMaxChars : 16;
		return maxChars > 0 && visible.Length > maxChars ? visible.Substring(0, maxChars) : visible;
	}

	/// <summary>
	/// A typed nickname kept to letters, digits, spaces and _ - . with rich-text tags removed and
	/// runs of spaces collapsed: " <b>Tank</b>  Ace!! " gives "Tank Ace".
	/// </summary>
	public static string CleanNickname(this string nickname) {
		if (string.IsNullOrEmpty(nickname)) return "";
		string plain = RichTextTag.Replace(nickname, "");
		var sb = new StringBuilder(plain.Length);
		foreach (char c in plain) {
			if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.') sb.Append(c);
			else if (char.IsWhiteSpace(c) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
		}
		return sb.ToString().Trim();
	}

	/// <summary>
	/// 6500 gives "6,500".
	/// </summary>
	public static string Commas(this int value) {
		return value.ToString("N0", CultureInfo.InvariantCulture);
	}

	public static Vector3 newY(this Vector3 v, float y) {
		return new Vector3(v.x, y, v.z);
	}

	public static Vec3 ToVec3(this Vector3 v) {
		return Vec3.From(v);
	}

	public static Vector3 ToVector3(this Vec3 v) {
		return v.ToUnity();
	}

	/// <summary>
	/// Takes the other transform's position and rotation.
	/// </summary>
	public static void match(this Transform tf, Transform other) {
		tf.position = other.position;
		tf.rotation = other.rotation;
	}

	public static bool GetActive(this GameObject obj) {
		return obj.activeSelf;
	}

	/// <summary>
	/// The component on this transform or the nearest parent that has one.
	/// </summary>
	public static T GetComponentInParents<T>(this Transform tf) where T : Component {
		for (Transform cur = tf; cur != null; cur = cur.parent) {
			T found = cur.GetComponent<T>();
			if (found != null) return found;
		}
		return null;
	}

	/// <summary>
	/// The direct children.
	/// </summary>
	public static List<GameObject> GetAllChildren(this GameObject obj) {
		var children = new List<GameObject>(obj.transform.childCount);
		for (int i = 0; i < obj.transform.childCount; i++) children.Add(obj.transform.GetChild(i).gameObject);
		return children;
	}

	public static void DestroyChildren(this Transform tf) {
		for (int i = tf.childCount - 1; i >= 0; i--) Object.Destroy(tf.GetChild(i).gameObject);
	}

	public static void HideChildren(this Transform tf) {
		for (int i = 0; i < tf.childCount; i++) tf.GetChild(i).gameObject.SetActive(false);
	}

	public static bool hasError(this UnityWebRequest www) {
		return !string.IsNullOrEmpty(www.error);
	}

	/// <summary>
	/// The response body, or "" when there is none.
	/// </summary>
	public static string text(this UnityWebRequest www) {
		return www.downloadHandler != null ? www.downloadHandler.text ?? "" : "";
	}

	public static bool hasError(this WWW www) {
		return !string.IsNullOrEmpty(www.error);
	}

	public static bool isFinished(this WWW www) {
		return www.isDone;
	}

	/// <summary>
	/// The response body as UTF-8 text, or "" until it has arrived.
	/// </summary>
	public static string text(this WWW www) {
		return www.isDone ? Encoding.UTF8.GetString(www.bytes) : "";
	}
}
