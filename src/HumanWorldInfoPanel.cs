/*
 * Extends the living-creature panel with citizen details. Start finds the status, occupation,
 * happiness and link controls and routes clicks on the Target and Workplace buttons to
 * OnTargetClick. Each time UpdateBindings runs, it rereads the citizen buffer and sets these
 * controls. Each link button stores the InstanceID it points to in objectUserData.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;
using static ColossalFramework.Plugins.PluginManager;
using System;

public abstract class HumanWorldInfoPanel : LivingCreatureWorldInfoPanel
{
	protected UISprite m_Happiness;
	protected UILabel m_Occupation;
	protected UIButton m_Workplace;
	protected UILabel m_Status;
	protected UIButton m_Target;

	protected override void Start()
	{
		base.Start();
		m_Status = Find<UILabel>("Status");
		m_Target = Find<UIButton>("Target");
		// The click handler is attached only when the button is found.
		if (m_Target != null)
		{
			m_Target.eventClick += OnTargetClick;
		}
		m_Occupation = Find<UILabel>("Occupation");
		m_Workplace = Find<UIButton>("Workplace");
		if (m_Workplace != null)
		{
			m_Workplace.eventClick += OnTargetClick;
		}
		m_Happiness = Find<UISprite>("Happiness");
	}

	/// <summary>
	/// The locale key suffix is the wealth name followed directly by the age-group name, with no
	/// separator; GetAgeAndEducation builds its key the same way from the education name.
	/// </summary>
	protected static string GetAgeAndWealth(Citizen.Wealth wealth, Citizen.AgeGroup age)
	{
		return Locale.Get("TOURIST_AGEWEALTH", wealth.ToString() + age);
	}

	protected static string GetAgeAndEducation(Citizen.Education education, Citizen.AgeGroup age)
	{
		return Locale.Get("CITIZEN_AGEEDUCATION", education.ToString() + age);
	}
	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		if (Singleton<CitizenManager>.exists)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			if (m_InstanceID.Type == InstanceType.Citizen && m_InstanceID.Citizen != 0u)
			{
				uint citizen = m_InstanceID.Citizen;
				CitizenInfo citizenInfo = instance.m_citizens.m_buffer[citizen].GetCitizenInfo(citizen);
				int happiness = Citizen.GetHappiness(instance.m_citizens.m_buffer[citizen].m_health, instance.m_citizens.m_buffer[citizen].m_wellbeing);
				ItemClass.Level currentSchoolLevel = instance.m_citizens.m_buffer[citizen].GetCurrentSchoolLevel(citizen);
				ushort workBuilding = instance.m_citizens.m_buffer[citizen].m_workBuilding;
				string text = string.Empty;
				// Occupation priority: tourist first, then the current school level, then employed
				// or unemployed depending on whether there is a work building.
				if ((instance.m_citizens.m_buffer[citizen].m_flags & Citizen.Flags.Tourist) != 0)
				{
					text = Locale.Get("CITIZEN_OCCUPATION_TOURIST");
				}
				else if (currentSchoolLevel != ItemClass.Level.None)
				{
					text = Locale.Get("CITIZEN_SCHOOL_LEVEL", currentSchoolLevel.ToString());
				}
				else
				{
					text = ((workBuilding != 0) ? Locale.Get("CITIZEN_OCCUPATION_POSITION") : Locale.Get("CITIZEN_OCCUPATION_UNEMPLOYED"));
				}
				m_Happiness.spriteName = ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(happiness));
				m_Occupation.text = text;
				// The workplace link appears only when the citizen has a work building, and
				// carries that building's ID for the click handler.
				if (workBuilding != 0 && Singleton<BuildingManager>.exists)
				{
					m_Workplace.objectUserData = new InstanceID
					{
						Building = workBuilding
					};
					m_Workplace.text = Singleton<BuildingManager>.instance.GetBuildingName(workBuilding, m_InstanceID);
					m_Workplace.isVisible = true;
				}
				else
				{
					m_Workplace.text = string.Empty;
					m_Workplace.isVisible = false;
				}
				ShortenTextToFitParent(m_Workplace);
				// The AI returns the status text and also its target. A target building is shown
				// by name; a net node is shown only when it belongs to a transport line, using the
				// line name. Any other target hides the button.
				m_Status.text = citizenInfo.m_citizenAI.GetLocalizedStatus(citizen, ref instance.m_citizens.m_buffer[citizen], out InstanceID target);
				if (target.Building != 0)
				{
					m_Target.objectUserData = target;
					m_Target.text = Singleton<BuildingManager>.instance.GetBuildingName(target.Building, m_InstanceID);
					ShortenTextToFitParent(m_Target);
					m_Target.isVisible = true;
				}
				else if (target.NetNode != 0)
				{
					ushort transportLine = Singleton<NetManager>.instance.m_nodes.m_buffer[target.NetNode].m_transportLine;
					if (transportLine != 0)
					{
						m_Target.objectUserData = target;
						m_Target.text = Singleton<TransportManager>.instance.GetLineName(transportLine);
						ShortenTextToFitParent(m_Target);
						m_Target.isVisible = true;
					}
					else
					{
						m_Target.isVisible = false;
					}
				}
				else
				{
					m_Target.isVisible = false;
				}
			}
		}
	}
}
