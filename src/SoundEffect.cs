/*
 * Plays an effect as sound. PlayEffect moves the configured local offset into world space with the
 * spawn area's matrix, and passes magnitude as volume at pitch 1. PlaySound skips 3D sounds whose
 * listener is out of range and picks an audio variation with a randomizer seeded from the instance
 * id.
 */
using UnityEngine;
using ColossalFramework.Math;
using ColossalFramework.Globalization;
using ColossalFramework;

public class SoundEffect : EffectInfo
{
    public override void PlayEffect(InstanceID id, EffectInfo.SpawnArea area, UnityEngine.Vector3 velocity, float acceleration, float magnitude, AudioManager.ListenerInfo listenerInfo, AudioGroup audioGroup)
    {
        var pos = area.m_matrix.MultiplyPoint(m_position);
        PlaySound(id, listenerInfo, audioGroup, pos, velocity, m_range, magnitude, 1f); 
    }

    public void PlaySound(InstanceID id, AudioManager.ListenerInfo listenerInfo, AudioGroup audioGroup, UnityEngine.Vector3 position, Vector3 velocity, float range, float volume, float pitch)
    {
        // Squared distances avoid a square root: with range 200 a listener 250 away is skipped;
        // non-3D sounds ignore range.
        if (!m_audioInfo.m_is3D || Vector3.SqrMagnitude(position - listenerInfo.m_position) < range * range)
        {
            Randomizer r = new Randomizer(id.RawData);
            AudioInfo snd = m_audioInfo.GetVariation(ref r);
            // The raw id is also passed to the audio group as the player's integer key.
            audioGroup.AddPlayer(listenerInfo, (int)id.RawData, snd, position, velocity, range, volume, pitch);
        }
    }

    public override bool RequirePlay()
    {
        return true;
    }

    public AudioInfo m_audioInfo;
    public float m_range = 200f;
    public Vector3 m_position = Vector3.zero;
}
