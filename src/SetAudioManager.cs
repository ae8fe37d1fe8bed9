/*
 * Routes UI sound playback to the audio manager, only if it already exists when Awake runs.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class SetAudioManager : MonoBehaviour
{
    private void Awake()
    {
        if (Singleton<AudioManager>.exists)
        {
            UIView.playSoundDelegate = new UIView.PlaySoundDelegate(Singleton<AudioManager>.instance.PlaySound);
        }
    }
}
