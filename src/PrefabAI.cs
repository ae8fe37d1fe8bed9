using System;
using ColossalFramework;
using UnityEngine;

// The behaviour part of a prefab: sits on the same object as the PrefabInfo, which binds it
// (sets the AI's own m_info) and calls InitializeAI/ReleaseAI.
public class PrefabAI : MonoBehaviour
{
	public virtual void InitializeAI()
	{
	}

	public virtual void ReleaseAI()
	{
	}

	public virtual bool WorksAsNet()
	{
		return false;
	}

	public virtual bool WorksAsBuilding()
	{
		return false;
	}

	public virtual string GetLocalizedTooltip()
	{
		return string.Empty;
	}
}
