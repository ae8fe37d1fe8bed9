/*
 * Shows and edits one public transport line, picked either as the line itself or through a vehicle
 * that runs on it. Start finds the child controls by name and wires their events. OnSetTarget
 * walks the line's stops, turns segment lengths into pixels, and lays out the stop and vehicle
 * buttons along a vertical line sprite. UpdateBindings refreshes the text, the age chart, the trip
 * figure and the button positions, and calls OnSetTarget again when the line's total length
 * changes. Name, colour, day/night and delete changes are queued on the simulation through
 * AddAction, while the two sliders write straight into the line buffer.
 */
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

using UnityEngine;

using System;


public sealed class PublicTransportWorldInfoPanel : WorldInfoPanel
{
    /// <summary>
    /// Picked by GetLineType from the line's transport info name. It decides which sections show
    /// and where the stop column is drawn.
    /// </summary>
    private enum LineType
    {
        Default,
        TouristBus,
        WalkingTour
    }

    /// <summary>
    /// X position of the stop buttons. OnSetTarget copies this or the walking-tour value into
    /// m_actualStopsX.
    /// </summary>
    private readonly float kstopsX = 78f;
    private readonly float kstopsXForWalkingTours = 60f;

    private readonly float kvehiclesX = 49f;
    /// <summary>
    /// The shortest segment is drawn this many pixels long before the total line length is clamped
    /// between the minimum and maximum below.
    /// </summary>
    private readonly float kminStopDistance = 30f;
    private readonly float kvehicleButtonHeight = 36f;
    private readonly float kminUILineLength = 370f;
    private readonly float kmaxUILineLength = 2000f;

    private readonly Vector2 kLineSSpritePosition = new Vector2(93f, 20f);
    private readonly Vector2 kLineSSpritePositionForWalkingTours = new Vector2(75f, 20f);

    /// <summary>
    /// Indexed by the numeric value of TransportInfo.TransportType in GetVehicleTypeIcon, so the
    /// order must follow that enum.
    /// </summary>
    private static readonly string[] sLineType = new string[] {
        "SubBarPublicTransportBus",
        "SubBarPublicTransportMetro",
        "SubBarPublicTransportTrain",
        "SubBarPublicTransportShip",
        "SubBarPublicTransportPlane",
        "SubBarPublicTransportTaxi",
        "SubBarPublicTransportTram",
        "SubBarPublicTransportCableCar",
        "SubBarPublicTransportMonorail"
    };

    /// <summary>
    /// Age-group colours. Start applies them to chart slices 0 to 4 and to the legends, in the same
    /// order UpdateBindings passes the percentages to SetValues.
    /// </summary>
    public Color32 m_ChildColor;
    public Color32 m_TeenColor;
    public Color32 m_YoungColor;
    public Color32 m_AdultColor;
    public Color32 m_SeniorColor;

    private UIRadialChart m_AgeChart;
    private UILabel m_ChildLegend;
    private UILabel m_TeenLegend;
    private UILabel m_YoungLegend;
    private UILabel m_AdultLegend;
    private UILabel m_SeniorLegend;

    private UISprite m_VehicleType;
    private UITextField m_NameField;
    private UIColorField m_ColorField;
    private UIButton m_ColorFieldButton;

    private UILabel m_Passengers;
    private UILabel m_VehicleAmount;
    private UILabel m_Type;
    private UILabel m_TripSaved;

    private UICheckBox m_DayLine;
    private UICheckBox m_NightLine;
    private UICheckBox m_BothLine;

    /// <summary>
    /// Last queued day/night action. While it is still running, UpdateBindings leaves the three
    /// checkboxes alone so the clicked state is not replaced by the old line state.
    /// </summary>
    private AsyncTask m_LineOperation;

    private UISlider m_vehicleCountModifier;
    private UILabel m_vehicleCountModifierLabel;

    private UISprite m_stopsLineSprite;
    private UISprite m_lineEnd;
    private UIPanel m_stopsContainer;
    /// <summary>
    /// Total pixel height of the drawn line. OnSetTarget sets it, and ShiftVerticalPosition reads
    /// it for both stops and vehicles.
    /// </summary>
    private float m_UILineLength;
    /// <summary>
    /// Vertical offset added to every stop and vehicle position, with wrap-around, by
    /// ShiftVerticalPosition.
    /// </summary>
    private float m_UILineOffset;
    /// <summary>
    /// Set by UpdateVehicleButtons when the button count no longer matches the vehicle chain. The
    /// next update rebuilds the buttons.
    /// </summary>
    private bool m_vehicleCountMismatch;
    private UITemplateList<UIButton> m_stopButtons;
    private UITemplateList<UIButton> m_vehicleButtons;
    private float m_actualStopsX;

    private UILabel m_stopsLabel;
    private UILabel m_vehiclesLabel;
    private UIPanel m_vehicleCountPanel;

    /// <summary>
    /// Static, so the scroll panel and its cached position are shared by every instance. The static
    /// ResetScrollPosition restores the position saved in OnGotFocus.
    /// </summary>
    public static UIScrollablePanel m_scrollPanel;
    private static Vector2 m_cachedScrollPosition;

