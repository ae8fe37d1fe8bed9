/*
 * Marks instances using this AI as animals and names them through the localized ANIMAL_TITLE entry
 * with the prefab's name, or null when the prefab has no data index.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;

public class AnimalAI : CitizenAI
{
    public override bool IsAnimal()
    {
        return true;
    }

    public override string GenerateName(ushort instanceID, bool useCitizen)
    {
        if (m_info.m_prefabDataIndex != -1)
        {
            string prefabName = PrefabCollection<CitizenInfo>.PrefabName((uint)m_info.m_prefabDataIndex);
            return Locale.Get("ANIMAL_TITLE", prefabName);
        }
        return null;
    }
}
