/*
 * Extends the building info panel with production on/off switching, city-policy toggling,
 * rebuilding of a collapsed building along with its sub-buildings, and relocation through the
 * BuildingTool. Each time UpdateBindings runs, it rereads the selected building from the
 * BuildingManager buffer to set the rebuild and relocate buttons, the upkeep and the thumbnail.
 * Changes to simulation state (production rate, policies, rebuilding) are queued as
 * SimulationManager actions. Relocation is a sequence: OnRelocateBuilding subscribes
 * RelocateCompleted, switches to the BuildingTool and fades the panel out. Update ends it early if
 * the tool stops relocating, and RelocateCompleted or the moving panel's Close button finishes it,
 * with subclasses reopening the panel through TempShow.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using System.Collections;
using UnityEngine;
using System;

using ICities;
using static ColossalFramework.Plugins.PluginManager;



public abstract class EventBuildingWorldInfoPanel : BuildingWorldInfoPanel
{
    UIButton m_relocateButton;
    UIButton m_RebuildButton;
    UILabel m_upkeep;

    public Color m_policyActiveColor;
    public Color m_policyInactiveColor;
    UISprite m_thumbnail;
    
    /// <summary>
    /// Shared moving panel, looked up and cached on first use through the movingPanel property.
    /// </summary>
    protected UIComponent m_movingPanel;
    /// <summary>
    /// True from OnRelocateBuilding until relocation ends; Update and OnHide act on relocation
    /// state only while it is set.
    /// </summary>
    protected bool m_isRelocating;

    UIComponent m_policiesTooltip;
    public UIComponent movingPanel
    {
        get
        {
            // The first access finds the global "MovingPanel", attaches the Close handler and
            // hides the panel; later accesses reuse the cached reference, so the handler is
            // attached once per panel instance.
            if (m_movingPanel == null)
            {
                m_movingPanel = UIView.Find("MovingPanel");
                m_movingPanel.Find<UIButton>("Close").eventClick += OnMovingPanelCloseClicked;
                m_movingPanel.Hide();
            }
            return m_movingPanel;
        }
    }
    protected UIComponent policiesTooltip
    {
        get
        {
            // The lookup is cached only once it returns something; a null result is looked up
            // again on the next access.
            if (m_policiesTooltip == null)
            {
                m_policiesTooltip = UIView.Find("FootballPoliciesTooltip");
            }
            return m_policiesTooltip;
        }
    }

    /// <summary>
    /// Runs as a simulation action and sets the building's production rate through its AI, 100 when
    /// enabled and 0 when disabled; the single yield ends the enumerator after one step.
    /// </summary>
    protected IEnumerator ToggleBuilding(ushort id, bool value)
    {
        if (Singleton<BuildingManager>.exists)
        {
            var buildingInfo = Singleton<BuildingManager>.instance.m_buildings.m_buffer[id].Info;

            buildingInfo.m_buildingAI.SetProductionRate(id, ref Singleton<BuildingManager>.instance.m_buildings.m_buffer[id],
                (value) ? (byte)100 : (byte)0);
        }

        yield return 0;
    }

    public bool isCityServiceEnabled
    {
        get
        {
            // Enabled means a nonzero production rate; reads false when no building is selected or
            // the manager does not exist.
            return Singleton<BuildingManager>.exists && m_InstanceID.Building != 0 &&
                (Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_InstanceID.Building].m_productionRate != 0);
        }
        set
        {
            // The setter only queues ToggleBuilding, so the getter can report the old value until
            // the simulation has run the action.
            if (Singleton<SimulationManager>.exists && m_InstanceID.Building != 0)
            {
                Singleton<SimulationManager>.instance.AddAction(ToggleBuilding(m_InstanceID.Building, value));
            }
        }
    }

    protected override void Start()
    {
        base.Start();
        m_relocateButton = Find<UIButton>("RelocateAction");
        m_RebuildButton = Find<UIButton>("RebuildButton");
        // Hidden at start; UpdateBindings shows it only while the building is collapsed.
        m_RebuildButton.isVisible = false;
        m_thumbnail = Find<UISprite>("Thumbnail");
        m_upkeep = Find<UILabel>("LabelUpkeep");
    }
    protected override void UpdateBindings()
    {
        base.UpdateBindings();

        if (Singleton<BuildingManager>.exists && m_InstanceID.Type == InstanceType.Building && m_InstanceID.Building != 0)
        {
            var buildingID = m_InstanceID.Building;

            var b = Singleton<BuildingManager>.instance;
            var data = Singleton<BuildingManager>.instance.m_buildings.m_buffer[buildingID];
            var info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[buildingID].Info;
            var ai = info.m_buildingAI;

            // A collapsed building gets the rebuild button in place of relocate: the tooltip is
            // the disaster-service message when IsDisasterServiceRequired holds, otherwise the
            // relocation cost. The button is visible only with the Natural Disasters expansion and
            // is enabled according to CanRebuild.
            if ((data.m_flags & Building.Flags.Collapsed) != Building.Flags.None)
            {
                m_RebuildButton.tooltip = IsDisasterServiceRequired() ? Locale.Get("CITYSERVICE_TOOLTIP_DISASTERSERVICEREQUIRED") : LocaleFormatter.FormatCost(ai.GetRelocationCost(), false);
                m_RebuildButton.isVisible = Singleton<LoadingManager>.instance.SupportsExpansion(Expansion.NaturalDisasters);
                m_RebuildButton.isEnabled = CanRebuild();
                m_relocateButton.isVisible = false;
            }
            else
            {
                m_RebuildButton.isVisible = false;
                m_relocateButton.isVisible = true;
            }
            // Upkeep is the AI's Maintenance resource rate for this building.
            m_upkeep.text = LocaleFormatter.FormatUpkeep(ai.GetResourceRate(buildingID, ref b.m_buildings.m_buffer[buildingID], EconomyManager.Resource.Maintenance), false);
            m_thumbnail.spriteName = info.m_InfoTooltipThumbnail;
        }
    }
    protected virtual void Update()
    {
        // While relocating, the moving panel is shown as long as a current BuildingTool still has
        // a nonzero m_relocate and the target is valid. An invalid target or a tool that stopped
        // relocating resets the toolbar and ends relocation. With no current BuildingTool and a
        // valid target, neither branch runs.
        if (m_isRelocating)
        {
            var tool = ToolsModifierControl.GetCurrentTool<BuildingTool>();
            if (tool != null && IsValidTarget() && tool.m_relocate != 0)
            {
                if (!movingPanel.isVisible)
                    movingPanel.Show();
            }
            else if (!IsValidTarget() || (tool != null && tool.m_relocate == 0))
            {
                ToolsModifierControl.mainToolbar.ResetLastTool();
                movingPanel.Hide();
                m_isRelocating = false;
            }
        }
    }

    /// <summary>
    /// Reads the policy state now and queues the opposite change; two calls made before the
    /// simulation runs both read the same state and queue the same change.
    /// </summary>
    protected void TogglePolicy(DistrictPolicies.Policies policy)
    {
        if (Singleton<DistrictManager>.instance.IsCityPolicySet(policy))
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                Singleton<DistrictManager>.instance.UnsetCityPolicy(policy);
            });
        }
        else
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                Singleton<DistrictManager>.instance.SetCityPolicy(policy);
            });
        }
    }
    /// <summary>
    /// Sets every state color, so the button keeps color c whether it is normal, focused, hovered
    /// or pressed.
    /// </summary>
    protected void ColorButton(UIButton b, Color c)
    {
        b.color = c;
        b.focusedColor = c;
        b.hoveredColor = c;
        b.pressedColor = c;
    }

    /// <summary>
    /// Money is stored in hundredths: 12345 becomes 123.45 before it is formatted with the no-cents
    /// format and the locale's culture.
    /// </summary>
    protected string FormatMoney(int money) => (money / 100.0).ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);
    protected string FormatMoney(ulong money) => (money / 100.0).ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);

    /// <summary>
    /// True only when a building is selected, its m_levelUpProgress equals 0xFF, it has an Info,
    /// and PeekResource reports that the full relocation cost can be taken from Construction.
    /// </summary>
    public bool CanRebuild()
    {
        var buildingID = m_InstanceID.Building;

        if (buildingID != 0)
        {
            var data = Singleton<BuildingManager>.instance.m_buildings.m_buffer[buildingID];
            if (data.m_levelUpProgress == 0xFF)
            {
                var info = data.Info;
                if (info != null)
                {
                    var cost = info.m_buildingAI.GetRelocationCost();
                    if (Singleton<EconomyManager>.instance.PeekResource(EconomyManager.Resource.Construction, cost) == cost)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// The queued action checks the Collapsed flag again inside the simulation, charges the
    /// relocation cost, puts the building back at its own position and angle, and then recreates
    /// its sub-buildings.
    /// </summary>
    public void OnRebuildClicked()
    {
        var buildingID = m_InstanceID.Building;
        if (buildingID != 0)
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                var buildingManager = Singleton<BuildingManager>.instance;
                var info = buildingManager.m_buildings.m_buffer[buildingID].Info;
                if (info != null && ((buildingManager.m_buildings.m_buffer[buildingID].m_flags & Building.Flags.Collapsed) != Building.Flags.None))
                {
                    var cost = info.m_buildingAI.GetRelocationCost();
                    // The fetch result is not checked here; the button's enabled state comes from
                    // CanRebuild.
                    Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Construction, cost, info.m_class);

                    var position = buildingManager.m_buildings.m_buffer[buildingID].m_position;
                    var angle = buildingManager.m_buildings.m_buffer[buildingID].m_angle;

                    // Passing the existing ID makes RebuildBuilding relocate this building in
                    // place instead of creating a new one.
                    RebuildBuilding(info, position, angle, buildingID, info.m_fixedHeight);

                    if (info.m_subBuildings != null && info.m_subBuildings.Length != 0) // rebuild sub-buildings
                    {
                        var data = new Matrix4x4();
                        // This matrix maps sub-building offsets into world space; the angle in
                        // radians is converted to degrees (factor 57.29578) and rotated about the
                        // down axis.
                        data.SetTRS(position, Quaternion.AngleAxis((angle * 57.29578f), Vector3.down), Vector3.one);

                        for (int i = 0; i < info.m_subBuildings.Length; i++)
                        {
                            BuildingInfo subInfo = info.m_subBuildings[i].m_buildingInfo;
                            Vector3 pos = data.MultiplyPoint(info.m_subBuildings[i].m_position);
                            // Converts the sub-building's angle from degrees to radians (factor
                            // 0.0174532924) and adds the parent's angle.
                            float subAngle = (info.m_subBuildings[i].m_angle * 0.0174532924f + angle);
                            var fixedHeight = info.m_subBuildings[i].m_fixedHeight;

                            // Passing ID 0 makes RebuildBuilding create a new building.
                            var subID = RebuildBuilding(subInfo, pos, subAngle, 0, fixedHeight);

                            // Links the sub-buildings as a chain, because buildingID moves on to
                            // each new sub. For a parent P with subs A and B: P.m_subBuilding = A,
                            // A.m_parentBuilding = P, A.m_subBuilding = B, B.m_parentBuilding = A.
                            // A sub that returns ID 0 is skipped, and the next one attaches to the
                            // last linked building.
                            if (buildingID != 0 && subID != 0)
                            {
                                buildingManager.m_buildings.m_buffer[buildingID].m_subBuilding = subID;
                                buildingManager.m_buildings.m_buffer[subID].m_parentBuilding = buildingID;
                                buildingManager.m_buildings.m_buffer[subID].m_flags |= Building.Flags.Untouchable;

                                buildingID = subID;
                            }
                        }
                    }
                }
            });
        }
    }
    /// <summary>
    /// With a nonzero ID it relocates that building. With ID 0 it creates a new building from the
    /// simulation randomizer and the current build index, sets FixedHeight when requested and
    /// advances the build index. On success it updates the guide and coverage for public services
    /// and plays the placement effect. It returns the resulting ID.
    /// </summary>
    private ushort RebuildBuilding(BuildingInfo info, Vector3 position, float angle, ushort buildingID, bool fixedHeight)
    {
        var bm = Singleton<BuildingManager>.instance;
        bool success = false;
        ushort newID = 0;

        if (buildingID != 0)
        {
            bm.RelocateBuilding(buildingID, position, angle);
            newID = buildingID;
            success = true;
        }
        else
        {
            if (bm.CreateBuilding(out newID,
                                  ref Singleton<SimulationManager>.instance.m_randomizer,
                                  info,
                                  position,
                                  angle,
                                  0,
                                  Singleton<SimulationManager>.instance.m_currentBuildIndex))
            {
                if (fixedHeight)
                {
                    bm.m_buildings.m_buffer[newID].m_flags |= Building.Flags.FixedHeight;
                }

                Singleton<SimulationManager>.instance.m_currentBuildIndex += 1u;
                success = true;
            }
        }
        if (success)
        {
            ItemClass @class = info.m_class;
            int serviceIndex = ItemClass.GetPublicServiceIndex(@class.m_service);
            // An index of -1 means the class is not a public service, so the guide and coverage
            // updates are skipped.
            if (serviceIndex != -1)
            {
                Singleton<GuideManager>.instance.m_serviceNotUsed[serviceIndex].Disable();
                Singleton<GuideManager>.instance.m_serviceNeeded[serviceIndex].Deactivate();
                Singleton<CoverageManager>.instance.CoverageUpdated(@class.m_service, @class.m_subService, @class.m_level);
            }
            BuildingTool.DispatchPlacementEffect(info, 0, position, angle, info.m_cellWidth, info.m_cellLength, false, false);
        }
        return newID;
    }
    /// <summary>
    /// True when a building is selected and its m_levelUpProgress is not 255, the opposite of the
    /// progress check in CanRebuild.
    /// </summary>
    private bool IsDisasterServiceRequired()
    {
        var buildingID = m_InstanceID.Building;

        return buildingID != 0 && !(Singleton<BuildingManager>.instance.m_buildings.m_buffer[buildingID].m_levelUpProgress == 255);
    }

    protected void OnMovingPanelCloseClicked(UIComponent comp, UIMouseEventParameter p)
    {
        // Clearing the flag first stops Update and OnHide from treating relocation as still in
        // progress.
        m_isRelocating = false;
        ToolsModifierControl.GetTool<BuildingTool>().CancelRelocate();
    }
    public void OnRelocateBuilding()
    {
        // Subscribes before the tool switch; RelocateCompleted removes the handler again, and so
        // does OnHide while relocating.
        if (ToolsModifierControl.GetTool<BuildingTool>() != null)
            ToolsModifierControl.GetTool<BuildingTool>().m_relocateCompleted += RelocateCompleted;
        
        ToolsModifierControl.keepThisWorldInfoPanel = true;
        var buildingTool = ToolsModifierControl.SetTool<BuildingTool>();
        buildingTool.m_prefab = null;
        // Update treats a nonzero m_relocate as relocation still in progress.
        buildingTool.m_relocate = m_InstanceID.Building;
        m_isRelocating = true;
        TempHide();
    }
    protected void TempHide()
    {
        // Clears the camera target, fades the panel from opacity 1 to 0 over 0.33 seconds and then
        // hides it by its type name, while the moving panel shows the building's name.
        ToolsModifierControl.cameraController.ClearTarget();

        ValueAnimator.Animate("Relocating",
            val =>
            {
                component.opacity = val;
            },
            new AnimatedFloat(1f, 0f, 0.33f),
            () =>
            {
                UIView.library.Hide(GetType().Name);
            }
        );

        movingPanel.Find<UILabel>("MovingLabel").text = LocaleFormatter.FormatGeneric("BUILDING_MOVING", buildingName);
        movingPanel.Show();
    }
    protected void RelocateCompleted(InstanceID newID)
    {
        // Unsubscribes first, so each subscription from OnRelocateBuilding is handled once.
        if (ToolsModifierControl.GetTool<BuildingTool>() != null)
            ToolsModifierControl.GetTool<BuildingTool>().m_relocateCompleted -= RelocateCompleted;

        m_isRelocating = false;
        // An empty ID keeps the current selection; otherwise the panel follows the building's new
        // ID.
        if (!newID.IsEmpty)
            m_InstanceID = newID;

        // If the building is still valid and the BuildingTool is current, the panel switches to
        // the default tool and reopens through TempShow at the building's position, raised by 0.8
        // of its height when GetPosition succeeds. Otherwise it hides the moving panel, drops the
        // tool and closes the panel.
        if (IsValidTarget())
        {
            var tool = ToolsModifierControl.GetTool<BuildingTool>();
            if (tool == ToolsModifierControl.GetCurrentTool<BuildingTool>())
            {
                ToolsModifierControl.SetTool<DefaultTool>();
                Vector3 cameraPosition;
                Quaternion cameraRotation;
                Vector3 cameraSize;
                if (InstanceManager.GetPosition(m_InstanceID, out cameraPosition, out cameraRotation, out cameraSize))
                {
                    cameraPosition.y += cameraSize.y * 0.8f;
                }
                TempShow(cameraPosition, m_InstanceID);
            }
        }
        else
        {
            movingPanel.Hide();
            var tool = ToolsModifierControl.GetTool<BuildingTool>();
            if (tool == ToolsModifierControl.GetCurrentTool<BuildingTool>())
            {
                ToolsModifierControl.SetTool<DefaultTool>();
            }
            Hide();
        }
    }

    protected override void OnHide()
    {
        // The handler is removed only while relocating, which is the only time OnRelocateBuilding
        // has added it.
        if (m_isRelocating && ToolsModifierControl.GetTool<BuildingTool>() != null)
            ToolsModifierControl.GetTool<BuildingTool>().m_relocateCompleted -= RelocateCompleted;

        movingPanel.Hide();
    }

    /// <summary>
    /// Subclasses reopen the panel at the given world position for the given instance after
    /// relocation.
    /// </summary>
    public abstract void TempShow(Vector3 worldPosition, InstanceID instanceID);
}