    private UILabel m_lineLengthLabel;
    private UIPanel m_ticketPriceSection;
    private UISlider m_ticketPriceSlider;
    private UILabel m_ticketPriceLabel;

    private UIPanel m_pullValuePanel;
    private UILabel m_pullValue;
    private UILabel m_warningTooLongText;
    private UISprite m_warningTooLongIcon;

    /// <summary>
    /// Line length as of the last OnSetTarget. UpdateBindings compares it with the live value to
    /// decide when to rebuild the layout.
    /// </summary>
    private float m_cachedLength;
    /// <summary>
    /// Locale key for the passenger text, chosen per line type in OnSetTarget.
    /// </summary>
    private string m_weeklyPassengersString;

    protected override void Start()
    {
        base.Start();
        UIComponent uiactivityPanel = Find("ActivityPanel");

        // Each of the three activity checkboxes queues a coroutine on the simulation. A line ID of
        // 0 means no line could be resolved, and then nothing is queued.
        m_DayLine = uiactivityPanel.Find<UICheckBox>("Day");
        m_DayLine.eventClicked += (UIComponent comp, UIMouseEventParameter c) =>
        {
            ushort id = GetLineID();
            if (SimulationManager.exists && id != 0)
            {
                m_LineOperation = SimulationManager.instance.AddAction(SetDayOnly(id));
            }
        };

        m_NightLine = uiactivityPanel.Find<UICheckBox>("Night");
        m_NightLine.eventClicked += (UIComponent comp, UIMouseEventParameter c) =>
        {
            ushort id = GetLineID();
            if (SimulationManager.exists && id != 0)
            {
                m_LineOperation = SimulationManager.instance.AddAction(SetNightOnly(id));
            }
        };

        m_BothLine = uiactivityPanel.Find<UICheckBox>("Both");
        m_BothLine.eventClicked += (UIComponent comp, UIMouseEventParameter c) =>
        {
            ushort id = GetLineID();
            if (SimulationManager.exists && id != 0)
            {
                m_LineOperation = SimulationManager.instance.AddAction(SetAllDay(id));
            }
        };

        m_NameField = Find<UITextField>("LineName");
        if (m_NameField != null)
        {
            m_NameField.eventTextSubmitted += OnRename;
        }

        m_VehicleType = Find<UISprite>("VehicleType");
        m_VehicleType.eventSpriteNameChanged += IconChanged;

        m_ColorField = Find<UIColorField>("ColorField");
        m_ColorField.eventSelectedColorReleased += OnColorChanged;
        m_ColorFieldButton = m_ColorField.Find<UIButton>("Button");
        // The colour field's button is made non-interactive while the picker is open and
        // interactive again when it closes.
        m_ColorField.eventColorPickerOpen += (UIColorField field, UIColorPicker picker, ref bool overridden) =>
        {
            m_ColorFieldButton.isInteractive = false;
        };
        m_ColorField.eventColorPickerClose += (UIColorField field, UIColorPicker picker, ref bool overridden) =>
        {
            m_ColorFieldButton.isInteractive = true;
        };

        m_Passengers = Find<UILabel>("Passengers");
        m_VehicleAmount = Find<UILabel>("VehicleAmount");
        m_Type = Find<UILabel>("Type");
        m_TripSaved = Find<UILabel>("TripSaved");

        m_AgeChart = Find<UIRadialChart>("AgeChart");
        // Slice indices 0 to 4 follow the child, teen, young, adult, senior order used for the
        // percentages.
        m_AgeChart.GetSlice(0).outterColor = m_AgeChart.GetSlice(0).innerColor = m_ChildColor;
        m_AgeChart.GetSlice(1).outterColor = m_AgeChart.GetSlice(1).innerColor = m_TeenColor;
        m_AgeChart.GetSlice(2).outterColor = m_AgeChart.GetSlice(2).innerColor = m_YoungColor;
        m_AgeChart.GetSlice(3).outterColor = m_AgeChart.GetSlice(3).innerColor = m_AdultColor;
        m_AgeChart.GetSlice(4).outterColor = m_AgeChart.GetSlice(4).innerColor = m_SeniorColor;

        m_ChildLegend = Find<UILabel>("ChildAmount");
        m_TeenLegend = Find<UILabel>("TeenAmount");
        m_YoungLegend = Find<UILabel>("YoungAmount");
        m_AdultLegend = Find<UILabel>("AdultAmount");
        m_SeniorLegend = Find<UILabel>("SeniorAmount");
        m_ChildLegend.color = m_ChildColor;
        m_TeenLegend.color = m_TeenColor;
        m_YoungLegend.color = m_YoungColor;
        m_AdultLegend.color = m_AdultColor;
        m_SeniorLegend.color = m_SeniorColor;

        m_vehicleCountModifier = Find<UISlider>("SliderModifyVehicleCount");
        m_vehicleCountModifier.eventValueChanged += OnVehicleCountModifierChanged;
        m_vehicleCountModifierLabel = Find<UILabel>("VehicleCountPercent");

        m_stopsContainer = Find<UIPanel>("StopsPanel");
        // Both template lists create their buttons in the same stops container, so stop and
        // vehicle buttons share one coordinate space.
        m_stopButtons = new UITemplateList<UIButton>(m_stopsContainer, "StopButton");
        m_vehicleButtons = new UITemplateList<UIButton>(m_stopsContainer, "VehicleButton");
        m_stopsLineSprite = Find<UISprite>("StopsLineSprite");
        m_lineEnd = Find<UISprite>("LineEnd");

        m_stopsLabel = Find<UILabel>("StopsLabel");
        m_vehiclesLabel = Find<UILabel>("VehiclesLabel");

        m_vehicleCountPanel = Find<UIPanel>("PanelVehicleCount");

        m_scrollPanel = Find<UIScrollablePanel>("ScrollablePanel");
        m_scrollPanel.eventGotFocus += OnGotFocus;

        m_lineLengthLabel = Find<UILabel>("LineLengthLabel");

        m_ticketPriceSlider = Find<UISlider>("SliderTicketPrice");
        m_ticketPriceSlider.eventValueChanged += OnTicketPriceChanged;
        m_ticketPriceLabel = Find<UILabel>("LabelTicketPrice");
        m_ticketPriceSection = Find<UIPanel>("TicketPriceSection");

        m_pullValuePanel = Find<UIPanel>("WalkingTourPullValuePanel");
        m_pullValue = Find<UILabel>("PullValue");
        m_warningTooLongText = Find<UILabel>("WarningTooLongText");
        m_warningTooLongIcon = Find<UISprite>("WarningTooLongIcon");
    }

