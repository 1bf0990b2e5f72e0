using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalritor
{
	/// <summary>
	/// Pointer feedback on a lobby button: the hover cursor while the pointer is over it and the
	/// default press sound on click, both from the lobby settings.
	/// </summary>
	public class PointerEventsController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		bool hovered;

		static LobbySettings Settings => GameData.s != null ? GameData.s.lobbySettings : null;

		public void OnPointerEnter (PointerEventData eventData)
		{
			hovered = true;
			if (Settings != null && Settings.cursorHover != null)
				Cursor.SetCursor (Settings.cursorHover, Vector2.zero, CursorMode.Auto);
		}

		public void OnPointerExit (PointerEventData eventData)
		{
			if (!hovered)
				return;
			hovered = false;
			Cursor.SetCursor (null, Vector2.zero, CursorMode.Auto);
		}

		public void OnPointerClick (PointerEventData eventData)
		{
			if (Settings != null && Settings.sndPressBtnDefault != null && Camera.main != null)
				AudioSource.PlayClipAtPoint (Settings.sndPressBtnDefault, Camera.main.transform.position);
		}

		void OnDisable ()
		{
			OnPointerExit (null);
		}
	}
}
