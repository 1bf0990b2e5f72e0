/*
 * Writes values from UI controls into PlayerPrefs under prefName and raises OnPrefValueChange
 * after each write so listeners can react; it can also delete the key at Start.
 */
using UnityEngine;using UnityEngine.Events;using UnityEngine.UI;

public class SetPref:MonoBehaviour{
    public string prefName;
    public bool resetOnStart;

    public UnityEvent OnPrefValueChange=new UnityEvent();

    void Start(){if(resetOnStart){PlayerPrefs.DeleteKey(prefName);}}

    public void setToggle(Toggle toggle)
    {
        // Booleans are stored as the strings "true" or "false", not as ints.
        PlayerPrefs.SetString(prefName,toggle.isOn?"true":"false");
        OnPrefValueChange.Invoke();
    }
    public void Set(string value){PlayerPrefs.SetString(prefName,value);OnPrefValueChange.Invoke();}
    public void Set(int value){PlayerPrefs.SetInt(prefName,value);OnPrefValueChange.Invoke();}
    public void Set(float value){PlayerPrefs.SetFloat(prefName,value);OnPrefValueChange.Invoke();}
    /// <summary>
    /// Stores the selected option's label text, not its index.
    /// </summary>
    public void Set(Dropdown dropdown){Set(dropdown.options[dropdown.value].text);}
}
