/*
 * Fills an info panel for a selected citizen instance: the child widgets are looked up once at
 * start, each binding update shows the instance's default name and the status text from its
 * citizen AI, and a target change picks the icon by testing the prefab name. Both handlers act
 * only when the citizen manager exists and the target is a non-zero citizen instance.
 */
using System;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public sealed class AnimalWorldInfoPanel : LivingCreatureWorldInfoPanel
{
	private UILabel m_Type;
	private UILabel m_Status;
	private UISprite m_Sprite;

	protected override void Start()
	{
		base.Start();
		this.m_Type = base.Find<UILabel>("Type");
		this.m_Status = base.Find<UILabel>("Status");
		this.m_Sprite = base.Find<UISprite>("Icon");
	}
	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		if(Singleton<CitizenManager>.exists)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			if(this.m_InstanceID.Type == InstanceType.CitizenInstance && this.m_InstanceID.CitizenInstance != 0)
			{
				ushort citizenInstance = this.m_InstanceID.CitizenInstance;
				this.m_Type.text = Singleton<CitizenManager>.instance.GetDefaultInstanceName(citizenInstance);
				InstanceID empty;
                // The status call takes the instance entry by reference and fills an out target
                // id, which is not used here.
                this.m_Status.text = instance.m_instances.m_buffer[citizenInstance].Info.m_citizenAI.GetLocalizedStatus(citizenInstance, ref instance.m_instances.m_buffer[(int)citizenInstance], out empty);
			}
		}
	}
	protected override void OnSetTarget()
	{
		base.OnSetTarget();
		if(Singleton<CitizenManager>.exists)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			if(this.m_InstanceID.Type == InstanceType.CitizenInstance && this.m_InstanceID.CitizenInstance != 0)
			{
				ushort citizenInstance = this.m_InstanceID.CitizenInstance;
				CitizenInfo info = instance.m_instances.m_buffer[(int)citizenInstance].Info;
				this.m_Sprite.spriteName = AnimalWorldInfoPanel.IsAnimal(info.name) ? "IconAnimal" : "InfoIconPopulation";
			}
		}
	}
	/// <summary>
	/// A name is treated as an animal when it contains neither substring, using a case-sensitive
	/// test; for example a name containing "Farmer" returns false and gets the population icon.
	/// </summary>
	public static bool IsAnimal(string prefabName)
	{
		return !(prefabName.Contains("Worker") || prefabName.Contains("Farmer"));
	}
}
