/*
 * Lets the player paint, erase, select and specialize districts or parks on a 512-by-512 ownership
 * grid, where each cell holds up to four ids with blend weights. Mouse events in OnToolGUI do no
 * work themselves: they queue coroutines with SimulationManager.AddAction, and those coroutines
 * and SimulationStep change the shared fields m_district, m_painting, m_erasing and
 * m_lastPaintPosition. OnToolLateUpdate builds the mouse ray, and SimulationStep raycasts it to
 * get m_mousePosition. While a stroke is active, each step calls ApplyBrush along the segment from
 * the previous hit to the current one. ApplyBrush sets cell weights with a falloff, then runs up
 * to ten neighbour-smoothing passes over the changed area before reporting that rectangle to
 * DistrictManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.DataBinding;
using ColossalFramework.Plugins;
using ColossalFramework.Globalization;
using ColossalFramework.Threading;

/// <summary>
/// The public fields are settings that are read every frame. The private fields are shared between
/// the GUI callback, the queued coroutines and SimulationStep.
/// </summary>
public class DistrictTool : ToolBase
{
    /// <summary>
    /// Decides what a left click does in OnToolGUI, which cursor is shown, and whether a brush is
    /// drawn.
    /// </summary>
    public Mode m_mode;
    /// <summary>
    /// Chooses the district grid or the park grid for every read and write. It also chooses which
    /// highlight, overlay, create, sample and limit calls are used.
    /// </summary>
    public Layer m_layer;
    public Texture2D m_brush;
    /// <summary>
    /// Read only when a park is created in StartPaintDistrict and when OnToolLateUpdate picks the
    /// forced info mode.
    /// </summary>
    public DistrictPark.ParkType m_parkType = DistrictPark.ParkType.Generic;
    /// <summary>
    /// The policy that Specialize adds or removes and that Unspecialize uses to pick a group.
    /// OnDisable resets it to None.
    /// </summary>
    public DistrictPolicies.Policies m_specialization = DistrictPolicies.Policies.None;
    /// <summary>
    /// This is not the radius itself. ApplyBrush(byte) turns it into size*0.35+19.2, so the default
    /// 200 gives a radius of 89.2. OnToolLateUpdate passes the raw value to SetBrush for display.
    /// </summary>
    public float m_brushSize = 200f;
    public CursorInfo m_paintCursor;
    public CursorInfo m_eraseCursor;
    public CursorInfo m_oilSpecializationCursor;
    public CursorInfo m_oreSpecializationCursor;
    public CursorInfo m_farmingSpecializationCursor;
    public CursorInfo m_forestSpecializationCursor;
    public CursorInfo m_genericSpecializationCursor;
    public CursorInfo m_leisureSpecializationCursor;
    public CursorInfo m_touristSpecializationCursor;
    public CursorInfo m_organicSpecializationCursor;
    public CursorInfo m_genericCommercialSpecializationCursor;
    public CursorInfo m_selfsufficientSpecializationCursor;
    public CursorInfo m_genericResidentialSpecializationCursor;
    public CursorInfo m_hightechSpecializationCursor;
    public CursorInfo m_genericOfficeSpecializationCursor;

    /// <summary>
    /// Id of the district or park under the cursor, or of the one being painted; 0 means none.
    /// SimulationStep writes it while hovering. StartPaintDistrict writes it when it creates a new
    /// area, and StartErasingDistrict clears it.
    /// </summary>
    private byte m_district;
    private Vector3 m_mousePosition;
    /// <summary>
    /// End point of the previous brush segment. The value -100000 on every axis means there is no
    /// previous point. ApplyBrush detects this with x &lt; -50000 and starts the segment at the
    /// current position, so a new stroke begins as a single dab.
    /// </summary>
    private Vector3 m_lastPaintPosition;
    /// <summary>
    /// Written in OnToolLateUpdate and read in SimulationStep.
    /// </summary>
    private Ray m_mouseRay;
    private float m_mouseRayLength;
    /// <summary>
    /// Every coroutine sets these two together, and none sets both true at once.
    /// </summary>
    private bool m_painting;
    private bool m_erasing;
    /// <summary>
    /// When this is false, SimulationStep skips the raycast and reports RaycastFailed.
    /// </summary>
    private bool m_mouseRayValid;
    /// <summary>
    /// Returned by GetErrors. It stays Pending after enable or disable until SimulationStep sets
    /// it.
    /// </summary>
    [NonSerialized]
    private ToolErrors m_errors;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// MouseDown is ignored while the pointer is over UI, but MouseUp is not. Releasing the button
    /// over a panel therefore still ends a stroke. Each reaction is queued with AddAction rather
    /// than run here.
    /// </summary>
    protected override void OnToolGUI(Event e)
    {
        if (!m_toolController.IsInsideUI && e.type == EventType.MouseDown)
        {
            if (e.button == 0)
            {
                if (m_mode == Mode.Paint)
                {
                    SimulationManager.instance.AddAction(this.StartPaintDistrict());
                }
                else if (m_mode == Mode.Erase)
                {
                    SimulationManager.instance.AddAction(this.StartErasingDistrict());
                }
                else if (m_mode == Mode.Select)
                {
                    SimulationManager.instance.AddAction(this.SelectDistrict());
                }
                else if (m_mode == Mode.Specialize)
                {
                    SimulationManager.instance.AddAction(this.SetSpecialization(true, m_specialization));
                }
                else if (m_mode == Mode.Unspecialize)
                {
                    SimulationManager.instance.AddAction(this.ResetSpecialization(m_specialization));
                }
            }
            else if (e.button == 1)
            {
                // Right button: in Paint mode it starts an erase stroke, and in Specialize mode it
                // removes the policy. The other modes ignore it.
                if (m_mode == Mode.Paint)
                {
                    SimulationManager.instance.AddAction(this.StartErasingDistrict());
                }
                else if (m_mode == Mode.Specialize)
                {
                    SimulationManager.instance.AddAction(this.SetSpecialization(false, m_specialization));
                }
            }
        }
        else if (e.type == EventType.MouseUp)
        {
            // Stops whichever stroke the matching MouseDown started: left ends painting and right
            // ends the erase begun by a right click in Paint mode.
            if (m_mode == Mode.Paint)
            {
                if (e.button == 0)
                {
                    SimulationManager.instance.AddAction(this.StopPaintingDistrict());
                }
                else if (e.button == 1)
                {
                    SimulationManager.instance.AddAction(this.StopErasingDistrict());
                }
            }
            else if (m_mode == Mode.Erase && e.button == 0)
            {
                SimulationManager.instance.AddAction(this.StopErasingDistrict());
            }
        }
    }

    /// <summary>
    /// Clears any leftover stroke state. It queues CheckDistricts so that ids with no painted area
    /// are released before the tool is used.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        m_painting = false;
        m_erasing = false;
        m_errors = ToolBase.ToolErrors.Pending;
        SimulationManager.instance.AddAction(CheckDistricts());
    }

    /// <summary>
    /// Removes the cursor, brush, overlays and highlights, and drops the chosen specialization so
    /// the next activation starts without one.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        this.ToolCursor = null;
        m_toolController.SetBrush(null, Vector3.zero, 1f);
        m_specialization = DistrictPolicies.Policies.None;
        DistrictManager.instance.DistrictsVisible = false;
        DistrictManager.instance.ParksVisible = false;
        DistrictManager.instance.HighlightDistrict = -1;
        DistrictManager.instance.HighlightPark = -1;
        m_painting = false;
        m_erasing = false;
        m_mouseRayValid = false;
        m_errors = ToolBase.ToolErrors.Pending;
    }

    /// <summary>
    /// Picks the cursor every frame. Specialize shows the cursor of the chosen specialization.
    /// Unspecialize shows a generic cursor for the group the policy belongs to.
    /// </summary>
    protected override void OnToolUpdate()
    {
        if (m_mode == Mode.Specialize)
        {
            if (m_specialization == DistrictPolicies.Policies.Oil)
            {
                // Policies not listed in this chain fall through to a null cursor.
                this.ToolCursor = m_oilSpecializationCursor;
        }
            else if (m_specialization == DistrictPolicies.Policies.Ore)
            {
                this.ToolCursor = m_oreSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Forest)
            {
                this.ToolCursor = m_forestSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Farming)
            {
                this.ToolCursor = m_farmingSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Leisure)
            {
                this.ToolCursor = m_leisureSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Tourist)
            {
                this.ToolCursor = m_touristSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Organic)
            {
                this.ToolCursor = m_organicSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Selfsufficient)
            {
                this.ToolCursor = m_selfsufficientSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Hightech)
            {
                this.ToolCursor = m_hightechSpecializationCursor;
            }
            else
            {
                this.ToolCursor = null;
            }
        }
        else if (m_mode == Mode.Unspecialize)
        {
            // Oil, Ore, Forest and Farming share the generic cursor, matching the group that
            // ResetSpecialization clears together.
            if (m_specialization == DistrictPolicies.Policies.Forest)
            {
                this.ToolCursor = m_genericSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Farming)
            {
                this.ToolCursor = m_genericSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Oil)
            {
                this.ToolCursor = m_genericSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Ore)
            {
                this.ToolCursor = m_genericSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Leisure)
            {
                // Leisure, Tourist and Organic share the generic commercial cursor. Selfsufficient
                // and Hightech each have their own generic cursor.
                this.ToolCursor = m_genericCommercialSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Tourist)
            {
                this.ToolCursor = m_genericCommercialSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Organic)
            {
                this.ToolCursor = m_genericCommercialSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Selfsufficient)
            {
                this.ToolCursor = m_genericResidentialSpecializationCursor;
            }
            else if (m_specialization == DistrictPolicies.Policies.Hightech)
            {
                this.ToolCursor = m_genericOfficeSpecializationCursor;
            }
            else
            {
                this.ToolCursor = null;
            }
        }
        else if (m_mode == Mode.Paint)
        {
            this.ToolCursor = m_paintCursor;
        }
        else if (m_mode == Mode.Erase)
        {
            this.ToolCursor = m_eraseCursor;
        }
        else
        {
            this.ToolCursor = null;
        }

        // Tool info is shown only while the pointer is over the world and visible.
        if (!m_toolController.IsInsideUI && Cursor.visible)
        {
            this.ShowToolInfo(true, null, m_mousePosition);
        }
        else
        {
            this.ShowToolInfo(false, null, m_mousePosition);
        }
    }

    /// <summary>
    /// Highlights m_district on the active layer only. -1 clears the highlight, and so does an id
    /// of 0 or a pointer over UI or hidden.
    /// </summary>
    protected override void OnToolLateUpdate()
    {
        if (m_district != 0 && m_layer == Layer.Districts && !m_toolController.IsInsideUI && Cursor.visible)
        {
            DistrictManager.instance.HighlightDistrict = m_district;
        }
        else
        {
            DistrictManager.instance.HighlightDistrict = -1;
        }
        if (m_district != 0 && m_layer == Layer.Parks && !m_toolController.IsInsideUI && Cursor.visible)
        {
            DistrictManager.instance.HighlightPark = m_district;
        }
        else
        {
            DistrictManager.instance.HighlightPark = -1;
        }
        // Exactly one overlay is visible, following m_layer.
        DistrictManager.instance.DistrictsVisible = m_layer == Layer.Districts;
        DistrictManager.instance.ParksVisible = m_layer == Layer.Parks;
        // An info mode is forced only while painting or erasing parks, chosen by the category of
        // m_parkType. Every other case forces None, so leaving park painting resets the view.
        if ((m_mode == Mode.Paint || m_mode == Mode.Erase) && m_layer == Layer.Parks)
        {
            if (DistrictPark.IsIndustryType(m_parkType))
            {
                ToolBase.ForceInfoMode(InfoManager.InfoMode.NaturalResources, InfoManager.SubInfoMode.None);
            }
            else if (DistrictPark.IsParkType(m_parkType))
            {
                ToolBase.ForceInfoMode(InfoManager.InfoMode.Entertainment, InfoManager.SubInfoMode.WindPower);
            }
            else
            {
                ToolBase.ForceInfoMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.None);
            }
        }
        else
        {
            ToolBase.ForceInfoMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.None);
        }
        // This block is skipped while the pointer is over UI. The ray, the validity flag and the
        // brush then keep their last values.
        if (!m_toolController.IsInsideUI)
        {
            Vector3 mousePosition = Input.mousePosition;
            m_mouseRay = Camera.main.ScreenPointToRay(mousePosition);
            m_mouseRayLength = Camera.main.farClipPlane;
            // IsInsideUI is already false inside this block, so in practice the validity here
            // follows Cursor.visible.
            m_mouseRayValid = !this.m_toolController.IsInsideUI && Cursor.visible;
            // Modes that act on a single district hide the brush. Paint and Erase draw it at the
            // last raycast hit.
            if (m_mode == Mode.Select || m_mode == Mode.Specialize || m_mode == Mode.Unspecialize)
            {
                m_toolController.SetBrush(null, Vector3.zero, 1f);
            }
            else
            {
                m_toolController.SetBrush(this.m_brush, this.m_mousePosition, this.m_brushSize);
            }
        }
    }

    /// <summary>
    /// Acts on the district under m_mousePosition from the most recent SimulationStep. When the
    /// lookup returns 0 nothing changes. A value of true sets the policy and false unsets it.
    /// </summary>
    private IEnumerator SetSpecialization(bool value, DistrictPolicies.Policies policy)
    {
        byte district = DistrictManager.instance.GetDistrict(m_mousePosition);
        if (district != 0)
        {
            if (value)
            {
                DistrictManager.instance.SetDistrictPolicy(policy, district);
            }
            else
            {
                DistrictManager.instance.UnsetDistrictPolicy(policy, district);
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Removes every specialization in the same group as policy, not just that one policy.
    /// </summary>
    private IEnumerator ResetSpecialization(DistrictPolicies.Policies policy)
    {
        byte district = DistrictManager.instance.GetDistrict(m_mousePosition);
        if (district != 0)
        {
            // Turns the policy into a Specialization flag by using its low five bits as a bit
            // index. The tests below match only if that bit lines up with the flags named there.
            DistrictPolicies.Specialization s = (DistrictPolicies.Specialization)(1 << ((int)policy & 31));
            // The industrial group: any of Forest, Farming, Oil or Ore clears all four.
            if ((s & (DistrictPolicies.Specialization.Forest | DistrictPolicies.Specialization.Farming | DistrictPolicies.Specialization.Oil | DistrictPolicies.Specialization.Ore)) != DistrictPolicies.Specialization.None)
            {
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Oil, district);
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Ore, district);
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Forest, district);
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Farming, district);
            }
            else if ((s & (DistrictPolicies.Specialization.Leisure | DistrictPolicies.Specialization.Tourist | DistrictPolicies.Specialization.Organic)) != DistrictPolicies.Specialization.None)
            {
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Leisure, district);
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Tourist, district);
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Organic, district);
            }
            else if ((s & DistrictPolicies.Specialization.Selfsufficient) != DistrictPolicies.Specialization.None)
            {
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Selfsufficient, district);
            }
            else if ((s & DistrictPolicies.Specialization.Hightech) != DistrictPolicies.Specialization.None)
            {
                DistrictManager.instance.UnsetDistrictPolicy(DistrictPolicies.Policies.Hightech, district);
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Scans ids 1 to 127 of both buffers; id 0 is skipped because it means no district throughout
    /// this code. It releases every entry that has flags set but a total alpha of 0.
    /// </summary>
    private IEnumerator CheckDistricts()
    {
        District[] districts = DistrictManager.instance.m_districts.m_buffer;
        for (int i = 1; i < 128; i++)
        {
            if (districts[i].m_flags != District.Flags.None && districts[i].m_totalAlpha == 0)
            {
                DistrictManager.instance.ReleaseDistrict((byte)i);
            }
        }
        DistrictPark[] parks = DistrictManager.instance.m_parks.m_buffer;
        for (int j = 1; j < 128; j++)
        {
            if (parks[j].m_flags != DistrictPark.Flags.None && parks[j].m_totalAlpha == 0)
            {
                DistrictManager.instance.ReleasePark((byte)j);
            }
        }
        yield return 0;
    }

    /// <summary>
    /// m_district already holds what SimulationStep sampled under the cursor. A click inside an
    /// existing district keeps painting it. Only a click with nothing under the cursor, inside the
    /// game area, creates a new district or park.
    /// </summary>
    private IEnumerator StartPaintDistrict()
    {
        if (m_district == 0 && !GameAreaManager.instance.PointOutOfArea(m_mousePosition))
        {
            byte district;
            if (m_layer == Layer.Districts && DistrictManager.instance.CreateDistrict(out district))
            {
                m_district = district;
            }
            else if (m_layer == Layer.Parks && DistrictManager.instance.CreatePark(out district, m_parkType, DistrictPark.ParkLevel.Level1))
            {
                m_district = district;
            }
        }
        // Resets the segment start so the first brush step does not draw a line from an older
        // position.
        m_lastPaintPosition = new Vector3(-100000f, -100000f, -100000f);
        // If no id is held (creation returned false, or the point is outside the area), painting
        // does not start. SimulationStep then keeps sampling as if hovering.
        m_painting = (m_district != 0);
        m_erasing = false;
        yield return 0;
    }

    /// <summary>
    /// Ends the stroke. The names-modified call for the current layer is made once here, at the end
    /// of the stroke, not on every brush step.
    /// </summary>
    private IEnumerator StopPaintingDistrict()
    {
        m_painting = false;
        m_erasing = false;
        if (m_layer == Layer.Districts)
        {
            DistrictManager.instance.NamesModified();
        }
        else
        {
            DistrictManager.instance.ParkNamesModified();
        }
        yield return 0;
    }

    /// <summary>
    /// Clearing m_district removes the highlight during the erase. While m_erasing is set,
    /// SimulationStep paints id 0 and skips hover sampling.
    /// </summary>
    private IEnumerator StartErasingDistrict()
    {
        m_district = 0;
        m_lastPaintPosition = new Vector3(-100000f, -100000f, -100000f);
        m_painting = false;
        m_erasing = true;
        yield return 0;
    }

    private IEnumerator StopErasingDistrict()
    {
        m_painting = false;
        m_erasing = false;
        if (m_layer == Layer.Districts)
        {
            DistrictManager.instance.NamesModified();
        }
        else
        {
            DistrictManager.instance.ParkNamesModified();
        }
        yield return 0;
    }

    /// <summary>
    /// Opens the info panel for the district or park under the cursor, or hides all world info
    /// panels when the sample returns 0. The panel calls are handed to ThreadHelper.dispatcher
    /// rather than made inside the queued action.
    /// </summary>
    private IEnumerator SelectDistrict()
    {
        if (m_layer == Layer.Districts)
        {
            byte district = DistrictManager.instance.SampleDistrict(m_mousePosition);
            if (district > 0)
            {
                // The delegate reads m_mousePosition when it runs, not when it is queued, because
                // it captures this rather than a copy of the field.
                InstanceID id = InstanceID.Empty;
                id.District = district;
                ThreadHelper.dispatcher.Dispatch(delegate
                {
                    DefaultTool.OpenWorldInfoPanel(id, m_mousePosition);
                });
            }
            else
            {
                ThreadHelper.dispatcher.Dispatch(delegate
                {
                    WorldInfoPanel.HideAllWorldInfoPanels();
                });
            }
        }
        else
        {
            byte park = DistrictManager.instance.SamplePark(m_mousePosition);
            if (park > 0)
            {
                InstanceID id = InstanceID.Empty;
                id.Park = park;
                ThreadHelper.dispatcher.Dispatch(delegate
                {
                    DefaultTool.OpenWorldInfoPanel(id, m_mousePosition);
                });
            }
            else
            {
                ThreadHelper.dispatcher.Dispatch(delegate
                {
                    WorldInfoPanel.HideAllWorldInfoPanels();
                });
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Runs the raycast, updates m_mousePosition, and then applies the brush, samples the hovered
    /// id, or sets the error state, depending on mode and stroke flags.
    /// </summary>
    public override void SimulationStep()
    {
        ToolBase.RaycastInput input = new ToolBase.RaycastInput(m_mouseRay, m_mouseRayLength);
        // Road nodes and segments are included in the raycast, with no node or segment flags
        // ignored.
        input.m_netService = new ToolBase.RaycastService(ItemClass.Service.Road, ItemClass.SubService.None, ItemClass.Layer.Default);
        input.m_ignoreNodeFlags = NetNode.Flags.None;
        input.m_ignoreSegmentFlags = NetSegment.Flags.None;
        ToolBase.RaycastOutput output;
        if (m_mouseRayValid && ToolBase.RayCast(input, out output))
        {
            // Snaps a hit on a road node to the node's position and a hit on a segment to its
            // closest point, so the brush centre sits on the road rather than the raw hit point.
            if (output.m_netNode != 0)
            {
                output.m_hitPos = NetManager.instance.m_nodes.m_buffer[output.m_netNode].m_position;
            }
            else if (output.m_netSegment != 0)
            {
                output.m_hitPos = NetManager.instance.m_segments.m_buffer[output.m_netSegment].GetClosestPosition(output.m_hitPos);
            }
            m_mousePosition = output.m_hitPos;
            if (m_mode == Mode.Paint || m_mode == Mode.Erase)
            {
                if (m_layer == Layer.Districts)
                {
                    // Flags of None mean the id's slot is no longer in use, for example after
                    // CheckDistricts released it. The stale id is dropped so the brush stops
                    // writing to it and the code falls into the hover branch.
                    if (m_district != 0 && DistrictManager.instance.m_districts.m_buffer[m_district].m_flags == District.Flags.None)
                    {
                        m_district = 0;
                    }
                }
                else if (m_district != 0 && DistrictManager.instance.m_parks.m_buffer[m_district].m_flags == DistrictPark.Flags.None)
                {
                    m_district = 0;
                }
                // Paints the segment from the last position to the current one and then moves the
                // start forward. A fast mouse therefore leaves a continuous band across steps
                // rather than separate dabs.
                if (m_painting && m_district != 0)
                {
                    ApplyBrush(m_district);
                    m_lastPaintPosition = m_mousePosition;
                    m_errors = ToolBase.ToolErrors.None;
                }
                else if (m_erasing)
                {
                    ApplyBrush(0);
                    m_lastPaintPosition = m_mousePosition;
                    m_errors = ToolBase.ToolErrors.None;
                }
                else
                {
                    // Hovering: samples the id under the cursor and resets the segment start.
                    // TooManyObjects is reported only when the cursor is over empty ground and
                    // CheckLimits fails, because only there would a click create a new district.
                    if (m_layer == Layer.Districts)
                    {
                        m_district = DistrictManager.instance.SampleDistrict(m_mousePosition);
                        m_lastPaintPosition = new Vector3(-100000f, -100000f, -100000f);
                        if (m_district == 0 && !DistrictManager.instance.CheckLimits())
                        {
                            m_errors = ToolBase.ToolErrors.TooManyObjects;
                        }
                        else
                        {
                            m_errors = ToolBase.ToolErrors.None;
                        }
                    }
                    else
                    {
                        m_district = DistrictManager.instance.SamplePark(m_mousePosition);
                        m_lastPaintPosition = new Vector3(-100000f, -100000f, -100000f);
                        if (m_district == 0 && !DistrictManager.instance.CheckParkLimits())
                        {
                            m_errors = ToolBase.ToolErrors.TooManyObjects;
                        }
                        else
                        {
                            m_errors = ToolBase.ToolErrors.None;
                        }
                    }
                }
            }
            else
            {
                if (m_layer == Layer.Districts)
                {
                    m_district = DistrictManager.instance.SampleDistrict(m_mousePosition);
                }
                else
                {
                    m_district = DistrictManager.instance.SamplePark(m_mousePosition);
                }
                m_lastPaintPosition = new Vector3(-100000f, -100000f, -100000f);
                m_errors = ToolBase.ToolErrors.None;
            }
        }
        else
        {
            // Reached when the ray is invalid or the raycast misses. The segment start is reset so
            // the next successful hit begins a fresh dab.
            m_lastPaintPosition = new Vector3(-100000f, -100000f, -100000f);
            m_errors = ToolBase.ToolErrors.RaycastFailed;
        }
    }

    /// <summary>
    /// Converts the brush size to a radius: 200*0.35+19.2 = 89.2 world units. The result is never
    /// less than one cell, 19.2.
    /// </summary>
    private void ApplyBrush(byte district)
    {
        ApplyBrush(m_layer, district, m_brushSize * 0.35f + 19.2f, m_lastPaintPosition, m_mousePosition);
    }

    /// <summary>
    /// Paints one brush segment into the layer's grid and then smooths the area around it. It works
    /// in two phases: a falloff write over the segment's bounding box, followed by up to ten
    /// neighbour passes that keep blend weights from jumping sharply between adjacent cells. It
    /// ends by reporting the rectangle of every changed cell for that layer.
    /// </summary>
    public static void ApplyBrush(Layer layer, byte district, float brushRadius, Vector3 startPosition, Vector3 endPosition)
    {
        GameAreaManager gameAreaManager = GameAreaManager.instance;
        // The grid is row-major: cell (x, z) is at index z*512+x. Cell i spans world coordinates
        // (i-256)*19.2 to (i-255)*19.2, so the grid is centred on the origin.
        DistrictManager.Cell[] grid = (layer == Layer.Districts) ? DistrictManager.instance.m_districtGrid : DistrictManager.instance.m_parkGrid;
        float gridCellSize = 19.2f;
        int gridRowCount = 512;
        if (startPosition.x < -50000f)
        {
            startPosition = endPosition;
        }
        // Heights are zeroed so all distances below are horizontal.
        startPosition.y = 0f;
        endPosition.y = 0f;
        Vector3 a = Vector3.Min(startPosition, endPosition);
        Vector3 b = Vector3.Max(startPosition, endPosition);
        // Cell range covered by the segment plus the radius, clamped to 0..511. For example, a dab
        // at x=0 with radius 89.2 covers (−89.2/19.2)+256 = 251 to (89.2/19.2)+256 = 260, so
        // columns 251 to 260.
        int num = Mathf.Max((int)((a.x - brushRadius) / gridCellSize + (gridRowCount * 0.5f)), 0);
        int num2 = Mathf.Max((int)((a.z - brushRadius) / gridCellSize + (gridRowCount * 0.5f)), 0);
        int num3 = Mathf.Min((int)((b.x + brushRadius) / gridCellSize + (gridRowCount * 0.5f)), gridRowCount - 1);
        int num4 = Mathf.Min((int)((b.z + brushRadius) / gridCellSize + (gridRowCount * 0.5f)), gridRowCount - 1);
        // Bounding box of cells actually changed. It starts inverted (min 512, max -1) so the
        // first change sets it.
        int num5 = gridRowCount;
        int num6 = -1;
        int num7 = gridRowCount;
        int num8 = -1;
        for (int i = num2; i <= num4; i++)
        {
            for (int j = num; j <= num3; j++)
            {
                // Centre of cell (j, i). For example, j=256 gives (0.5)*19.2 = 9.6.
                Vector3 vector = new Vector3(((float)j - gridRowCount * 0.5f + 0.5f) * gridCellSize, 0f, ((float)i - gridRowCount * 0.5f + 0.5f) * gridCellSize);
                Vector3 p = vector;
                // Only cells for which ClampPoint returns true are painted. p is the clamped copy,
                // and num10 below is how far clamping moved the centre.
                if (gameAreaManager.ClampPoint(ref p))
                {
                    // Falloff: with d as the centre's distance to the segment and nothing clamped,
                    // strength is 1 for d ≤ r−38.4 and falls linearly to 0 at d = r. For r=89.2: d
                    // ≤ 50.8 gives 1, d=70 gives 0.5, and d ≥ 89.2 gives 0 and is skipped. A clamp
                    // distance larger than the segment term limits strength the same way.
                    float num9 = Mathf.Sqrt(Segment3.DistanceSqr(startPosition, endPosition, vector)) - brushRadius + gridCellSize * 2f;
                    float num10 = Vector3.Distance(p, vector);
                    float num11 = Mathf.Max(num9, num10) - gridCellSize * 2f;
                    float num12 = Mathf.Clamp01(-num11 / (gridCellSize * 2f));
                    if (num12 != 0f)
                    {
                        // Strength 1 gives 256, which is clamped to 255. Strength 0.5 gives 128.
                        int num13 = Mathf.Clamp((int)(256f * num12), 0, 255);
                        bool flag;
                        // When clamping moved the centre by more than one unit and a real district
                        // is painted, the whole cell is rebuilt by ForceDistrictAlpha. Erasing
                        // (district 0) always goes through SetDistrictAlpha.
                        if (num10 > 1f && district > 0)
                        {
                            // With min = strength and max = 255, both calls only raise the painted
                            // id's weight and never lower it.
                            flag = ForceDistrictAlpha(j, i, layer, district, num13, 255);
                        }
                        else
                        {
                            flag = SetDistrictAlpha(j, i, layer, district, num13, 255);
                        }
                        if (flag)
                        {
                            num5 = Mathf.Min(num5, j);
                            num6 = Mathf.Max(num6, j);
                            num7 = Mathf.Min(num7, i);
                            num8 = Mathf.Max(num8, i);
                        }
                    }
                }
            }
        }
        // The overall box starts as the first-phase box and grows with each smoothing pass.
        int minX = num5;
        int maxX = num6;
        int minZ = num7;
        int maxZ = num8;
        int k = 0;
        bool flag2 = false;
        // Each pass rescans the cells changed in the previous pass, grown by one cell and clamped
        // to the grid. Changes can therefore spread outward one ring per pass, up to ten rings.
        do
        {
            num = Mathf.Max(num5 - 1, 0);
            num3 = Mathf.Min(num6 + 1, gridRowCount - 1);
            num2 = Mathf.Max(num7 - 1, 0);
            num4 = Mathf.Min(num8 + 1, gridRowCount - 1);
            num5 = gridRowCount;
            num6 = -1;
            num7 = gridRowCount;
            num8 = -1;
            flag2 = false;
            for (int l = num2; l <= num4; l++)
            {
                for (int m = num; m <= num3; m++)
                {
                    // This is a snapshot, so the tests below use the weights from the start of
                    // this cell's visit. SetDistrictAlpha re-reads the grid before writing.
                    DistrictManager.Cell cell = grid[l * gridRowCount + m];
                    bool flag3 = false;
                    bool flag4 = false;
                    // Each occupied slot is compared with the min and max weight of the same id in
                    // the eight neighbours. Ids other than the painted one are pulled down, and
                    // the painted one is pulled up.
                    if (cell.m_alpha1 != 0)
                    {
                        bool flag5 = cell.m_district1 == district;
                        int num14;
                        int num15;
                        CheckNeighbourCells(m, l, layer, cell.m_district1, out num14, out num15);
                        // Another id may not exceed its strongest neighbour by 120 or more. For
                        // example, weight 200 with a neighbour max of 150 gives 255 > 150, so the
                        // weight is capped at 30.
                        if (!flag5 && Mathf.Min((int)cell.m_alpha1 + 120, 255) > num15)
                        {
                            // Because of ||, once a change has been made in this cell, later
                            // SetDistrictAlpha calls for the same cell in this pass are skipped.
                            // They are left for a later pass.
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district1, 0, Mathf.Max(0, num15 - 120));
                        }
                        else if (flag5 && Mathf.Max((int)cell.m_alpha1 - 120, 0) < num14)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district1, Mathf.Min(255, num14 + 120), 255);
                        }
                        if (flag5)
                        {
                            flag3 = true;
                        }
                    }
                    if (cell.m_alpha2 != 0)
                    {
                        bool flag6 = cell.m_district2 == district;
                        int num16;
                        int num17;
                        CheckNeighbourCells(m, l, layer, cell.m_district2, out num16, out num17);
                        if (!flag6 && Mathf.Min((int)cell.m_alpha2 + 120, 255) > num17)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district2, 0, Mathf.Max(0, num17 - 120));
                        }
                        else if (flag6 && Mathf.Max((int)cell.m_alpha2 - 120, 0) < num16)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district2, Mathf.Min(255, num16 + 120), 255);
                        }
                        if (flag6)
                        {
                            flag3 = true;
                        }
                    }
                    if (cell.m_alpha3 != 0)
                    {
                        bool flag7 = cell.m_district3 == district;
                        int num18;
                        int num19;
                        CheckNeighbourCells(m, l, layer, cell.m_district3, out num18, out num19);
                        if (!flag7 && Mathf.Min((int)cell.m_alpha3 + 120, 255) > num19)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district3, 0, Mathf.Max(0, num19 - 120));
                        }
                        else if (flag7 && Mathf.Max((int)cell.m_alpha3 - 120, 0) < num18)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district3, Mathf.Min(255, num18 + 120), 255);
                        }
                        if (flag7)
                        {
                            flag3 = true;
                        }
                    }
                    if (cell.m_alpha4 != 0)
                    {
                        bool flag8 = cell.m_district4 == district;
                        int num20;
                        int num21;
                        CheckNeighbourCells(m, l, layer, cell.m_district4, out num20, out num21);
                        if (!flag8 && Mathf.Min((int)cell.m_alpha4 + 120, 255) > num21)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district4, 0, Mathf.Max(0, num21 - 120));
                        }
                        else if (flag8 && Mathf.Max((int)cell.m_alpha4 - 120, 0) < num20)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, cell.m_district4, Mathf.Min(255, num20 + 120), 255);
                        }
                        if (flag8)
                        {
                            flag3 = true;
                        }
                    }
                    // If the painted id is missing from this cell but every existing neighbour
                    // holds it (a neighbour without it counts as 0, which makes min 0), it is
                    // added at neighbour min + 120. This fills single-cell gaps inside painted
                    // areas.
                    if (!flag3)
                    {
                        int num22;
                        int num23;
                        CheckNeighbourCells(m, l, layer, district, out num22, out num23);
                        if (0 < num22)
                        {
                            flag4 = flag4 || SetDistrictAlpha(m, l, layer, district, Mathf.Min(255, num22 + 120), 255);
                        }
                    }
                    // Any change here marks the pass as productive and grows the box for the next
                    // pass.
                    if (flag4)
                    {
                        num5 = Mathf.Min(num5, m);
                        num6 = Mathf.Max(num6, m);
                        num7 = Mathf.Min(num7, l);
                        num8 = Mathf.Max(num8, l);
                        flag2 = true;
                    }
                }
            }
            minX = Mathf.Min(minX, num5);
            maxX = Mathf.Max(maxX, num6);
            minZ = Mathf.Min(minZ, num7);
            maxZ = Mathf.Max(maxZ, num8);
            k++;
        }
        while (k < 10 && flag2);
        // The reported rectangle is the union of both phases. If nothing changed it still holds
        // min 512 and max -1.
        if (layer == Layer.Districts)
        {
            DistrictManager.instance.AreaModified(minX, minZ, maxX, maxZ, true);
            DistrictManager.instance.m_districtsNotUsed.Disable();
        }
        else
        {
            DistrictManager.instance.ParksAreaModified(minX, minZ, maxX, maxZ, true);
        }
    }

    /// <summary>
    /// Replaces the whole cell with just two entries: the district in slot 1 at its current weight
    /// clamped to [min, max], and id 0 in slot 2 with the rest of 255. For example, a current
    /// weight of 40 with min 128 gives 128 and 127, and slots 3 and 4 become empty. It writes and
    /// returns true only if the result differs from the stored cell.
    /// </summary>
    private static bool ForceDistrictAlpha(int x, int z, Layer layer, byte district, int min, int max)
    {
        int gridRowCount = 512;
        DistrictManager.Cell[] grid = (layer == Layer.Districts) ? DistrictManager.instance.m_districtGrid : DistrictManager.instance.m_parkGrid;
        DistrictManager.Cell cell = grid[z * gridRowCount + x];
        int alpha = GetAlpha(ref cell, district);
        int num = Mathf.Clamp(alpha, min, max);
        DistrictManager.Cell cell2 = default(DistrictManager.Cell);
        cell2.m_district1 = district;
        cell2.m_district2 = 0;
        cell2.m_alpha1 = (byte)num;
        cell2.m_alpha2 = (byte)(255 - num);
        if (cell2.m_alpha1 != cell.m_alpha1 || cell2.m_alpha2 != cell.m_alpha2 || cell2.m_alpha3 != cell.m_alpha3 || cell2.m_alpha4 != cell.m_alpha4 || cell2.m_district1 != cell.m_district1 || cell2.m_district2 != cell.m_district2 || cell2.m_district3 != cell.m_district3 || cell2.m_district4 != cell.m_district4)
        {
            if (layer == Layer.Districts)
            {
                DistrictManager.instance.ModifyCell(x, z, cell2);
            }
            else
            {
                DistrictManager.instance.ModifyParkCell(x, z, cell2);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// If the district is in a slot (the first match wins), clamps that slot's weight to [min,
    /// max], rescales the other slots and writes the cell. If the district is absent and min &gt;
    /// 0, it takes the weakest slot, the earliest one on ties, but only if that slot's weight is ≤
    /// min. It returns true only when it writes. Asking to lower an absent id, with min 0, does
    /// nothing.
    /// </summary>
    private static bool SetDistrictAlpha(int x, int z, Layer layer, byte district, int min, int max)
    {
        int gridRowCount = 512;
        DistrictManager.Cell[] grid = (layer == Layer.Districts) ? DistrictManager.instance.m_districtGrid : DistrictManager.instance.m_parkGrid;
        DistrictManager.Cell cell = grid[z * gridRowCount + x];
        if (cell.m_district1 == district)
        {
            int num = Mathf.Clamp((int)cell.m_alpha1, min, max);
            if (num != cell.m_alpha1)
            {
                cell.m_alpha1 = (byte)num;
                Normalize(ref cell, 1);
                if (layer == Layer.Districts)
                {
                    DistrictManager.instance.ModifyCell(x, z, cell);
                }
                else
                {
                    DistrictManager.instance.ModifyParkCell(x, z, cell);
                }
                return true;
            }
        }
        else if (cell.m_district2 == district)
        {
            int num2 = Mathf.Clamp((int)cell.m_alpha2, min, max);
            if (num2 != cell.m_alpha2)
            {
                cell.m_alpha2 = (byte)num2;
                Normalize(ref cell, 2);
                if (layer == Layer.Districts)
                {
                    DistrictManager.instance.ModifyCell(x, z, cell);
                }
                else
                {
                    DistrictManager.instance.ModifyParkCell(x, z, cell);
                }
                return true;
            }
        }
        else if (cell.m_district3 == district)
        {
            int num3 = Mathf.Clamp((int)cell.m_alpha3, min, max);
            if (num3 != cell.m_alpha3)
            {
                cell.m_alpha3 = (byte)num3;
                Normalize(ref cell, 3);
                if (layer == Layer.Districts)
                {
                    DistrictManager.instance.ModifyCell(x, z, cell);
                }
                else
                {
                    DistrictManager.instance.ModifyParkCell(x, z, cell);
                }
                return true;
            }
        }
        else if (cell.m_district4 == district)
        {
            int num4 = Mathf.Clamp((int)cell.m_alpha4, min, max);
            if (num4 != cell.m_alpha4)
            {
                cell.m_alpha4 = (byte)num4;
                Normalize(ref cell, 4);
                if (layer == Layer.Districts)
                {
                    DistrictManager.instance.ModifyCell(x, z, cell);
                }
                else
                {
                    DistrictManager.instance.ModifyParkCell(x, z, cell);
                }
                return true;
            }
        }
        else if (min > 0)
        {
            // Finds the weakest slot. Starting at 256 guarantees a slot is picked even when every
            // weight is 255. The strict < keeps the earliest slot on ties.
            int num5 = 256;
            int num6 = -1;
            if ((int)cell.m_alpha1 < num5)
            {
                num5 = (int)cell.m_alpha1;
                num6 = 1;
            }
            if ((int)cell.m_alpha2 < num5)
            {
                num5 = (int)cell.m_alpha2;
                num6 = 2;
            }
            if ((int)cell.m_alpha3 < num5)
            {
                num5 = (int)cell.m_alpha3;
                num6 = 3;
            }
            if ((int)cell.m_alpha4 < num5)
            {
                num5 = (int)cell.m_alpha4;
                num6 = 4;
            }
            // If even the weakest slot is heavier than min, the new id does not fit, and the cell
            // is left unchanged.
            if (num5 <= min)
            {
                if (num6 == 1)
                {
                    cell.m_district1 = district;
                    cell.m_alpha1 = (byte)min;
                    Normalize(ref cell, 1);
                    if (layer == Layer.Districts)
                    {
                        DistrictManager.instance.ModifyCell(x, z, cell);
                    }
                    else
                    {
                        DistrictManager.instance.ModifyParkCell(x, z, cell);
                    }
                    return true;
                }
                if (num6 == 2)
                {
                    cell.m_district2 = district;
                    cell.m_alpha2 = (byte)min;
                    Normalize(ref cell, 2);
                    if (layer == Layer.Districts)
                    {
                        DistrictManager.instance.ModifyCell(x, z, cell);
                    }
                    else
                    {
                        DistrictManager.instance.ModifyParkCell(x, z, cell);
                    }
                    return true;
                }
                if (num6 == 3)
                {
                    cell.m_district3 = district;
                    cell.m_alpha3 = (byte)min;
                    Normalize(ref cell, 3);
                    if (layer == Layer.Districts)
                    {
                        DistrictManager.instance.ModifyCell(x, z, cell);
                    }
                    else
                    {
                        DistrictManager.instance.ModifyParkCell(x, z, cell);
                    }
                    return true;
                }
                if (num6 == 4)
                {
                    cell.m_district4 = district;
                    cell.m_alpha4 = (byte)min;
                    Normalize(ref cell, 4);
                    if (layer == Layer.Districts)
                    {
                        DistrictManager.instance.ModifyCell(x, z, cell);
                    }
                    else
                    {
                        DistrictManager.instance.ModifyParkCell(x, z, cell);
                    }
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps the four weights summing to at most 255 by scaling every slot except ignoreIndex in
    /// proportion to the room the fixed slot leaves. For example, a fixed slot of 200 with others
    /// at 100, 50 and 0 gives a budget of 55, so the others become 100*55/150 = 36 and 50*55/150 =
    /// 18.
    /// </summary>
    private static void Normalize(ref DistrictManager.Cell cell, int ignoreIndex)
    {
        int num = 0;
        if (ignoreIndex != 1)
        {
            num += (int)cell.m_alpha1;
        }
        if (ignoreIndex != 2)
        {
            num += (int)cell.m_alpha2;
        }
        if (ignoreIndex != 3)
        {
            num += (int)cell.m_alpha3;
        }
        if (ignoreIndex != 4)
        {
            num += (int)cell.m_alpha4;
        }
        // If the other slots are all 0 there is nothing to scale, even when the fixed slot alone
        // is 255.
        if (num != 0)
        {
            int num2 = 255;
            if (ignoreIndex == 1)
            {
                num2 -= (int)cell.m_alpha1;
            }
            if (ignoreIndex == 2)
            {
                num2 -= (int)cell.m_alpha2;
            }
            if (ignoreIndex == 3)
            {
                num2 -= (int)cell.m_alpha3;
            }
            if (ignoreIndex == 4)
            {
                num2 -= (int)cell.m_alpha4;
            }
            // Weights are only scaled down, never up. Integer division rounds down, so the total
            // can end a little below 255.
            if (num > num2)
            {
                if (ignoreIndex != 1)
                {
                    cell.m_alpha1 = (byte)((int)cell.m_alpha1 * num2 / num);
                }
                if (ignoreIndex != 2)
                {
                    cell.m_alpha2 = (byte)((int)cell.m_alpha2 * num2 / num);
                }
                if (ignoreIndex != 3)
                {
                    cell.m_alpha3 = (byte)((int)cell.m_alpha3 * num2 / num);
                }
                if (ignoreIndex != 4)
                {
                    cell.m_alpha4 = (byte)((int)cell.m_alpha4 * num2 / num);
                }
            }
        }
    }

    /// <summary>
    /// Returns the lowest and highest weight of district among the up-to-eight neighbours of (x,
    /// z), not counting the cell itself. Neighbours outside the grid are skipped. A neighbour that
    /// does not hold the id counts as 0, so min is 0 unless every existing neighbour holds it.
    /// </summary>
    private static void CheckNeighbourCells(int x, int z, Layer layer, byte district, out int min, out int max)
    {
        min = 255;
        max = 0;
        int gridRowCount = 512;
        DistrictManager.Cell[] grid = (layer == Layer.Districts) ? DistrictManager.instance.m_districtGrid : DistrictManager.instance.m_parkGrid;
        if (z > 0)
        {
            if (x > 0)
            {
                DistrictManager.Cell cell = grid[(z - 1) * gridRowCount + x - 1];
                int alpha = GetAlpha(ref cell, district);
                min = Mathf.Min(min, alpha);
                max = Mathf.Max(max, alpha);
            }
            DistrictManager.Cell cell2 = grid[(z - 1) * gridRowCount + x];
            int alpha2 = GetAlpha(ref cell2, district);
            min = Mathf.Min(min, alpha2);
            max = Mathf.Max(max, alpha2);
            if (x < gridRowCount - 1)
            {
                DistrictManager.Cell cell3 = grid[(z - 1) * gridRowCount + x + 1];
                int alpha3 = GetAlpha(ref cell3, district);
                min = Mathf.Min(min, alpha3);
                max = Mathf.Max(max, alpha3);
            }
        }
        if (x > 0)
        {
            DistrictManager.Cell cell4 = grid[z * gridRowCount + x - 1];
            int alpha4 = GetAlpha(ref cell4, district);
            min = Mathf.Min(min, alpha4);
            max = Mathf.Max(max, alpha4);
        }
        if (x < gridRowCount - 1)
        {
            DistrictManager.Cell cell5 = grid[z * gridRowCount + x + 1];
            int alpha5 = GetAlpha(ref cell5, district);
            min = Mathf.Min(min, alpha5);
            max = Mathf.Max(max, alpha5);
        }
        if (z < gridRowCount - 1)
        {
            if (x > 0)
            {
                DistrictManager.Cell cell6 = grid[(z + 1) * gridRowCount + x - 1];
                int alpha6 = GetAlpha(ref cell6, district);
                min = Mathf.Min(min, alpha6);
                max = Mathf.Max(max, alpha6);
            }
            DistrictManager.Cell cell7 = grid[(z + 1) * gridRowCount + x];
            int alpha7 = GetAlpha(ref cell7, district);
            min = Mathf.Min(min, alpha7);
            max = Mathf.Max(max, alpha7);
            if (x < gridRowCount - 1)
            {
                DistrictManager.Cell cell8 = grid[(z + 1) * gridRowCount + x + 1];
                int alpha8 = GetAlpha(ref cell8, district);
                min = Mathf.Min(min, alpha8);
                max = Mathf.Max(max, alpha8);
            }
        }
    }

    /// <summary>
    /// Returns the weight of the first slot holding district, or 0 if no slot holds it. For
    /// district 0, an unused slot whose id is 0 also matches.
    /// </summary>
    private static int GetAlpha(ref DistrictManager.Cell cell, byte district)
    {
        if (cell.m_district1 == district)
        {
            return (int)cell.m_alpha1;
        }
        if (cell.m_district2 == district)
        {
            return (int)cell.m_alpha2;
        }
        if (cell.m_district3 == district)
        {
            return (int)cell.m_alpha3;
        }
        if (cell.m_district4 == district)
        {
            return (int)cell.m_alpha4;
        }
        return 0;
    }

    /// <summary>
    /// Reports the state set by the latest SimulationStep. It is Pending after OnEnable or
    /// OnDisable until a step runs.
    /// </summary>
    public override ToolBase.ToolErrors GetErrors()
    {
        return m_errors;
    }

    /// <summary>
    /// Paint and Erase work with the brush over time. Select, Specialize and Unspecialize act once,
    /// on the single district under the cursor, and hide the brush.
    /// </summary>
    public enum Mode
    {
        [EnumPosition(0)]
        Paint,
        [EnumPosition(1)]
        Erase,
        Select,
        Specialize,
        Unspecialize
    }

    /// <summary>
    /// Chooses which of DistrictManager's two grids, and its matching calls, the tool works on.
    /// </summary>
    public enum Layer
    {
        Districts,
        Parks
    }
}
