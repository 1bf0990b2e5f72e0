using UnityEngine;

namespace Zalritor
{
	/// <summary>A component whose Init runs from Awake, before any Start.</summary>
	public abstract class MonoBehaviourInit : MonoBehaviour
	{
		protected virtual void Awake ()
		{
			Init ();
		}

		protected abstract void Init ();
	}
}
