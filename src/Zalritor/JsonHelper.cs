using System;
using UnityEngine;

namespace Zalritor
{
	/// <summary>Reads a top-level JSON array with JsonUtility, which only reads objects.</summary>
	public static class JsonHelper
	{
		[Serializable]
		class Wrapper<T>
		{
			public T[] Items;
		}

		/// <summary>"[{…},{…}]" gives the two items; "[]" gives an empty array. Malformed text throws.</summary>
		public static T[] FromJson<T> (string json)
		{
			var wrapper = JsonUtility.FromJson<Wrapper<T>> ("{\"Items\":" + json + "}");
			return wrapper != null && wrapper.Items != null ? wrapper.Items : new T[0];
		}
	}
}
