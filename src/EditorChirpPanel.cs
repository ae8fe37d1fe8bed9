/*
 * Drives a collapsible editor notification panel whose size is animated in two stages: a header
 * strip 37 units high grows or shrinks in width, and the body grows or shrinks in height below it.
 * Each frame, Update sets the header text for the active tree, prop or network tool, refreshes the
 * requirement checkboxes while the body is open, counts down an auto-hide timeout, and in the map
 * editor opens the panel once after a delay. Show, Hide, ShowHeader and HideHeader share m_Showing
 * and the header's visibility to decide which dimension still needs animating.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class EditorChirpPanel : ToolsModifierControl
{
	public EditorChirpPanel()
	{

	}

	public AudioClip m_NotificationSound;

	private UIPanel m_ClipRegion;
	/// <summary>
	/// Full size read from the layout in Awake before the panel is collapsed; every expand
	/// animation targets it.
	/// </summary>
	private Vector2 m_DefaultSize;
	/// <summary>
	/// Set true at the start of Show but false only when Hide's last animation completes, so a Show
	/// call during a hide animation is ignored.
	/// </summary>
	private bool m_Showing;
	private UILabel m_Header;
	private UICheckBox m_WaterTile0;
	private UICheckBox m_ShipConnections;
	private UICheckBox m_TrainConnections;
	private UICheckBox m_PlaneConnections;
	private UICheckBox m_RoadInConnections;
	private UICheckBox m_RoadOutConnections;
	private UICheckBox m_ResourceOil;
	private UICheckBox m_ResourceOre;
	private UICheckBox m_ResourceForest;
	private UICheckBox m_ResourceFertility;
	/// <summary>
	/// Seconds left before auto-hide; zero or less means the body stays open until something calls
	/// Hide.
	/// </summary>
	private float m_Timeout;
	/// <summary>
	/// Counts up in the map editor until the delayed first show fires, then is set to -1 so that
	/// show never fires again.
	/// </summary>
	private float m_TimeSinceLoaded;

	public float m_MessageTimeout = 6.0f;
	public float m_ShowHideTime = 0.3f;
	public EasingType m_ShowEasingType = (EasingType)13;
	public EasingType m_HideEasingType = (EasingType)13;
	public float m_ShowAfterLoadTime = 2.0f;
	public float m_ShowTimeAfterLoadTime = 4.0f;

	public void Expand()
	{
		Expand(0.0f);
	}

	public void Expand(float timeout)
	{
		Show(timeout);
	}

	public void Collapse()
	{
		Hide();
	}

	private void Awake()
	{
		m_Header = Find<UILabel>("Header");
		m_ClipRegion = Find<UIPanel>("ClipRegion");
		// The size must be captured before collapsing to width 0 and height 37, or later expand
		// animations would target the collapsed size.
		m_DefaultSize = component.size;
		component.size = new Vector2(0.0f, 37.0f);
		m_ClipRegion.Hide();
		m_Header.Hide();

		m_WaterTile0 = Find<UICheckBox>("WaterTile0");
		m_ShipConnections = Find<UICheckBox>("ShipConnections");
		m_TrainConnections = Find<UICheckBox>("TrainConnections");
		m_PlaneConnections = Find<UICheckBox>("PlaneConnections");
		m_RoadInConnections = Find<UICheckBox>("RoadInConnections");
		m_RoadOutConnections = Find<UICheckBox>("RoadOutConnections");
		m_ResourceOil = Find<UICheckBox>("ResourceOil");
		m_ResourceOre = Find<UICheckBox>("ResourceOre");
		m_ResourceForest = Find<UICheckBox>("ResourceForest");
		m_ResourceFertility = Find<UICheckBox>("ResourceFertility");
	}

	private void OnEnable()
	{
	}

	private void OnDisable()
	{

	}

	public void ShowHeader()
	{
		// The header is hidden only when its fade-out finishes, so a call during that fade finds
		// it still visible and does nothing.
		if (!m_Header.isVisible)
		{
			m_Header.Show();
			// If the body is already open the panel is already at full width, so only the header
			// fades in.
			if (!m_Showing)
			{
				m_ClipRegion.Show();
				ValueAnimator.Animate("EditorChirpPanelX", delegate (float val)
				{
					Vector2 size = component.size;
					size.x = val;
					size.y = 37.0f;
					component.size = size;
				}, new AnimatedFloat(0.0f, m_DefaultSize.x, m_ShowHideTime, m_ShowEasingType));
			}
			ValueAnimator.Animate("EditorChirpPanelHeader", delegate (float val)
			{
				m_Header.opacity = val;
			}, new AnimatedFloat(0.0f, 1.0f, m_ShowHideTime, m_ShowEasingType));
		}
	}

	public void HideHeader()
	{
		if (m_Header.isVisible)
		{
			// While the body is open the width is kept so the body stays visible; only the header
			// fades out.
			if (!m_Showing)
			{
				ValueAnimator.Animate("EditorChirpPanelX", delegate (float val)
				{
					Vector2 size = component.size;
					size.x = val;
					size.y = 37.0f;
					component.size = size;
				}, new AnimatedFloat(m_DefaultSize.x, 0.0f, m_ShowHideTime, m_ShowEasingType), delegate
				{
					m_ClipRegion.Hide();
				});
			}
			ValueAnimator.Animate("EditorChirpPanelHeader", delegate (float val)
			{
				m_Header.opacity = val;
			}, new AnimatedFloat(1.0f, 0.0f, m_ShowHideTime, m_ShowEasingType), delegate
			{
				m_Header.Hide();
			});
		}
	}

	public void Show(float timeout)
	{
		if (!m_Showing)
		{
			// The timeout is taken only on the first call; a call while already showing keeps the
			// running countdown.
			m_Timeout = timeout;
		}
		if (!m_Showing)
		{
			m_Showing = true;
			m_ClipRegion.Show();
			// With the header showing, the width is already full, so only the height grows from
			// 37; otherwise the width expands first and the height follows in the completion
			// callback.
			if (m_Header.isVisible)
			{
				ValueAnimator.Animate("EditorChirpPanelY", delegate (float val)
				{
					Vector2 size = component.size;
					size.y = val;
					component.size = size;
				}, new AnimatedFloat(37.0f, m_DefaultSize.y, m_ShowHideTime, m_ShowEasingType));
			}
			else
			{
				ValueAnimator.Animate("EditorChirpPanelX", delegate (float val)
				{
					Vector2 size = component.size;
					size.x = val;
					component.size = size;
				}, new AnimatedFloat(0.0f, m_DefaultSize.x, m_ShowHideTime, m_ShowEasingType), delegate
				{
					ValueAnimator.Animate("EditorChirpPanelY", delegate (float val)
					{
						Vector2 size = component.size;
						size.y = val;
						component.size = size;
					}, new AnimatedFloat(37.0f, m_DefaultSize.y, m_ShowHideTime, m_ShowEasingType));
				});
			}
		}
	}

	public void Hide()
	{
		if (m_Showing)
		{
			// Reverses Show: the height shrinks back to the strip first, and the width shrinks to
			// 0 only when no header needs the strip.
			if (m_Header.isVisible)
			{
				ValueAnimator.Animate("EditorChirpPanelY", delegate (float val)
				{
					Vector2 size = component.size;
					size.y = val;
					component.size = size;
				}, new AnimatedFloat(m_DefaultSize.y, 37.0f, m_ShowHideTime, m_ShowEasingType), delegate
				{
					m_Showing = false;
				});
			}
			else
			{
				ValueAnimator.Animate("EditorChirpPanelY", delegate (float val)
				{
					Vector2 size = component.size;
					size.y = val;
					component.size = size;
				}, new AnimatedFloat(m_DefaultSize.y, 37.0f, m_ShowHideTime, m_ShowEasingType), delegate
				{
					ValueAnimator.Animate("EditorChirpPanelX", delegate (float val)
					{
						Vector2 size = component.size;
						size.x = val;
						component.size = size;
					}, new AnimatedFloat(m_DefaultSize.x, 0.0f, m_ShowHideTime, m_ShowEasingType), delegate
					{
						m_ClipRegion.Hide();
						m_Showing = false;
					});
				});
			}
		}
	}

	public void OnMouseDown(UIComponent component, UIMouseEventParameter p)
	{
		// Setting zero cancels auto-hide, because Update counts down only positive timeouts.
		m_Timeout = 0.0f;
	}

	private void Update()
	{
		if (Singleton<ToolManager>.exists)
		{
			if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.MapEditor)
			{
				// With the defaults, after a little more than 2 seconds in the map editor the
				// panel opens with a 4 second timeout; the -1 then skips both branches on later
				// frames.
				if (m_TimeSinceLoaded > m_ShowAfterLoadTime)
				{
					m_TimeSinceLoaded = -1.0f;
					Show(m_ShowTimeAfterLoadTime);
				}
				else if (m_TimeSinceLoaded >= 0.0f)
				{
					m_TimeSinceLoaded += Time.deltaTime;
				}
			}
		}

		UpdateHeader();

		if (component.isVisible)
		{
			UpdateRequirements();
		}

		if (m_Showing)
		{
			// Counting only while positive means that crossing zero calls Hide once, and later
			// frames skip it because the value is no longer positive.
			if (m_Timeout > 0.0f)
			{
				m_Timeout -= Time.deltaTime;
				if (m_Timeout <= 0.0f)
				{
					Hide();
				}
			}
		}
	}

	public void Toggle()
	{
		if (m_Showing)
		{
			Hide();
		}
		else
		{
			Show(0.0f);
		}
	}

	private void UpdateRequirements()
	{
		if (m_Showing)
		{
			uint oreCount;
			uint oilCount;
			uint forestCount;
			uint fertilityCount;
			uint waterCount;

			int tileX;
			int tileZ;
			// Water is read only for the start tile, while oil, ore, forest and fertility come
			// from CalculateUnlockableResources below.
			Singleton<GameAreaManager>.instance.GetStartTile(out tileX, out tileZ);
			Singleton<NaturalResourceManager>.instance.GetTileResources(tileX, tileZ, out oreCount, out oilCount, out forestCount, out fertilityCount, out waterCount);
			m_WaterTile0.isChecked = waterCount != 0;

			int incomingCount;
			int outgoingCount;

			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out incomingCount, out outgoingCount);
			// Ship, train and plane depend only on incoming counts; the road checks use the
			// incoming and outgoing counts separately.
			m_ShipConnections.isChecked = incomingCount != 0;
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out incomingCount, out outgoingCount);
			m_TrainConnections.isChecked = incomingCount != 0;
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out incomingCount, out outgoingCount);
			m_PlaneConnections.isChecked = incomingCount != 0;
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out incomingCount, out outgoingCount);
			m_RoadInConnections.isChecked = incomingCount != 0;
			m_RoadOutConnections.isChecked = outgoingCount != 0;

			Singleton<NaturalResourceManager>.instance.CalculateUnlockableResources(out oreCount, out oilCount, out forestCount, out fertilityCount, out waterCount);
			m_ResourceOil.isChecked = oilCount != 0;
			m_ResourceOre.isChecked = oreCount != 0;
			m_ResourceFertility.isChecked = fertilityCount != 0;
			m_ResourceForest.isChecked = forestCount != 0;
		}
	}

	private void UpdateHeader()
	{
		// Each branch makes sure the header is showing before writing its text; each count is
		// passed to the localized format along with a fixed number.
		if ((ToolsModifierControl.GetCurrentTool<TreeTool>()) != null)
		{
			if (!m_Header.isVisible)
			{
				ShowHeader();
			}
			if (Singleton<TreeManager>.exists)
			{
				m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_TREES"), Singleton<TreeManager>.instance.m_treeCount, 250000);
			}
		}
		else if ((ToolsModifierControl.GetCurrentTool<PropTool>()) != null)
		{
			if (!m_Header.isVisible)
			{
				ShowHeader();
			}
			if (Singleton<PropManager>.exists)
			{
				m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_PROPS"), Singleton<PropManager>.instance.m_propCount, 50000);
			}
		}
		else if ((ToolsModifierControl.GetCurrentTool<NetTool>()) != null)
		{
			if (Singleton<BuildingManager>.exists)
			{
				NetTool netTool = GetTool<NetTool>();
				// Network tools of any other service leave the header as it is, neither shown nor
				// updated nor hidden.
				if (netTool.m_prefab.m_class.m_service == ItemClass.Service.Road)
				{
					if (!m_Header.isVisible)
					{
						ShowHeader();
					}
					int incomingCount;
					int outgoingCount;
					Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out incomingCount, out outgoingCount);
					m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_ROAD_CONNECTIONS"), incomingCount, 4, outgoingCount, 4);
				}
				else if (netTool.m_prefab.m_class.m_service == ItemClass.Service.PublicTransport)
				{
					if (!m_Header.isVisible)
					{
						ShowHeader();
					}
					if (netTool.m_prefab.m_class.m_subService == ItemClass.SubService.PublicTransportShip)
					{
						int incomingCount;
						int outgoingCount;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out incomingCount, out outgoingCount);
						m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_SHIP_CONNECTIONS"), incomingCount, 4);
					}
					else if (netTool.m_prefab.m_class.m_subService == ItemClass.SubService.PublicTransportPlane)
					{
						int incomingCount;
						int outgoingCount;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out incomingCount, out outgoingCount);
						m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_PLANE_CONNECTIONS"), incomingCount, 4);
					}
					else if (netTool.m_prefab.m_class.m_subService == ItemClass.SubService.PublicTransportTrain)
					{
						int incomingCount;
						int outgoingCount;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out incomingCount, out outgoingCount);
						m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_TRAIN_CONNECTIONS"), incomingCount, 4);
					}
				}
			}
		}
		else
		{
			// Reached only when no tree, prop or network tool is active.
			HideHeader();
		}
	}
}