    private void OnTicketPriceChanged(UIComponent component, float value)
    {
        // The slider value is cast to ushort and stored directly from the UI. The label shows the
        // rounded value divided by 100 with integer division, so 250 shows as 2.
        TransportManager.instance.m_lines.m_buffer[(int)GetLineID()].m_ticketPrice = (ushort)value;

        int intVal = Mathf.RoundToInt(value) / 100;
        m_ticketPriceLabel.text = intVal.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);
    }

    private void OnGotFocus(UIComponent component, UIFocusEventParameter eventParam)
    {
        // Remembers the scroll position whenever the scroll panel gains focus, for
        // ResetScrollPosition.
        m_cachedScrollPosition = m_scrollPanel.scrollPosition;
    }

    public static void ResetScrollPosition()
    {
        m_scrollPanel.scrollPosition = m_cachedScrollPosition;
    }

    private void OnVehicleCountModifierChanged(UIComponent component, float value)
    {

        ushort id = GetLineID();
        // The slider value becomes the line budget. The label shows the rounded value as a
        // percentage.
        TransportManager.instance.m_lines.m_buffer[(int)id].m_budget = (ushort)value;

        m_vehicleCountModifierLabel.text = LocaleFormatter.FormatPercentage(Mathf.RoundToInt(value));
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable means outside name and colour changes
        // reach the panel only while it is enabled. Both handlers ignore other lines.
        TransportManager.instance.eventLineColorChanged += OnLineColorChanged;
        TransportManager.instance.eventLineNameChanged += OnLineNameChanged;
    }

    private void OnDisable()
    {
        TransportManager.instance.eventLineColorChanged -= OnLineColorChanged;
        TransportManager.instance.eventLineNameChanged -= OnLineNameChanged;
    }

    private void OnLineColorChanged(ushort id)
    {
        if (id == GetLineID())
        {
            m_ColorField.selectedColor = TransportManager.instance.GetLineColor(id);
        }
    }

    private void OnLineNameChanged(ushort id)
    {
        if (id == GetLineID())
        {
            m_NameField.text = TransportManager.instance.GetLineName(id);
        }
    }

    private void IconChanged(UIComponent comp, string text)
    {
        // Resizes the icon to the native pixel size of the new sprite. A name missing from the
        // atlas leaves the size unchanged.
        UITextureAtlas.SpriteInfo spriteInfo = m_VehicleType.atlas[text];

        if (spriteInfo != null)
        {
            m_VehicleType.size = spriteInfo.pixelSize;
        }
    }

    private void OnRename(UIComponent comp, string text)
    {
        // The line ID is taken now, so the coroutine refreshes the field only if the panel still
        // shows that line when the task ends.
        StartCoroutine(RenameCoroutine(GetLineID(), text));
    }

    private void OnColorChanged(UIComponent comp, Color color)
    {
        StartCoroutine(ChangeColorCoroutine(GetLineID(), color));
    }

    private IEnumerator ChangeColorCoroutine(ushort id, Color color)
    {
        if (SimulationManager.exists)
        {
            // After the queued SetLineColor completes, the colour is read back from the manager
            // rather than reusing the picked colour, so the field shows what was actually stored.
            AsyncTask<bool> task = SimulationManager.instance.AddAction<bool>(TransportManager.instance.SetLineColor(id, color));
            yield return task.WaitTaskCompleted(this);
            if (GetLineID() == id)
            {
                m_ColorField.selectedColor = TransportManager.instance.GetLineColor(id);
            }
        }
    }

    private IEnumerator RenameCoroutine(ushort id, string newName)
    {
        if (SimulationManager.exists)
        {
            // Same pattern as the colour change: queue the rename, wait, then show the manager's
            // stored name if the target has not changed.
            AsyncTask<bool> task = SimulationManager.instance.AddAction<bool>(TransportManager.instance.SetLineName(id, newName));
            yield return task.WaitTaskCompleted(this);
            if (GetLineID() == id)
            {
                m_NameField.text = TransportManager.instance.GetLineName(id);
            }
        }
    }

    /// <summary>
    /// Rebuilds the whole panel layout for the current line. It runs on every new target and again
    /// from UpdateBindings when the line length changes.
    /// </summary>
    protected override void OnSetTarget()
    {
        ushort lineID = GetLineID();
        if (lineID != 0)
        {
            m_NameField.text = TransportManager.instance.GetLineName(lineID);
            m_ColorField.selectedColor = TransportManager.instance.GetLineColor(lineID);

            LineType lineType = GetLineType(lineID);
            m_weeklyPassengersString = lineType == LineType.WalkingTour ? "TRANSPORT_LINE_PASSENGERS_WALKINGTOUR" : "TRANSPORT_LINE_PASSENGERS";

            m_AgeChart.tooltipLocaleID = lineType == LineType.WalkingTour ? "PUBLICTRANSPORT_PASSENGERAGEGROUPS_TOOLTIP_WALKINGTOUR" : "PUBLICTRANSPORT_PASSENGERAGEGROUPS_TOOLTIP";

            // Only default lines show the trip figure. Walking tours also hide the vehicle label
            // and the vehicle count slider.
            m_TripSaved.isVisible = lineType == LineType.Default;

            m_vehiclesLabel.isVisible = lineType != LineType.WalkingTour;
            m_vehicleCountPanel.isVisible = lineType != LineType.WalkingTour;

            // Ticket price
            m_ticketPriceSection.isVisible = lineType == LineType.TouristBus;

            // 'Tour' label pos
            if (lineType == LineType.WalkingTour)
            {
                m_stopsLabel.relativePosition = new Vector3(55f, 12f, 0f);
                m_stopsLineSprite.relativePosition = kLineSSpritePositionForWalkingTours;
                m_actualStopsX = kstopsXForWalkingTours;
            }
            else
            {
                m_stopsLabel.relativePosition = new Vector3(94f, 12f, 0f);
                m_stopsLineSprite.relativePosition = kLineSSpritePosition;
                m_actualStopsX = kstopsX;
            }

            // Pull value
            m_pullValuePanel.isVisible = lineType == LineType.WalkingTour;

            if (lineType == LineType.TouristBus)
            {
                // The slider is filled from the stored ticket price only for tourist bus lines,
                // the only type whose price section is visible.
                m_ticketPriceSlider.value = (float)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_ticketPrice;
            }

            TransportManager tMan = Singleton<TransportManager>.instance;
            NetManager nMan = Singleton<NetManager>.instance;

            // The stop count sizes the segment-length array and the stop button list, so index i
            // in both refers to the same stop.
            int nStops = tMan.m_lines.m_buffer[(int)lineID].CountStops(lineID);

            float[] array2 = new float[nStops];
            float minSegment = float.MaxValue;
            float lineLength = 0f;
            UIButton[] stopButtonsArray = m_stopButtons.SetItemCount(nStops);
            ushort firstStopID = tMan.m_lines.m_buffer[(int)lineID].m_stops;
            ushort curStopID = firstStopID;

            int i = 0;
            // Starting at the first stop, each pass stores the stop ID on its button, finds the
            // outgoing segment and moves to its end node. That segment's length goes into
            // array2[i] and is added to the total and minimum.
            while (curStopID != 0 && i < stopButtonsArray.Length)
            {
                // Store segment link
                stopButtonsArray[i].objectUserData = curStopID;

                // Hide passenger count if the line is a walking tour
                UILabel passengerCountLabel = stopButtonsArray[i].Find<UILabel>("PassengerCount");
                if (passengerCountLabel != null)
                {
                    passengerCountLabel.isVisible = lineType != LineType.WalkingTour;
                }

                // Only the first segment found among the node's eight slots whose start node is
                // the current stop is followed.
                for (int j = 0; j < 8; ++j)
                {
                    ushort curSegmID = nMan.m_nodes.m_buffer[(int)curStopID].GetSegment(j);
                    if (curSegmID != 0 &&
                        nMan.m_segments.m_buffer[(int)curSegmID].m_startNode == curStopID)
                    {
                        curStopID = nMan.m_segments.m_buffer[(int)curSegmID].m_endNode;
                        float averageLength = nMan.m_segments.m_buffer[(int)curSegmID].m_averageLength;
                        // A zero length is logged and replaced with 100, which keeps the later
                        // division by the shortest segment finite.
                        if (averageLength == 0f)
                        {
                            CODebugBase<LogChannel>.Error(LogChannel.Core, "Two transport line stops have zero distance");
                            averageLength = 100f;
                        }
                        array2[i] = averageLength;
                        if (averageLength < minSegment)
                        {
                            minSegment = averageLength;
                        }
                        lineLength += array2[i];
                        break;
                    }
                }
                // The walk ends when a line of three or more stops returns to its first stop,
                // after the second pass for two stops, or after one pass for a single stop. A
                // 32768-step cap guards against a broken chain.
                if (nStops > 2 && curStopID == firstStopID)
                {
                    break;
                }
                if (nStops == 2 && i > 0)
                {
                    break;
                }
                if (nStops == 1)
                {
                    break;
                }
                if (++i >= 32768)
                {
                    CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                    break;
                }
            }

            // Converts metres to kilometres with one decimal, so 12345 m shows as 12.3.
            m_lineLengthLabel.text = StringUtils.SafeFormat(Locale.Get("LINEINFOPANEL_LINELENGTH"), (lineLength / 1000f).ToString("F1", LocaleManager.cultureInfo));


            // Shift UI elements by line length
            float pixelPerMeter = kminStopDistance / minSegment;
            // The shortest segment gets 30 px. With 200 m shortest and 2000 m total, that gives
            // 0.15 px/m and 300 px, which is raised to 370 px at about 0.185 px/m. With 20000 m
            // total it would be 3000 px, capped at 2000 px at 0.1 px/m.
            m_UILineLength = pixelPerMeter * lineLength;
            if (m_UILineLength < kminUILineLength)
            {
                m_UILineLength = kminUILineLength;
                pixelPerMeter = m_UILineLength / lineLength;
            }
            else
            {
                if (m_UILineLength > kmaxUILineLength)
                {
                    m_UILineLength = kmaxUILineLength;
                    pixelPerMeter = m_UILineLength / lineLength;
                }
            }

            // With two or fewer stops, the offset is the last segment's pixel length minus 30. For
            // example, a 185 px segment gives 155. If that is under 20, or there are more stops,
            // the offset is half the last segment instead, so a 60 px segment gives 30.
            if (nStops <= 2)
            {
                // Very short lines need special care
                m_UILineOffset = pixelPerMeter * array2[array2.Length - 1] - 30f;
            }
            if (m_UILineOffset < 20f || nStops > 2)
            {
                m_UILineOffset = pixelPerMeter * array2[array2.Length - 1] / 2f;
            }
            // The container is taller than the line by the vehicle button height so buttons near
            // the bottom still fit. The end marker sits 6 px past the line's end and 6 px left of
            // it.
            m_stopsLineSprite.height = m_UILineLength;
            m_stopsContainer.height = m_UILineLength + kvehicleButtonHeight;
            Vector3 relativePosition = m_lineEnd.relativePosition;
            relativePosition.y = m_UILineLength + 6f;
            relativePosition.x = m_stopsLineSprite.relativePosition.x - 6f;
            m_lineEnd.relativePosition = relativePosition;

            // Move stop buttons to real position
            float yPos = 0f;
            // Each stop sits at the sum of the pixel lengths of the segments before it, passed
            // through ShiftVerticalPosition. Stop 0 therefore lands at the offset itself.
            for (int j = 0; j < nStops; j++)
            {
                Vector3 relativePosition2 = m_stopButtons.items[j].relativePosition;
                relativePosition2.x = m_actualStopsX;
                relativePosition2.y = ShiftVerticalPosition(yPos);
                m_stopButtons.items[j].relativePosition = relativePosition2;
                yPos += array2[j] * pixelPerMeter;
            }

            // Refresh vehicle buttos
            RefreshVehicleButtons(lineID);

            m_vehicleCountModifier.value = (float)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_budget;

            // Show or hide if line is incomplete
            if ((tMan.m_lines.m_buffer[(int)lineID].m_flags & TransportLine.Flags.Complete) != TransportLine.Flags.None)
            {
                Find<UILabel>("LabelLineIncomplete").isVisible = false;
                m_stopsContainer.isVisible = true;
            }
            else
            {
                Find<UILabel>("LabelLineIncomplete").isVisible = true;
                m_stopsContainer.isVisible = false;
            }
        }
        // Because the length has just been cached, the length check in the following
        // UpdateBindings matches and does not call back into OnSetTarget.
        m_cachedLength = TransportManager.instance.m_lines.m_buffer[(int)lineID].m_totalLength;
        UpdateBindings();
    }

    private LineType GetLineType(ushort lineID)
    {
        // Only the names "Sightseeing Bus" and "Pedestrian" get a special type. Every other name
        // is treated as a default line.
        TransportInfo info = TransportManager.instance.m_lines.m_buffer[(int)lineID].Info;
        switch (info.name)
        {
            case "Sightseeing Bus":
                return LineType.TouristBus;

            case "Pedestrian":
                return LineType.WalkingTour;

            default:
                return LineType.Default;
        }
    }

    /// <summary>
    /// Adds the offset and wraps anything more than 5 px past the line's end back to the top. For
    /// example, with length 370 and offset 30, y = 350 becomes 380, which exceeds 375 and so
    /// becomes 10.
    /// </summary>
    private float ShiftVerticalPosition(float y)
    {
        y += m_UILineOffset;
        if (y > m_UILineLength + 5f)
        {
            y -= m_UILineLength;
        }
        return y;
    }

    /// <summary>
    /// Opens the economy panel to the public transport page.
    /// </summary>
    public void OnBudgetClicked()
    {
        // Does nothing until the economy feature is unlocked. Otherwise it opens the economy panel
        // at page index 1 and hides this panel.
        if (ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Economy))
        {
            ToolsModifierControl.mainToolbar.ShowEconomyPanel(1);
            Hide<PublicTransportWorldInfoPanel>();
        }
    }

    private void RefreshVehicleButtons(ushort lineID)
    {
        // Sizes the vehicle buttons to the line's vehicle count, then walks the vehicle chain
        // through m_nextLineVehicle. Each button gets its x position and its vehicle ID here; y is
        // set later by UpdateVehicleButtons.
        m_vehicleButtons.SetItemCount((int)TransportManager.instance.m_lines.m_buffer[(int)lineID].CountVehicles(lineID));

        // Move line vehicles to real position
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        ushort nextVehicle = TransportManager.instance.m_lines.m_buffer[(int)lineID].m_vehicles;
        int i = 0;
        while (nextVehicle != 0)
        {
            Vector3 relativePosition = m_vehicleButtons.items[i].relativePosition;
            relativePosition.x = kvehiclesX;
            m_vehicleButtons.items[i].relativePosition = relativePosition;
            m_vehicleButtons.items[i].objectUserData = nextVehicle;

            nextVehicle = vehicleManager.m_vehicles.m_buffer[(int)nextVehicle].m_nextLineVehicle;
            // Caps the walk at 16384 vehicles so a looping chain cannot hang the UI.
            if (++i >= 16384)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
    }

    /// <summary>
    /// A line target gives its ID directly. A vehicle target is first resolved to the leading
    /// vehicle of its chain, whose m_transportLine is returned. Anything else yields 0, which every
    /// caller treats as no line.
    /// </summary>
    private ushort GetLineID()
    {
        if (m_InstanceID.Type == InstanceType.TransportLine)
        {
            return m_InstanceID.TransportLine;
        }
        if (m_InstanceID.Type == InstanceType.Vehicle)
        {
            ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[(int)m_InstanceID.Vehicle].GetFirstVehicle(m_InstanceID.Vehicle);
            if (firstVehicle != 0)
            {
                return Singleton<VehicleManager>.instance.m_vehicles.m_buffer[(int)firstVehicle].m_transportLine;
            }
        }
        return 0;
    }

    public static string GetVehicleTypeIcon(TransportInfo.TransportType type)
    {
        // Any value outside the sprite table falls back to the generic public transport icon.
        int num = (int)type;
        if (num < 0 || num >= PublicTransportWorldInfoPanel.sLineType.Length)
        {
            return "ToolbarIconPublicTransportFocused";
        }
        return PublicTransportWorldInfoPanel.sLineType[num];
    }

    private static int GetPercentageValue(int value, int total)
    {
        // Floors the ratio to a whole percentage and clamps it to 0 to 100. For example, 1 of 3
        // passengers gives 33.
        float num = (float)value / (float)total;
        return Mathf.Clamp(Mathf.FloorToInt(num * 100f), 0, 100);
    }

    /// <summary>
    /// Runs as a simulation action. It sets the day flag on and the night flag off, then yields
    /// once. The two coroutines below differ only in the flags they pass.
    /// </summary>
    private IEnumerator SetDayOnly(ushort id)
    {
        if (TransportManager.exists)
        {
            TransportManager.instance.m_lines.m_buffer[(int)id].SetActive(true, false);
        }
        yield return 0;
    }

    private IEnumerator SetNightOnly(ushort id)
    {
        if (TransportManager.exists)
        {
            TransportManager.instance.m_lines.m_buffer[(int)id].SetActive(false, true);
        }
        yield return 0;
    }

    private IEnumerator SetAllDay(ushort id)
    {
        if (TransportManager.exists)
        {
            TransportManager.instance.m_lines.m_buffer[(int)id].SetActive(true, true);
        }
        yield return 0;
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();

        ushort lineID = GetLineID();
        if (lineID != 0)
        {
            TransportInfo info = TransportManager.instance.m_lines.m_buffer[(int)lineID].Info;
            // Checkboxes are refreshed only when no day/night action is pending. Exactly one is
            // checked for any mix of day and night, and none when both are off.
            if (this.m_LineOperation == null || this.m_LineOperation.completedOrFailed)
            {
                bool day;
                bool night;
                TransportManager.instance.m_lines.m_buffer[(int)lineID].GetActive(out day, out night);
                this.m_DayLine.isChecked = (day && !night);
                this.m_NightLine.isChecked = (night && !day);
                this.m_BothLine.isChecked = (day && night);
            }

            // A changed total length means stops were added, moved or removed, so the full layout
            // in OnSetTarget is rebuilt.
            if (m_cachedLength != TransportManager.instance.m_lines.m_buffer[(int)lineID].m_totalLength)
            {
                OnSetTarget();
            }

            m_VehicleType.spriteName = GetVehicleTypeIcon(info.m_transportType);
            m_Type.text = Locale.Get("TRANSPORT_LINE", info.name);

            int touristCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_touristPassengers.m_averageCount;
            int residentCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_residentPassengers.m_averageCount;
            // The passenger total counts residents and tourists. The age groups are read
            // separately and later divided by that total.
            int passengerCount = touristCount + residentCount;

            int childCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_childPassengers.m_averageCount;
            int teenCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_teenPassengers.m_averageCount;
            int youngCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_youngPassengers.m_averageCount;
            int adultCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_adultPassengers.m_averageCount;
            int seniorCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_seniorPassengers.m_averageCount;
            int carOwningCount = (int)TransportManager.instance.m_lines.m_buffer[(int)lineID].m_passengers.m_carOwningPassengers.m_averageCount;


            // Amount of vehicles on this line
            int val = TransportManager.instance.m_lines.m_buffer[(int)lineID].CountVehicles(lineID);
            int targetVehicles = TransportManager.instance.m_lines.m_buffer[(int)lineID].CalculateTargetVehicleCount();

            // Shows "current / target", such as "3 / 5", when a target count exists, and just the
            // current count otherwise.
            string vehicles = targetVehicles > 0 ? val.ToString() + " / " + targetVehicles.ToString() : val.ToString();

            int childPercent = GetPercentageValue(childCount, passengerCount);
            int teenPercent = GetPercentageValue(teenCount, passengerCount);
            int youngPercent = GetPercentageValue(youngCount, passengerCount);
            int adultPercent = GetPercentageValue(adultCount, passengerCount);
            int seniorPercent = GetPercentageValue(seniorCount, passengerCount);

            int total = childPercent + teenPercent + youngPercent + adultPercent + seniorPercent;

            // Flooring can leave the sum under 100, so adults absorb the remainder. For example,
            // 33, 33, 33, 0, 0 sums to 99, and adults become 1. An all-zero result is left as it
            // is.
            if (total != 0 && total != 100)
            {
                adultPercent = 100 - (childPercent + teenPercent + youngPercent + seniorPercent);
            }

            m_AgeChart.SetValues(new int[] { childPercent, teenPercent, youngPercent, adultPercent, seniorPercent });

            m_Passengers.text = LocaleFormatter.FormatGeneric(m_weeklyPassengersString, new object[] { residentCount, touristCount });

            m_VehicleAmount.text = LocaleFormatter.FormatGeneric("TRANSPORT_LINE_VEHICLECOUNT", new object[] { vehicles });


            // 'Saved trip' calculation
            int tripSaved = 0;
            int maxTripSaved = 0;
            // Weights each age group's count. The young, adult and senior weights are rounded
            // averages of resident and tourist weights, weighted by their shares. With 30
            // residents and 10 tourists, the young weight is (450 + 200 + 20) / 40 = 16.
            if (residentCount + touristCount != 0)
            {
                maxTripSaved += 0 * childCount;
                maxTripSaved += 5 * teenCount;
                maxTripSaved += ((15 * residentCount + 20 * touristCount + (residentCount + touristCount >> 1)) / (residentCount + touristCount)) * youngCount;
                maxTripSaved += ((20 * residentCount + 20 * touristCount + (residentCount + touristCount >> 1)) / (residentCount + touristCount)) * adultCount;
                maxTripSaved += ((10 * residentCount + 20 * touristCount + (residentCount + touristCount >> 1)) / (residentCount + touristCount)) * seniorCount;
            }
            if (maxTripSaved != 0)
            {
                // Rounded ratio of car-owning passengers to the weighted maximum, scaled by 10000
                // and clamped to 0 to 100. For example, 8 car owners against a maximum of 1000
                // gives (80000 + 500) / 1000 = 80.
                tripSaved = (int)((carOwningCount * 10000L + (maxTripSaved >> 1)) / maxTripSaved);
                tripSaved = Mathf.Clamp(tripSaved, 0, 100);
            }

            m_TripSaved.text = LocaleFormatter.FormatGeneric("TRANSPORT_LINE_TRIPSAVED", new object[] { tripSaved });


            // Pull value
            if (m_pullValuePanel.isVisible)
            {
                // The pull value panel is visible only for walking tours, as set in OnSetTarget.
                m_pullValue.text = StringUtils.SafeFormat(Locale.Get("PUBTRANSWORLDINFOPANEL_PULLVALUE"), TransportManager.instance.m_lines.m_buffer[(int)lineID].GetPullValue(lineID));

                // The TooLong problem is read from the first stop's node. If MajorProblem is also
                // set, the stronger message and icon are shown.
                ushort firstStopID = TransportManager.instance.m_lines.m_buffer[(int)lineID].GetStop(0);
                bool problem = (NetManager.instance.m_nodes.m_buffer[(int)firstStopID].m_problems & Notification.Problem.TooLong) != Notification.Problem.None;

                if (problem)
                {
                    m_warningTooLongIcon.isVisible = true;
                    m_warningTooLongText.isVisible = true;

                    if ((NetManager.instance.m_nodes.m_buffer[(int)firstStopID].m_problems & Notification.Problem.MajorProblem) != Notification.Problem.None)
                    {
                        m_warningTooLongText.text = Locale.Get("PUBTRANSWORLDINFOPANEL_LINEWAYTOOLONG");
                        m_warningTooLongIcon.spriteName = "BuildingNotificationTooLongTour";
                    }
                    else
                    {
                        m_warningTooLongText.text = Locale.Get("PUBTRANSWORLDINFOPANEL_LINETOOLONG");
                        m_warningTooLongIcon.spriteName = "BuildingNotificationVeryLongTour";
                    }
                }
                else
                {
                    m_warningTooLongIcon.isVisible = false;
                    m_warningTooLongText.isVisible = false;
                }
            }

            // Vehicle and stop buttons are updated last, using the layout values computed by
            // OnSetTarget.
            UpdateVehicleButtons(lineID);
            UpdateStopButtons(lineID);
        }
    }

    private void UpdateVehicleButtons(ushort lineID)
    {
        // A mismatch flagged on an earlier pass rebuilds the buttons first, so this pass positions
        // a correctly sized list.
        if (m_vehicleCountMismatch)
        {
            RefreshVehicleButtons(lineID);
            m_vehicleCountMismatch = false;
        }

        // Move line vehicles to real position
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        ushort nextVehicle = TransportManager.instance.m_lines.m_buffer[(int)lineID].m_vehicles;
        int i = 0;
        while (nextVehicle != 0)
        {
            // More vehicles than buttons stops the walk and flags a rebuild for the next update.
            if (i > m_vehicleButtons.items.Count - 1)
            {
                m_vehicleCountMismatch = true;
                break;
            }

            VehicleInfo info = VehicleManager.instance.m_vehicles.m_buffer[(int)nextVehicle].Info;

            float num;
            float num2;
            // The AI's progress ratio is scaled to the line length and shifted like the stops. For
            // example, progress 0.5 on a 400 px line gives 200 before the offset. If the AI
            // returns false, the button keeps its previous position.
            if (info.m_vehicleAI.GetProgressStatus(nextVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[(int)nextVehicle], out num, out num2))
            {
                float num3 = num / num2;
                float num4 = m_UILineLength * num3;
                Vector3 relativePosition = m_vehicleButtons.items[i].relativePosition;
                relativePosition.y = ShiftVerticalPosition(num4);
                m_vehicleButtons.items[i].relativePosition = relativePosition;
            }

            string text;
            int num5;
            int num6;
            info.m_vehicleAI.GetBufferStatus(nextVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[(int)nextVehicle], out text, out num5, out num6);
            // The button shows current load over capacity, as reported by the vehicle AI.
            m_vehicleButtons.items[i].Find<UILabel>("PassengerCount").text = num5.ToString() + "/" + num6.ToString();

            nextVehicle = vehicleManager.m_vehicles.m_buffer[(int)nextVehicle].m_nextLineVehicle;
            if (++i >= 16384)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }

        // Fewer vehicles than buttons also triggers a rebuild.
        if (i < m_vehicleButtons.items.Count)
        {
            m_vehicleCountMismatch = true;
        }
    }

    private void UpdateStopButtons(ushort lineID)
    {
        ushort curStopID = TransportManager.instance.m_lines.m_buffer[(int)lineID].m_stops;
        // The buttons are assumed to follow the stop order from m_stops through GetNextStop, the
        // same order OnSetTarget used when it created them.
        foreach (UIButton uIButton in m_stopButtons.items)
        {
            UILabel passengerCountLabel = uIButton.Find<UILabel>("PassengerCount");
            passengerCountLabel.text = TransportManager.instance.m_lines.m_buffer[(int)lineID].CalculatePassengerCount(curStopID).ToString();
            curStopID = TransportLine.GetNextStop(curStopID);
        }
    }

    /// <summary>
    /// Opens the the public transport overview panel.
    /// </summary>
    public void OnLinesOverviewClicked()
    {
        // Opens the panel registered as "PublicTransportDetailPanel" through the UI library.
        UIView.library.Show("PublicTransportDetailPanel", true, true);
    }

    /// <summary>
    /// Deletes the public transport line, including all vehicles on it.
    /// </summary>
    public void OnDeleteLine()
    {
        ushort lineID = GetLineID();
        if (lineID != 0)
        {
            // Only a confirmation result of 1 queues ReleaseLine on the simulation with the
            // captured ID and then closes this panel.
            ConfirmPanel.ShowModal("CONFIRM_LINEDELETE", (UIComponent comp, int ret) =>
                {
                    if (ret == 1)
                    {
                        SimulationManager.instance.AddAction(() => { TransportManager.instance.ReleaseLine(lineID); });
                        OnCloseButton();
                    }
                });
        }
    }
}
