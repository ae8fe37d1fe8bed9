/*
 * Keeps one object alive across scene loads. Pressing Alt+Tab in fullscreen switches the game to
 * windowed mode, and regaining focus restores fullscreen if the saved setting asks for it.
 */
using UnityEngine;
using ICities;
using ColossalFramework.Globalization;
using PopsApi;

public class PersistentLogic : MonoBehaviour
{
    /// <summary>
    /// Static, so it outlives scene changes: the first instance to wake sets it and any later copy
    /// destroys itself.
    /// </summary>
    static bool exists;

    public PersistentLogic()
    {

    }

    private void Awake()
    {
        if(!exists)
        {
            Debug.Log("Cmd+Tab hook initiated...");
            DontDestroyOnLoad(gameObject);
            exists = true;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnGUI() {
        Event ev = Event.current;
        if(ev != null
            && ev.type == EventType.KeyDown
            && ev.keyCode == KeyCode.Tab
            && ev.modifiers == EventModifiers.Alt
            && Screen.fullScreen == true)
        {
            Debug.Log("Toggling to Windowed mode requested");
            Screen.fullScreen = false;
        }
    }

    private void OnApplicationFocus(bool focusStatus)
    {
        ColossalFramework.SavedBool isFullscreen = new ColossalFramework.SavedBool(Settings.fullscreen, Settings.gameSettingsFile, true);
        // The saved setting, which defaults to true, decides whether focus brings fullscreen back,
        // so a player who chose windowed mode stays windowed.
        if (focusStatus && isFullscreen && Screen.fullScreen == false)
        {
            Debug.Log("Toggling to Fullscreen mode requested");
            Screen.fullScreen = true;
        }
    }
}
