using System;
using ColossalFramework;
using UnityEngine;

// Flames and smoke of a burning building or tree: particles like any other particle effect.
public class FireEffect : ParticleEffect
{
}
