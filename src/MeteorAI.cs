using System;
using ColossalFramework;
using UnityEngine;

// The falling meteor of a meteor strike; the radii are those of the damage at intensity 55,
// scaled by the strike.
public class MeteorAI : VehicleAI
{
	public float m_craterRadius = 55f;

	public float m_destructionRadiusMax = 150f;

	public float m_burnRadiusMax = 250f;
}
