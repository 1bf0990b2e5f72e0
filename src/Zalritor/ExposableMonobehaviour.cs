using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Base for components whose public properties the inspector shows alongside their fields;
	/// at run time it is an ordinary MonoBehaviour.
	/// </summary>
	public class ExposableMonobehaviour : MonoBehaviour {
	}
}
