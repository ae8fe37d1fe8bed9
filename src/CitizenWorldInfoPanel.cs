/*
 * Citizen info panel that adds an age-and-education line and a residence button on top of
 * HumanWorldInfoPanel. The button's click goes to the inherited OnTargetClick, and UpdateBindings
 * refreshes the home building's InstanceID in the button's objectUserData on every call.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class CitizenWorldInfoPanel : HumanWorldInfoPanel
{
	private UILabel m_AgeEducation;

	private UILabel m_Home;

	private UIButton m_Residence;

	protected override void Start()
	{
		base.Start();
		m_AgeEducation = Find<UILabel>("AgeEducation");
		m_Residence = Find<UIButton>("Residence");
		m_Residence.eventClick += OnTargetClick;
		m_Home = Find<UILabel>("Home");
	}

	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		if (Singleton<CitizenManager>.exists)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			if (m_InstanceID.Type == InstanceType.Citizen && m_InstanceID.Citizen != 0)
			{
				uint citizen = m_InstanceID.Citizen;
				ushort homeBuilding = instance.m_citizens.m_buffer[citizen].m_homeBuilding;
				m_AgeEducation.text = GetAgeAndEducation(instance.m_citizens.m_buffer[citizen].EducationLevel, Citizen.GetAgeGroup(instance.m_citizens.m_buffer[citizen].Age));
				// With no home building, or no BuildingManager, the whole residence row is hidden.
				if (homeBuilding != 0 && Singleton<BuildingManager>.exists)
				{
					m_Residence.objectUserData = new InstanceID
					{
						Building = homeBuilding
					};
					m_Home.text = Locale.Get("CITIZEN_OCCUPATION_RESIDENCE");
					// The name lookup passes the citizen's InstanceID, and the following call
					// trims the text to fit the button's parent.
					m_Residence.text = Singleton<BuildingManager>.instance.GetBuildingName(homeBuilding, m_InstanceID);
					ShortenTextToFitParent(m_Residence);
					m_Residence.parent.isVisible = true;
				}
				else
				{
					m_Residence.parent.isVisible = false;
				}
			}
		}
	}
}
