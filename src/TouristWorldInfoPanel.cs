/*
 * Adds an age-and-wealth label to the human info panel. Start finds the label; each
 * UpdateBindings, when the citizen manager exists and the target is a nonzero citizen, fills it
 * from that citizen's wealth level and the age group derived from its age.
 */
using ColossalFramework;
using ColossalFramework.UI;
using System;

public sealed class TouristWorldInfoPanel
  : HumanWorldInfoPanel
{
    UILabel m_AgeWealth;

    protected override
    void Start()
    {
        base.Start();

        m_AgeWealth = Find<UILabel>("AgeWealth");
    }

    protected override
    void UpdateBindings()
    {
        base.UpdateBindings();

        if (Singleton<CitizenManager>.exists)
        {
            var citizenManager = CitizenManager.instance;

            if (m_InstanceID.Type == InstanceType.Citizen &&
                    m_InstanceID.Citizen != 0)
            {
                var id = m_InstanceID.Citizen;

                m_AgeWealth.text =
                    GetAgeAndWealth(
                            citizenManager.m_citizens.m_buffer[id].WealthLevel,
                            Citizen.GetAgeGroup(
                                citizenManager.m_citizens.m_buffer[id].Age));
            }
        }
    }

}
