/*
 * Makes a UI Image pulse by multiplying its starting color by a factor driven by a sine wave each
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class PulseImageColor : MonoBehaviour
{
    Image img;
    float t;
    float freq=4f;
    Color origClr;
    private void Start()
    {
        img=GetComponent<Image>();
        origClr=img.color;
    }
    private void Update()
    {
        t+=Time.deltaTime;
        // The factor ranges from 1.05 to 1.45, so the image only ever brightens; alpha is scaled
        // too.
        float a=1f+Mathf.Clamp01(0.25f+Mathf.Sin(t*freq)*0.2f);
        img.color=origClr*a;
    }
}
