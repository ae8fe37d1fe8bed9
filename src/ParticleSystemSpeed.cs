/*
 * Sets the particle system on this object to the simulation speed in each LateUpdate, kept at
 * 0.001 or more so it slows near zero instead of stopping.
 */
using System;
using UnityEngine;

public class ParticleSystemSpeed : MonoBehaviour
{
    [NonSerialized]
    private UnityEngine.ParticleSystem m_system;

    private void Awake()
    {
        this.m_system = base.GetComponent<UnityEngine.ParticleSystem>();
    }

    private void LateUpdate()
    {
        if (this.m_system != null)
        {
            ParticleSystem.MainModule mainModule = m_system.main;
            mainModule.simulationSpeed = Mathf.Max(0.001f, ColossalFramework.Singleton<SimulationManager>.instance.m_simulationTimeSpeed);
        }
    }
}
