/*
 * Forwards Unity's built-in mouse callbacks for this object's collider to UnityEvents set in the
 * inspector, so enter, exit, press, release, hover and drag reactions can be wired up without
 * code.
 */
using UnityEngine;
using UnityEngine.Events;

public class MouseEvents : MonoBehaviour
{
    public UnityEvent onMouseEnter;
    public UnityEvent onMouseExit;
    public UnityEvent onMouseDown;
    public UnityEvent onMouseUp;
    public UnityEvent onMouseOver;
    public UnityEvent onMouseDrag;
    void OnMouseEnter() { if (onMouseEnter != null) { onMouseEnter.Invoke(); } }
    void OnMouseExit() { if (onMouseExit != null) { onMouseExit.Invoke(); } }
    void OnMouseDown() { if (onMouseDown != null) { onMouseDown.Invoke(); } }
    void OnMouseUp() { if (onMouseUp != null) { onMouseUp.Invoke(); } }
    /// <summary>
    /// Unity calls OnMouseOver and OnMouseDrag on every frame while the condition holds, not just
    /// once.
    /// </summary>
    void OnMouseOver() { if (onMouseOver != null) { onMouseOver.Invoke(); } }
    void OnMouseDrag() { if (onMouseDrag != null) { onMouseDrag.Invoke(); } }
}
