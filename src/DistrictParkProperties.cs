/*
 * Holds tuning data for park and industry areas as public serialized fields, with no logic of its
 * own: animation curves plus arrays of the per-level structs below. [ExecuteInEditMode] lets the
 * component run inside the Unity editor as well as in play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class DistrictParkProperties : MonoBehaviour
{
	[System.Serializable]
	public struct IndustryLevelInfo
	{
		public int m_productionLevelupRequirement;
		public int m_workerLevelupRequirement;
		public int m_processingRateFactor;
		public int m_pollutionFactor;
	}

	[System.Serializable]
	public struct ParkLevelInfo
	{
		public float m_entertainmentRange;
		public int m_defaultTicketPrice;
		public int m_visitorCapacityFactor;
		public int m_entertainmentFactor;
		public int m_attractivenessFactor;
		public int m_visitorLevelupRequirement;
		public int m_entertainmentLevelupRequirement;
		public int m_maxAttractiveness;
		public int m_maxMaintenanceLevel;
	}

	public AnimationCurve[] m_parkAreaMaxMaintenanceLevel;
	public AnimationCurve m_parkAreaDeteriorationRate;
	public AnimationCurve m_parkAreaEntertainmentFactor;
	public AnimationCurve[] m_parkAreaUpkeepCost;
	public ManualMilestone[] m_parkLevelMilestones;
	public ParkLevelInfo[] m_parkLevelInfo;
	public IndustryLevelInfo[] m_industryLevelInfo;
}
