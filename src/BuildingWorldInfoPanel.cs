/*
 * Base info panel for a selected building. It shows and edits the building's name and shows a row
 * of problem icons next to a summary label. Start looks up the child controls and calls
 * InitializeIcons, which attaches one hidden icon per kNotifications entry, so child index i of
 * the icon container lines up with entry i of each notification table. OnSetTarget loads the name.
 * A rename is queued with the simulation manager, and the field is then reloaded from the stored
 * name. Each UpdateBindings call shows an icon for every set problem flag, tints the container by
 * the worst severity and writes the summary text.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ICities;
using System.Collections;
using UnityEngine;

public abstract class BuildingWorldInfoPanel : WorldInfoPanel
{
	private static readonly string kProblemIconTemplate = "ProblemIconTemplate";

	/// <summary>
	/// Sprite-name tables, one per severity. UpdateBindings indexes them with the same i as
	/// kNotifications, so the code relies on all four listing the flags in the same order.
	/// </summary>
	private static readonly PositionData<Notification.Problem>[] kNotificationsNormal = Utils.GetOrderedEnumData<Notification.Problem>("Normal");

	private static readonly PositionData<Notification.Problem>[] kNotificationsMajor = Utils.GetOrderedEnumData<Notification.Problem>("Major");

	private static readonly PositionData<Notification.Problem>[] kNotificationsFatal = Utils.GetOrderedEnumData<Notification.Problem>("Fatal");

	/// <summary>
	/// Gives each flag's value and its name; the name is used both as the icon GameObject's name
	/// and as the locale key.
	/// </summary>
	private static readonly PositionData<Notification.Problem>[] kNotifications = Utils.GetOrderedEnumData<Notification.Problem>("Text");

	protected UITextField m_NameField;

	private UIPanel m_IconsContainer;

	private UILabel m_AllGood;

	public Color32 m_NoProblemoColor;

	public Color32 m_ProblemoBizarroNormalColor;

	public Color32 m_ProblemoBizarroMajorColor;

	public Color32 m_ProblemoBizarroFatalColor;

	/// <summary>
	/// Seconds accumulated since the target was set; drives the opacity pulse in UpdateNotification
	/// and is reset by OnSetTarget.
	/// </summary>
	private float m_Time;

	/// <summary>
	/// Width of one icon plus the container's horizontal layout padding; the summary label is
	/// shrunk by this much per visible icon.
	/// </summary>
	private float m_IconWidth;

	/// <summary>
	/// Subclasses can override this to build the icons from a different template.
	/// </summary>
	protected virtual string problemIconTemplate => kProblemIconTemplate;

	public string buildingName => m_NameField.text;

	protected override void Start()
	{
		base.Start();
		m_AllGood = Find<UILabel>("AllGood");
		m_NameField = Find<UITextField>("BuildingName");
		m_NameField.eventTextSubmitted += OnRename;
		m_IconsContainer = Find<UIPanel>("ProblemsPanel");
		m_IconsContainer.color = m_NoProblemoColor;
		InitializeIcons();
	}

	private void InitializeIcons()
	{
		for (int i = 0; i < kNotifications.Length; i++)
		{
			GameObject asGameObject = UITemplateManager.GetAsGameObject(problemIconTemplate);
			asGameObject.name = kNotifications[i].enumName;
			UIComponent uIComponent = m_IconsContainer.AttachUIComponent(asGameObject);
			uIComponent.isVisible = false;
			// Only the first icon is measured, because every icon comes from the same template.
			if (i == 0)
			{
				m_IconWidth = uIComponent.width + m_IconsContainer.autoLayoutPadding.horizontal;
			}
		}
	}

	protected override void OnSetTarget()
	{
		m_NameField.text = GetName();
		m_Time = 0f;
	}

	private void OnRename(UIComponent comp, string text)
	{
		StartCoroutine(SetName(text));
	}

	/// <summary>
	/// Runs as a coroutine and waits for the queued rename task before reading the name back, so
	/// the field shows what the building manager actually stored. For a non-building target the
	/// field is simply reset to GetName, which returns empty. Without a SimulationManager nothing
	/// happens and the typed text stays.
	/// </summary>
	private IEnumerator SetName(string newName)
	{
		if (Singleton<SimulationManager>.exists)
		{
			if (m_InstanceID.Type == InstanceType.Building && m_InstanceID.Building != 0)
			{
				AsyncTask<bool> task = Singleton<SimulationManager>.instance.AddAction(Singleton<BuildingManager>.instance.SetBuildingName(m_InstanceID.Building, newName));
				yield return task.WaitTaskCompleted(this);
			}
			m_NameField.text = GetName();
		}
	}

	protected string GetName()
	{
		if (m_InstanceID.Type == InstanceType.Building && m_InstanceID.Building != 0)
		{
			return Singleton<BuildingManager>.instance.GetBuildingName(m_InstanceID.Building, InstanceID.Empty);
		}
		return string.Empty;
	}

	protected string GetInfoString(string type, int value)
	{
		// The localized string for type is used as a format pattern and filled with value.
		return StringUtils.SafeFormat(Locale.Get(type), value);
	}

	/// <summary>
	/// Addresses icon i by child index. A null sprite or tooltip hides the icon.
	/// </summary>
	private void UpdateNotification(int i, string spriteName, string tooltip)
	{
		UISprite obj = m_IconsContainer.components[i] as UISprite;
		if (spriteName == null || tooltip == null)
		{
			obj.isVisible = false;
			return;
		}
		obj.spriteName = spriteName;
		obj.tooltip = tooltip;
		obj.isVisible = true;
		// The opacity stays between 0.5 and 1. With m_Time scaled by 1.5π, the pulse repeats every
		// 4/3 s, and the per-index phase keeps the icons out of step. At m_Time = 0, icon 0 is
		// fully opaque.
		obj.opacity = 0.75f + Mathf.Cos(m_Time * (float)System.Math.PI * 1.5f + (float)i * 123.1263f) * 0.25f;
	}

	protected override void UpdateBindings()
	{
		base.UpdateBindings();
		if (Singleton<BuildingManager>.exists && m_InstanceID.Type == InstanceType.Building && m_InstanceID.Building != 0)
		{
			// The variable named empty keeps the name of the first problem found, used as the
			// title key when only one icon shows. num counts the icons shown.
			string empty = string.Empty;
			int num = 0;
			Building building = Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_InstanceID.Building];
			BuildingInfo info = building.Info;
			for (int i = 0; i < kNotifications.Length; i++)
			{
				Notification.Problem enumValue = kNotifications[i].enumValue;
				if ((building.m_problems & enumValue) != 0)
				{
					// Severity comes from the building-wide FatalProblem and MajorProblem bits
					// rather than from each flag, so every shown icon gets the same severity. Only
					// the fatal case passes a disaster text ID.
					if ((building.m_problems & Notification.Problem.FatalProblem) != 0)
					{
						if (string.IsNullOrEmpty(empty))
						{
							empty = kNotifications[i].enumName;
						}
						UpdateNotification(i, kNotificationsFatal[i].enumName, GetNotificationLocale("NOTIFICATION_FATAL", "NOTIFICATION_FATAL_PLAYER", "NOTIFICATION_FATAL_ND", kNotifications[i].enumName, info));
						num++;
					}
					else if ((building.m_problems & Notification.Problem.MajorProblem) != 0)
					{
						if (string.IsNullOrEmpty(empty))
						{
							empty = kNotifications[i].enumName;
						}
						UpdateNotification(i, kNotificationsMajor[i].enumName, GetNotificationLocale("NOTIFICATION_MAJOR", "NOTIFICATION_MAJOR_PLAYER", null, kNotifications[i].enumName, info));
						num++;
					}
					else
					{
						if (string.IsNullOrEmpty(empty))
						{
							empty = kNotifications[i].enumName;
						}
						UpdateNotification(i, kNotificationsNormal[i].enumName, GetNotificationLocale("NOTIFICATION_NORMAL", "NOTIFICATION_NORMAL_PLAYER", null, kNotifications[i].enumName, info));
						num++;
					}
				}
				else
				{
					UpdateNotification(i, null, null);
				}
			}
			// Tints the container by the worst severity present, with no problems giving the
			// no-problem color.
			if (building.m_problems == Notification.Problem.None)
			{
				m_IconsContainer.color = m_NoProblemoColor;
			}
			else if ((building.m_problems & Notification.Problem.FatalProblem) != 0)
			{
				m_IconsContainer.color = m_ProblemoBizarroFatalColor;
			}
			else if ((building.m_problems & Notification.Problem.MajorProblem) != 0)
			{
				m_IconsContainer.color = m_ProblemoBizarroMajorColor;
			}
			else
			{
				m_IconsContainer.color = m_ProblemoBizarroNormalColor;
			}
			// Example: a container 300 wide with padding 10 and icons 30 wide, showing two icons,
			// gives 300 - 10 - 60 = 230.
			m_AllGood.width = m_IconsContainer.width - m_IconsContainer.padding.horizontal - m_IconWidth * (float)num;
			if (building.m_problems == Notification.Problem.None)
			{
				m_AllGood.text = string.Empty;
			}
			else if (num == 1)
			{
				// With exactly one problem, the collapsed and abandoned states take precedence
				// over the problem title. Among collapsed buildings, a fire damage of 255 gives
				// the burned-down text, and otherwise a level-up progress of 255 gives the visited
				// text.
				if ((building.m_flags & Building.Flags.Collapsed) != 0)
				{
					if (building.GetLastFrameData().m_fireDamage == 255)
					{
						m_AllGood.text = Locale.Get("NOTIFICATION_BURNED_DOWN");
					}
					else if (building.m_levelUpProgress == 255)
					{
						m_AllGood.text = Locale.Get("NOTIFICATION_VISITED");
					}
					else
					{
						m_AllGood.text = Locale.Get("NOTIFICATION_COLLAPSED");
					}
				}
				else if ((building.m_flags & Building.Flags.Abandoned) != 0)
				{
					m_AllGood.text = Locale.Get("NOTIFICATION_ABANDONED");
				}
				else
				{
					m_AllGood.text = GetNotificationLocale("NOTIFICATION_TITLE", "NOTIFICATION_TITLE_PLAYER", null, empty, info);
				}
			}
			else
			{
				m_AllGood.text = Locale.Get("NOTIFICATION_MULTIPLE");
			}
		}
		// Advances on every call, even when the target is not a building.
		m_Time += Time.deltaTime;
	}

	/// <summary>
	/// Picks a localized string for key in this order. First comes the disaster text, if an ID is
	/// given, the expansion is supported and the key exists. Next comes the manual-placement text,
	/// if the building is placed manually and the key exists. Last comes the automatic text, where
	/// NoResources is swapped for NoResourcesIN when the Industry DLC is owned.
	/// </summary>
	private string GetNotificationLocale(string automaticID, string manualID, string disasterID, string key, BuildingInfo info)
	{
		if (disasterID != null && Singleton<LoadingManager>.instance.SupportsExpansion(Expansion.NaturalDisasters) && Locale.GetUnchecked(disasterID, key, out string value))
		{
			return value;
		}
		if (info != null && info.m_placementStyle == ItemClass.Placement.Manual && Locale.GetUnchecked(manualID, key, out string value2))
		{
			return value2;
		}
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC) && key == "NoResources")
		{
			key = "NoResourcesIN";
		}
		return Locale.Get(automaticID, key);
	}
}
