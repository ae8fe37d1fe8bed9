/*
 * A citizen AI whose path search reports success without searching and whose park entry does
 * nothing; its name is a localized title keyed by its prefab name.
 */
using ColossalFramework.Globalization;
using UnityEngine;

public class ServicePersonAI : HumanAI
{
    protected override bool StartPathFind(ushort instanceID, ref CitizenInstance citizenData)
    {
        return true;
    }

    public override void EnterParkArea(ushort instanceID, ref CitizenInstance citizenData, byte park, ushort gateID)
    {
        
    }

    public override string GenerateName(ushort instanceID, bool useCitizen)
    {
        // An index of -1 skips the lookup and yields null.
        if (this.m_info.m_prefabDataIndex != -1)
        {
            string name = PrefabCollection<CitizenInfo>.PrefabName((uint) this.m_info.m_prefabDataIndex);
            return Locale.Get("SERVICEPERSON_TITLE", name);
        }

        return null;
    }
    
}
