using System.Collections;
using ColossalFramework;
using UnityEngine;

// The milestones that unlock features, services, zones, info modes, policies and areas; each array
// is indexed by its enum value. The component also runs in the editor, so Awake and OnDestroy hand
// it to the UnlockManager only while the game is playing.
[ExecuteInEditMode]
public class UnlockProperties : MonoBehaviour
{
	// The milestones reached one after another as the city grows.
	public MilestoneInfo[] m_progressionMilestones;

	public MilestoneInfo[] m_FeatureMilestones;

	public MilestoneInfo[] m_ServiceMilestones;

	public MilestoneInfo[] m_SubServiceMilestones;

	public MilestoneInfo[] m_ZoneMilestones;

	public MilestoneInfo[] m_InfoModeMilestones;

	public MilestoneInfo[] m_PolicyTypeMilestones;

	public MilestoneInfo[] m_SpecializationMilestones;

	public MilestoneInfo[] m_ServicePolicyMilestones;

	public MilestoneInfo[] m_TaxationPolicyMilestones;

	public MilestoneInfo[] m_CityPlanningPolicyMilestones;

	public MilestoneInfo[] m_SpecialPolicyMilestones;

	public MilestoneInfo[] m_EventPolicyMilestones;

	public MilestoneInfo[] m_ParkPolicyMilestones;

	public MilestoneInfo[] m_AreaMilestones;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("UnlockProperties");
		Singleton<UnlockManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("UnlockProperties");
			Singleton<UnlockManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
