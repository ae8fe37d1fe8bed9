/*
 * Runs the info panel for a shelter building: it shows type, status, upkeep, thumbnail, service
 * icon and water, food and power levels, and offers on/off, evacuate/release, relocation and
 * evacuation route controls. Changes to the building are queued as SimulationManager actions
 * rather than written from UI handlers. Relocation is tracked by m_IsRelocating:
 * OnRelocateBuilding switches to the building tool and fades the panel out behind a moving panel,
 * Update watches the tool, and RelocateCompleted or the moving panel's Close button ends it,
 * reopening the panel at the building's possibly new instance.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework.Plugins;

public class ShelterWorldInfoPanel : BuildingWorldInfoPanel
{
    private UIButton m_MoveButton;
    private UIComponent m_MovingPanel;
    private UILabel m_Type;
    private UILabel m_Status;
    private UILabel m_Upkeep;
    private UISprite m_Thumbnail;
    private UILabel m_BuildingInfo;
    private UILabel m_BuildingDesc;
    private UISprite m_BuildingService;
    private UILabel m_ProgressLabelWater;
    private UILabel m_ProgressLabelFood;
    private UILabel m_ProgressLabelPower;
    private UIProgressBar m_ProgressBarWater;
    private UIProgressBar m_ProgressBarFood;
    private UIProgressBar m_ProgressBarPower;
    private UICheckBox m_OnOff;
    private UIButton m_EvacButton;
    public Color m_EvacColor;
    public Color m_ReleaseColor;
    
    private bool m_IsRelocating;

    /// <summary>
    /// Fetches the shared MovingPanel on first access, hooks its Close button once and starts it
    /// hidden; later calls reuse the cached reference.
    /// </summary>
    public UIComponent movingPanel
    {
        get
        {
            if (m_MovingPanel == null)
            {
                m_MovingPanel = UIView.Find("MovingPanel");
                m_MovingPanel.Find<UIButton>("Close").eventClick += OnMovingPanelCloseClicked;
                m_MovingPanel.Hide();
            }
            return m_MovingPanel;
        }
    }

    /// <summary>
    /// Reads as enabled when the production rate is non-zero; setting only queues ToggleBuilding on
    /// the simulation manager, so the change applies when that action runs.
    /// </summary>
    public bool isCityServiceEnabled
    {
        get
        {
            if (Singleton<BuildingManager>.exists && (m_InstanceID.Building != 0))
            {
                return BuildingManager.instance.m_buildings.m_buffer[(int)m_InstanceID.Building].m_productionRate != 0;
            }
            return false;
        }
        set
        {
            if (Singleton<SimulationManager>.exists && (m_InstanceID.Building != 0))
            {
                SimulationManager.instance.AddAction(ToggleBuilding(m_InstanceID.Building, value));
            }
        }
    }
    
    IEnumerator ToggleBuilding(ushort id, bool value)
    {
        if (Singleton<BuildingManager>.exists)
        {
            BuildingInfo info = BuildingManager.instance.m_buildings.m_buffer[(int)id].Info;
            // true maps to a production rate of 100 and false to 0.
            info.m_buildingAI.SetProductionRate(id, ref BuildingManager.instance.m_buildings.m_buffer[(int)id], value ? (byte)100 : (byte)0);
        }
        yield return 0;
    }
    
    protected override void Start()
    {
        base.Start();
        m_Type = Find<UILabel>("Type");
        m_Status = Find<UILabel>("Status");
        m_Upkeep = Find<UILabel>("Upkeep");
        m_Thumbnail = Find<UISprite>("Thumbnail");
        m_BuildingInfo = Find<UILabel>("Info");
        m_BuildingDesc = Find<UILabel>("Desc");
        m_BuildingService = Find<UISprite>("Service");
        m_ProgressLabelWater = Find<UILabel>("ProgressLabelWater");
        m_ProgressLabelFood = Find<UILabel>("ProgressLabelFood");
        m_ProgressLabelPower = Find<UILabel>("ProgressLabelPower");
        m_ProgressBarWater = Find<UIProgressBar>("ProgressBarWater");
        m_ProgressBarFood = Find<UIProgressBar>("ProgressBarFood");
        m_ProgressBarPower = Find<UIProgressBar>("ProgressBarPower");
        m_EvacButton = Find<UIButton>("EvacButton");
        m_EvacButton.eventClicked += OnEvacButtonClicked;
        m_MoveButton = Find<UIButton>("RelocateAction");
        m_OnOff = Find<UICheckBox>("On/Off");
        m_OnOff.eventCheckChanged += OnOnOffCheck;
    }

    private void OnOnOffCheck(UIComponent comp, bool value)
    {
        isCityServiceEnabled = value;
    }

    public bool isEvacuating
    {
        get
        {
            if (Singleton<BuildingManager>.exists && (m_InstanceID.Building != 0))
            {
                // Evacuating here means the Downgrading flag is clear; the setter passes the
                // negated value to ToggleEmptying, so setting evacuating to true asks for emptying
                // false.
                return (BuildingManager.instance.m_buildings.m_buffer[(int)m_InstanceID.Building].m_flags & Building.Flags.Downgrading) == Building.Flags.None;
            }
            return false;
        }
        set
        {
            if (Singleton<SimulationManager>.exists && (m_InstanceID.Building != 0))
            {
                SimulationManager.instance.AddAction(ToggleEmptying(m_InstanceID.Building, !value));
            }
        }
    }
    
    IEnumerator ToggleEmptying(ushort id, bool value)
    {
        if (Singleton<BuildingManager>.exists)
        {
            BuildingInfo info = BuildingManager.instance.m_buildings.m_buffer[(int)id].Info;
            info.m_buildingAI.SetEmptying(id, ref BuildingManager.instance.m_buildings.m_buffer[(int)id], value);
        }
        yield return 0;
    }
    
    private void OnEvacButtonClicked(UIComponent component, UIMouseEventParameter eventParam)
    {
        // Flips the current state and refreshes the button right away from the building flags.
        isEvacuating = !isEvacuating;
        RefreshEvacButton();
    }

    /// <summary>
    /// While isEvacuating is true the button offers Release in the release colour, otherwise
    /// Evacuate in the evacuate colour; focused text uses the same colour so focus does not change
    /// it.
    /// </summary>
    private void RefreshEvacButton()
    {
        if (isEvacuating)
        {
            m_EvacButton.text = Locale.Get("SHELTER_RELEASE");
            m_EvacButton.tooltip = Locale.Get("SHELTER_RELEASE_TOOLTIP");
            m_EvacButton.textColor = m_ReleaseColor;
            m_EvacButton.focusedTextColor = m_ReleaseColor;
        }
        else
        {
            m_EvacButton.text = Locale.Get("SHELTER_EVACUATE");
            m_EvacButton.tooltip = Locale.Get("SHELTER_EVACUATE_TOOLTIP");
            m_EvacButton.textColor = m_EvacColor;
            m_EvacButton.focusedTextColor = m_EvacColor;
        }
    }

    private void OnMovingPanelCloseClicked(UIComponent comp, UIMouseEventParameter p)
    {
        // Cancelling from the moving panel ends relocation both in this panel and in the building
        // tool.
        m_IsRelocating = false;
        ToolsModifierControl.GetTool<BuildingTool>().CancelRelocate();
    }

    /// <summary>
    /// Clears the camera target and fades the panel from opacity 1 to 0 over 0.33 seconds, then
    /// hides it through the UI library; meanwhile the moving panel shows the building's name.
    /// </summary>
    private void TempHide()
    {
        ToolsModifierControl.cameraController.ClearTarget();
        ValueAnimator.Animate("Relocating", delegate(float val)
        {
            component.opacity = val;
        }, new AnimatedFloat(1f, 0f, 0.33f), delegate()
        {
            UIView.library.Hide(GetType().Name);
        });
        movingPanel.Find<UILabel>("MovingLabel").text = LocaleFormatter.FormatGeneric("BUILDING_MOVING", new object[]
        {
            buildingName
        });
        movingPanel.Show();
    }

    /// <summary>
    /// Reverse of TempHide: hides the moving panel, reopens this panel at the given world position
    /// and target, and fades it back in.
    /// </summary>
    public void TempShow(Vector3 worldPosition, InstanceID instanceID)
    {
        movingPanel.Hide();
        WorldInfoPanel.Show<ShelterWorldInfoPanel>(worldPosition, instanceID);
        ValueAnimator.Animate("Relocating", delegate(float val)
        {
            component.opacity = val;
        }, new AnimatedFloat(0f, 1f, 0.33f));
    }

    private void Update()
    {
        // While relocating, the moving panel is shown again if the tool is still relocating and
        // the panel got hidden; the return leaves the end check for a later frame.
        if (m_IsRelocating)
        {
            BuildingTool currentTool = ToolsModifierControl.GetCurrentTool<BuildingTool>();
            if (currentTool != null && IsValidTarget() && (currentTool.m_relocate != 0) && !movingPanel.isVisible)
            {
                movingPanel.Show();
                return;
            }
            // Relocation ends when the target is no longer valid or the building tool has nothing
            // to relocate; the toolbar's last tool is then reset.
            if (!IsValidTarget() || ((currentTool != null) && (currentTool.m_relocate == 0)))
            {
                ToolsModifierControl.mainToolbar.ResetLastTool();
                movingPanel.Hide();
                m_IsRelocating = false;
            }
        }
    }

    /// <summary>
    /// Unhooks itself first so each relocation handles a single completion; an empty newID keeps
    /// the current target.
    /// </summary>
    private void RelocateCompleted(InstanceID newID)
    {
        if (ToolsModifierControl.GetTool<BuildingTool>() != null)
        {
            ToolsModifierControl.GetTool<BuildingTool>().m_relocateCompleted -= RelocateCompleted;
        }
        m_IsRelocating = false;
        if(!newID.IsEmpty)
        {
            m_InstanceID = newID;
        }
        if (IsValidTarget())
        {
            BuildingTool buildingTool = ToolsModifierControl.GetTool<BuildingTool>();
            if (buildingTool == ToolsModifierControl.GetCurrentTool<BuildingTool>())
            {
                ToolsModifierControl.SetTool<DefaultTool>();
                Vector3 pos;
                Quaternion rot;
                Vector3 size;
                if (InstanceManager.GetPosition(m_InstanceID, out pos, out rot, out size))
                {
                    // Lifts the panel anchor by 80% of the building's height, e.g. a 20-unit-tall
                    // building puts it 16 units above the reported position.
                    pos.y += size.y * 0.8f;
                }
                TempShow(pos, m_InstanceID);
            }
        }
        else
        {
            // When the building is no longer valid the panel closes instead, and the default tool
            // is restored only if the building tool is still active.
            movingPanel.Hide();
            BuildingTool buildingTool2 = ToolsModifierControl.GetTool<BuildingTool>();
            if (buildingTool2 == ToolsModifierControl.GetCurrentTool<BuildingTool>())
            {
                ToolsModifierControl.SetTool<DefaultTool>();
            }
            Hide();
        }
    }

    protected override void OnHide()
    {
        // Drops the completion handler when the panel is hidden during relocation, so
        // RelocateCompleted is no longer called for this panel.
        if (m_IsRelocating && ToolsModifierControl.GetTool<BuildingTool>() != null)
        {
            ToolsModifierControl.GetTool<BuildingTool>().m_relocateCompleted -= RelocateCompleted;
        }
        movingPanel.Hide();
    }

    protected override void OnSetTarget()
    {
        RefreshEvacButton();
        bool isChecked = isCityServiceEnabled;
        if (m_OnOff.isChecked != isChecked)
        {
            // The handler is detached while syncing the checkbox, so showing a building does not
            // queue a ToggleBuilding action.
            m_OnOff.eventCheckChanged -= OnOnOffCheck;
            m_OnOff.isChecked = isChecked;
            m_OnOff.eventCheckChanged += OnOnOffCheck;
        }
        base.OnSetTarget();
    }
    
    protected override void UpdateBindings()
    {
        base.UpdateBindings();
        if (Singleton<BuildingManager>.exists && m_InstanceID.Type == InstanceType.Building && m_InstanceID.Building != 0)
        {
            ushort building = m_InstanceID.Building;
            BuildingManager instance = BuildingManager.instance;
            BuildingInfo info = instance.m_buildings.m_buffer[building].Info;
            BuildingAI buildingAI = info.m_buildingAI;
            ShelterAI shelterAI = buildingAI as ShelterAI;

            m_Type.text = BuildingManager.instance.GetDefaultBuildingName(building, InstanceID.Empty);
            m_Status.text = buildingAI.GetLocalizedStatus(building, ref instance.m_buildings.m_buffer[(int)m_InstanceID.Building]);
            m_Upkeep.text = LocaleFormatter.FormatUpkeep(buildingAI.GetResourceRate(building, ref instance.m_buildings.m_buffer[building], EconomyManager.Resource.Maintenance), false);
            m_Thumbnail.atlas = info.m_Atlas;
            m_Thumbnail.spriteName = info.m_Thumbnail;
            // The sprite's pixel size is applied only when the atlas holds the named sprite.
            if ((m_Thumbnail.atlas != null) && !string.IsNullOrEmpty(m_Thumbnail.spriteName))
            {
                UITextureAtlas.SpriteInfo info2 = m_Thumbnail.atlas[m_Thumbnail.spriteName];
                if (info2 != null)
                {
                    m_Thumbnail.size = info2.pixelSize;
                }
            }
            m_BuildingDesc.text = info.GetLocalizedDescriptionShort();
            m_BuildingInfo.text = buildingAI.GetLocalizedStats(building, ref instance.m_buildings.m_buffer[building]);
            ItemClass.Service service = info.GetService();
            // Disaster buildings are shown with the fire department icon and tooltip.
            if (service == ItemClass.Service.Disaster)
            {
                service = ItemClass.Service.FireDepartment;
            }
            if (service != ItemClass.Service.None)
            {
                string nameByValue = Utils.GetNameByValue<ItemClass.Service>(service, "Game");
                m_BuildingService.spriteName = "ToolbarIcon" + nameByValue;
                m_BuildingService.tooltip = Locale.Get("MAIN_TOOL", nameByValue);
            }
            m_BuildingService.isVisible = service != ItemClass.Service.None;
            // Relocate is enabled only when the AI reports that the building can be relocated.
            m_MoveButton.isEnabled = buildingAI != null ? buildingAI.CanBeRelocated(building, ref instance.m_buildings.m_buffer[building]) : false;
            RefreshEvacButton();
            int waterCur, waterMax, foodCur, foodMax, powerCur, powerMax;
            shelterAI.GetWaterStatus(m_InstanceID.Building, ref instance.m_buildings.m_buffer[building], out waterCur, out waterMax);
            m_ProgressBarWater.value = waterCur;
            m_ProgressBarWater.maxValue = waterMax;
            // Shown as a whole percent, e.g. 150 of 200 gives 75.
            m_ProgressLabelWater.text = Mathf.Round((float)waterCur / (float)waterMax * 100).ToString();
            shelterAI.GetFoodStatus(m_InstanceID.Building, ref instance.m_buildings.m_buffer[building], out foodCur, out foodMax);
            m_ProgressBarFood.value = foodCur;
            m_ProgressBarFood.maxValue = foodMax;
            m_ProgressLabelFood.text = Mathf.Round((float)foodCur / (float)foodMax * 100).ToString();
            shelterAI.GetElectricityStatus(m_InstanceID.Building, ref instance.m_buildings.m_buffer[building], out powerCur, out powerMax);
            m_ProgressBarPower.value = powerCur;
            m_ProgressBarPower.maxValue = powerMax;
            m_ProgressLabelPower.text = Mathf.Round((float)powerCur / (float)powerMax * 100).ToString();
        }
    }


    public void OnRelocateBuilding()
    {
        if (ToolsModifierControl.GetTool<BuildingTool>() != null)
        {
            ToolsModifierControl.GetTool<BuildingTool>().m_relocateCompleted += RelocateCompleted;
        }
        // The tool is given no prefab and this building's id as m_relocate; Update and
        // RelocateCompleted then watch m_relocate.
        ToolsModifierControl.keepThisWorldInfoPanel = true;
        BuildingTool buildingTool = ToolsModifierControl.SetTool<BuildingTool>();
        buildingTool.m_prefab = null;
        buildingTool.m_relocate = m_InstanceID.Building;
        m_IsRelocating = true;
        TempHide();
    }

    /// <summary>
    /// Needs an evacuation bus transport info and a non-zero building; the transport tool gets
    /// both, then line editing and escape route deactivation run together as one simulation action.
    /// </summary>
    public void OnDrawRoute()
    {
        TransportInfo info = TransportManager.instance.GetTransportInfo(TransportInfo.TransportType.EvacuationBus);
        ushort building = m_InstanceID.Building;

        if (info != null && building != 0 )
        {
            TransportTool tool = ToolsModifierControl.SetTool<TransportTool>();
            
            if (tool != null)
            {
                tool.m_prefab = info;
                tool.m_building = building;
            
                SimulationManager.instance.AddAction(() =>
                {
                    tool.StartEditingBuildingLine((info), building);
                    BuildingManager.instance.m_escapeRoutes.Deactivate();               
                });
            }
        }
    }

    public void OnDeleteRoute()
    {
        ushort building = m_InstanceID.Building;
        if (building != 0)
        {
            // Finds and releases this building's line inside a simulation action; a line id of 0
            // means there is none, so nothing is released.
            SimulationManager.instance.AddAction(() =>
            {
                ushort buildingLine = TransportTool.FindBuildingLine(building);
                if (buildingLine != 0)
                {
                    TransportManager.instance.ReleaseLine(buildingLine);
                }                
            });
        }
    }
}
