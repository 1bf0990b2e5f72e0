/*
 * Opens the URL set in the inspector through Application.OpenURL whenever open is invoked, for
 * example from a UI button.
 */
using UnityEngine;using System.Collections;using System.Collections.Generic;

public class OpenURL:MonoBehaviour
{
    public string URL="";
    public void open() { Application.OpenURL(URL); }
}
