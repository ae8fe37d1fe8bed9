/*
 * Draws a Unity immediate-mode developer panel over the game and turns its buttons, sliders and
 * toggles into changes to the simulation, weather, camera and locale. Most changes to simulation
 * data are wrapped as iterator methods and queued with SimulationManager.AddAction instead of
 * being applied inside OnGUI. Saving decorations and the serialization tests run instead as
 * coroutines on this component. A set of boolean flags picks which side panel is drawn near x =
 * 340, and turning most of them on clears the others. Update marks achievements as disabled and
 * maps keypad keys to language cycling, while the public UpdateTimeHack advances the day clock by
 * the speed chosen in OnGUI when it is called.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using ICities;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Keeps the panel state between OnGUI calls, since Unity calls OnGUI again for each GUI event and
/// rebuilds the whole layout every time.
/// </summary>
public class DeveloperUI : MonoBehaviour
{ 
    /// <summary>
    /// Stays null when no object tagged MainCamera exists at Awake; the camera toggles and the
    /// disaster panel check for null before using it.
    /// </summary>
    private CameraController m_cameraController;    

    /// <summary>
    /// Set by the Day/Night speed slider in the range 0 to 24 and read by UpdateTimeHack, where 0
    /// means the clock is left alone.
    /// </summary>
    private float m_HackTimeSpeed;

    private bool m_showDisasters;
    private bool m_showTriggers;

    private bool m_showLanguages;
    private bool m_ShowCloud;
    /// <summary>
    /// Cached once in Awake and used to draw and index the language buttons; the Next and Previous
    /// helpers read the manager's list directly instead.
    /// </summary>
    private string[] m_supportedLocaleIDs;

    private bool m_TutorialTagTest;
    /// <summary>
    /// Rebuilt by ToggleTutorialTagTest each time the tag test is switched on; entries can be null
    /// and OnGUI skips them.
    /// </summary>
    private List<GuideInfo> m_Guides;

    private bool m_ChirpTestToggled;
    /// <summary>
    /// Created on the first switch to the chirp test and refreshed every time the test is switched
    /// on.
    /// </summary>
    private TestChirpCollection m_TestChirpCollection;
    /// <summary>
    /// Float slider value that OnGUI truncates to a whole number of chirp columns to skip.
    /// </summary>
    private float m_ChirpScroll;

    private bool m_showCameraInfo;

    /// <summary>
    /// Holds the edited text across frames, because GUILayout.TextField only returns the new string
    /// and keeps no state of its own.
    /// </summary>
    private string m_BuildingIDText = string.Empty;

    /// <summary>
    /// Sets the column height for both button grids: the chirp grid starts a new column after 25
    /// buttons, the tutorial tag grid after 28.
    /// </summary>
    private const int kVerticalEntries = 24;

    private bool m_ShowLocaleOverride;
    private Vector2 m_LocaleOverrideScrollPosition;

    /// <summary>
    /// Lists every text variant of every chirp locale id: m_Chirps stores one entry per id and key,
    /// using m_Index as the number of variants, and enumeration expands each entry into one key per
    /// variant.
    /// </summary>
    public class TestChirpCollection : System.Collections.IEnumerable
    {
        private List<Locale.Key> m_Chirps;
        /// <summary>
        /// Refresh adds the variant count of every key it resolves to this total, and OnGUI uses it
        /// to size the scroll slider.
        /// </summary>
        private int m_TotalCount;

        public TestChirpCollection()
        {
        }

        /// <summary>
        /// Builds m_Chirps by reflecting over the public static string fields of LocaleID and
        /// keeping those whose LocaleAttribute category lowercases to "chirps". Each field's value
        /// is resolved into keyed and unkeyed entries. The list must be built before enumeration,
        /// because m_Chirps is only created here.
        /// </summary>
        public void Refresh()
        {
            m_Chirps = new List<Locale.Key>();

            FieldInfo[] fields = typeof(LocaleID).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                LocaleAttribute[] localeAttributes = field.GetCustomAttributes(typeof(LocaleAttribute), true) as LocaleAttribute[];
                if (localeAttributes.Length > 0 && field.FieldType == typeof(string))
                {
                    foreach (LocaleAttribute localeAttribute in localeAttributes)
                    {
                        if (localeAttribute.category.ToLower() == "chirps")
                        {
                            // The fields are static, so GetValue takes a null instance; the value
                            // is the locale identifier, not the field name.
                            string id = field.GetValue(null) as string;    
                            List<Locale.Key> keys = ResolveKeys(id);
                            m_Chirps.AddRange(keys);

                            foreach (var key in keys)
                            {
                                m_TotalCount += key.m_Index;
                            }

                            // Stops after the first chirps attribute, so a field that has several
                            // such attributes is added only once.
                            break;
                        }
                    }
                }               
            }   

            // Orders by identifier and then, for equal identifiers, puts keyed entries before the
            // unkeyed one. For example CHIRP_DISASTER[A] and CHIRP_DISASTER[B] come before plain
            // CHIRP_DISASTER. Two unkeyed entries with the same identifier compare equal.
            m_Chirps.Sort((l1, l2) =>
            {
                var result = l1.m_Identifier.CompareTo(l2.m_Identifier);
                if (result == 0)
                {
                    if (l1.m_Key != null && l2.m_Key != null)
                    {
                        return l1.m_Key.CompareTo(l2.m_Key);
                    }
                    else if (l1.m_Key != null)
                    {
                        return -1;
                    }
                    else if (l2.m_Key != null)
                    {
                        return 1;
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Expands one locale id into Locale.Key entries, each carrying its variant count in
        /// m_Index. Three ids get per-key entries, taken from the policy enum, from the loaded
        /// disaster prefabs, and from the current map environment. Any id that has text without a
        /// key also gets an unkeyed entry, so one id can produce both kinds.
        /// </summary>
        private static List<Locale.Key> ResolveKeys(string id)
        {
            List<Locale.Key> result = new List<Locale.Key>();

            switch (id)
            {
                case "CHIRP_POLICY":
                    foreach (DistrictPolicies.Policies policy in System.Enum.GetValues(typeof(DistrictPolicies.Policies)))
                    {
                        string key = policy.ToString();

                        // Only keys that actually have localized text are kept, and Locale.Count
                        // gives how many numbered variants each one has.
                        if (Locale.Exists(id, key))
                        {
                            result.Add(
                                new Locale.Key
                                {
                                    m_Identifier = id,
                                    m_Key = key,
                                    m_Index = (int)Locale.Count(id, key)
                                }
                            );
                        }
                    }
                    break;
                case "CHIRP_DISASTER":
                    // Walks the loaded disaster prefabs by index and uses each prefab's name as
                    // the locale key.
                    for (int index = 0; index < PrefabCollection<DisasterInfo>.LoadedCount(); index++)
                    {
                        string key = PrefabCollection<DisasterInfo>.GetLoaded((uint)index).name;
                        if (Locale.Exists(id, key))
                        {
                            result.Add(
                                new Locale.Key
                                {
                                    m_Identifier = id,
                                    m_Key = key,
                                    m_Index = (int)Locale.Count(id, key)
                                }
                            );
                        }
                    }
                    break;
                case "CHIRP_RANDOM_THEME":
                    // The theme chirps are keyed by the environment name stored in the loaded
                    // map's metadata, so this case adds at most one entry.
                    string environment = SimulationManager.instance.m_metaData.m_environment;
                    if (Locale.Exists(id, environment))
                    {
                        result.Add(
                            new Locale.Key
                            {
                                m_Identifier = id,
                                m_Key = environment,
                                m_Index = (int)Locale.Count(id, environment)
                            }
                        );
                    }
                    break;
            }

            // Independent of the switch, so every id also contributes its unkeyed variants when
            // they exist.
            if (Locale.Exists(id))
            {
                result.Add(
                    new Locale.Key
                    {
                        m_Identifier = id,
                        m_Index = (int)Locale.Count(id)
                    }
                );
            }

            // An id outside the three cases above that also has no unkeyed text yields nothing;
            // the warning flags it, and the chirp grid shows no buttons for it.
            if (result.Count == 0)
            {
                Debug.LogWarning(StringUtils.SafeFormat("Chirp testing: locale id {0} requires manually resolving locale keys", id));
            }

            return result;
        }

        /// <summary>
        /// A lazy iterator that yields a fresh key for each variant index from 0 to m_Index - 1, so
        /// an entry with m_Index 3 produces indices 0, 1 and 2 under the same identifier and key.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach(var chirp in m_Chirps)
            {
                for (int i = 0; i < chirp.m_Index; i++)
                {
                    yield return new Locale.Key
                    {
                        m_Identifier = chirp.m_Identifier,
                        m_Key = chirp.m_Key,
                        m_Index = i
                    };
                }
            }            
        }

        public int TotalCount
        {
            get { return m_TotalCount; }
        }

        /// <summary>
        /// Builds a button label by dropping the six-character "CHIRP_" prefix, adding the key in
        /// brackets and adding the index after a colon only when it is above 0. For example
        /// ("CHIRP_DISASTER", "A", 2) gives "DISASTER[A]:2", and ("OTHER", null, 0) gives "OTHER".
        /// </summary>
        public static string Format(string id, string key, int index)
        {
            return (id.StartsWith("CHIRP_") ? id.Substring(6) : id)
                + (!string.IsNullOrEmpty(key) ? "[" + key + "]" : string.Empty)
                + (index > 0 ? ":" + index : string.Empty);
        }
    }

    /// <summary>
    /// Fakes an outline by drawing the text four times in outColor, shifted half the offset left,
    /// right, up and down, and then once in inColor at the original spot. With offset 2 the copies
    /// land at x-1, x+1, y-1 and y+1, and the rect is moved back to its start before the final
    /// draw.
    /// </summary>
    public static void LabelOutline(Rect rect, string text, Color outColor, Color inColor, GUIStyle style, float offset)
    {
        float halfOffset = offset * 0.5f;
        // Works on a copy so the caller's style keeps its text colour.
        var labelStyle = new GUIStyle(style);
        var contentColor = GUI.color;
        labelStyle.normal.textColor = outColor;
        GUI.color = outColor;
        rect.x -= halfOffset;
        GUI.Label(rect, text, labelStyle);
        rect.x += offset;
        GUI.Label(rect, text, labelStyle);
        rect.x -= halfOffset;
        rect.y -= halfOffset;
        GUI.Label(rect, text, labelStyle);
        rect.y += offset;
        GUI.Label(rect, text, labelStyle);
        rect.y -= halfOffset;
        labelStyle.normal.textColor = inColor;
        // GUI.color is restored before the last label, so the inner text is tinted by the caller's
        // colour rather than by outColor.
        GUI.color = contentColor;
        GUI.Label(rect, text, labelStyle);
    }

    /// <summary>
    /// Looks up the camera controller and caches the locale id list once when the component starts.
    /// </summary>
    void Awake()
    {
        GameObject cameraObj = GameObject.FindGameObjectWithTag("MainCamera");
        if (cameraObj != null)
        {
            m_cameraController = cameraObj.GetComponent<CameraController>();
        }

        m_supportedLocaleIDs = SingletonLite<LocaleManager>.instance.supportedLocaleIDs;
    }

    /// <summary>
    /// Every frame, marks the loaded session's achievements as disabled, but only on the frame the
    /// flag changes. MilestonesUpdated is called only once loading has completed. Keypad 2 and 8
    /// step forward and back through the languages.
    /// </summary>
    void Update()
    {
        if (SimulationManager.instance.m_metaData != null && SimulationManager.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True)
        {
            SimulationManager.instance.m_metaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
            if (LoadingManager.instance.m_loadingComplete)
            {
                UnlockManager.instance.MilestonesUpdated();
            }
        }
        if (Input.GetKeyDown(KeyCode.Keypad2))
        {
            LoadNextLanguage();
        }

        if (Input.GetKeyDown(KeyCode.Keypad8))
        {
            LoadPreviousLanguage();
        }
    }

    /// <summary>
    /// Adds to the day-time offset deltaTime * speed² / 576 of a day per call. At speed 24 that is
    /// 576 / 576, one full day per second of real time, and at speed 12 a quarter day per second.
    /// The fraction is turned into frames and masked with DAYTIME_FRAMES - 1, which wraps correctly
    /// only when DAYTIME_FRAMES is a power of two.
    /// </summary>
    public void UpdateTimeHack()
    {
        if (m_HackTimeSpeed != 0f)
        {
            float num = Time.deltaTime * m_HackTimeSpeed * m_HackTimeSpeed / 576f;
            uint num2 = (uint)(num * (float)SimulationManager.DAYTIME_FRAMES);
            // Subtraction binds tighter than &, so this is (offset + step) & (DAYTIME_FRAMES - 1).
            num2 = (SimulationManager.instance.m_dayTimeOffsetFrames + num2) & SimulationManager.DAYTIME_FRAMES - 1u;
            SimulationManager.instance.m_dayTimeOffsetFrames = num2;
        }
    }

    #region Change Camera Info
    private Transform m_cameraTransform;
    /// <summary>
    /// Fetches Camera.main only while the cache is null, and a destroyed Unity object compares
    /// equal to null, so a replaced camera gets picked up again.
    /// </summary>
    private Transform cameraTransform
    { 
        get { 
            if (m_cameraTransform == null) 
            {
                m_cameraTransform = Camera.main.GetComponent<Transform>();
            } 
            return m_cameraTransform; 
        }
    }

    /// <summary>
    /// Formats a vector as a C# float literal triple, for example (1.5, 2, -3) becomes "(1.5f, 2f,
    /// -3f)", so it can be pasted straight into code.
    /// </summary>
    private string Vector3ToCSharpString(Vector3 v)
    {
        return "(" + v.x + "f, " + v.y + "f, " + v.z + "f)";  
    }

    private void CopyCamPosToClipboard()
    {
        GUIUtility.systemCopyBuffer = Vector3ToCSharpString(cameraTransform.position);
    }

    private void CopyCamRotToClipboard()
    {
        // Copies the rotation as Euler angles in degrees, matching what the Rotation label shows.
        GUIUtility.systemCopyBuffer = Vector3ToCSharpString(cameraTransform.rotation.eulerAngles);  
    }
    #endregion
    /// <summary>
    /// Runs for every GUI event. It draws the optional panels first (camera info, tutorial tags,
    /// chirps, locale override), then the weather column at x = 170, the main column at x = 0, the
    /// editor test column at x = 340, and finally the disaster, trigger, language and cloud panels.
    /// Several of these panels share the area around x = 340, which is why their flags clear each
    /// other.
    /// </summary>
    void OnGUI()
    {
        if (m_showCameraInfo)
        {
            GUILayout.BeginArea(new Rect(370f, 50f, 600f, 700f));
            GUILayout.BeginHorizontal(GUI.skin.box);

            if (GUILayout.Button("Copy To Clipboard"))
            {
                CopyCamPosToClipboard();
            }

            GUILayout.Label("Position: " + Vector3ToCSharpString(cameraTransform.position));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal(GUI.skin.box);

            if (GUILayout.Button("Copy To Clipboard"))
            {
                CopyCamRotToClipboard();
            }

            GUILayout.Label("Rotation: " + Vector3ToCSharpString(cameraTransform.rotation.eulerAngles));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        // Each guide button queues a fresh GenericGuide activation on the simulation side; guides
        // are laid out in columns 170 pixels apart.
        if (m_TutorialTagTest)
        {
            int areaIndex = 0;
            int entries = 0;
            GUILayout.BeginArea(new Rect(340f, 50f, 150f, 700f));

            foreach (var guide in m_Guides)
            {
                if (guide == null)
                {
                    continue;
                }

                // Opens a new column before drawing the 29th button, so 60 guides become columns
                // at x = 340, 510 and 680 holding 28, 28 and 4 buttons.
                if (entries >= (kVerticalEntries + 4))
                {
                    entries = 0;
                    areaIndex++;
                    GUILayout.EndArea();
                    GUILayout.BeginArea(new Rect(340f + (areaIndex * 170f), 50f, 150f, 700f));   
                }

                if (GUILayout.Button(guide.m_name))
                {
                    var goo = new GenericGuide();
                    var activationInfo = new GenericGuide.GenericActivationInfo(guide);
                    SimulationManager.instance.AddAction(() =>
                    {
                        GuideManager.instance.Activate(goo, activationInfo);
                    });
                }

                entries++;

            }
            GUILayout.EndArea(); 
        }

        if (m_ChirpTestToggled)
        {
                GUILayout.BeginArea(new Rect(340f, 130f, 200f, 20f));
                // The integer division happens before the cast to float, so the maximum is
                // floor(TotalCount / 24) + 1; for example 100 variants give a maximum of 5.
                m_ChirpScroll = GUILayout.HorizontalSlider(m_ChirpScroll, 0f, Mathf.Ceil((float)(m_TestChirpCollection.TotalCount / kVerticalEntries)) + 1);
                var scroll = (int)m_ChirpScroll;
                GUILayout.EndArea();

                // The first column starts at index -scroll. Columns with a negative index are
                // counted but not drawn, so a scroll of n hides the first n columns and the next
                // one lands at x = 340.
                int areaIndex = -scroll;
                int entries = 0;
                GUILayout.BeginArea(new Rect(340f + (areaIndex * 220f), 150f, 200f, 700f));

                foreach (Locale.Key chirp in m_TestChirpCollection)
                {
                    if (areaIndex >= 0)
                    {
                        var identifier = chirp.m_Identifier;
                        var key = chirp.m_Key;
                        var index = chirp.m_Index;
                        if (GUILayout.Button(TestChirpCollection.Format(identifier, key, index)))
                        {
                            // Posts the chosen variant as a chirp from a random resident, using
                            // the same identifier, key and index the label was built from.
                            var customChirp = new CustomCitizenMessage(MessageManager.instance.GetRandomResidentID(), Locale.Get(identifier, key, index), null);
                            ChirpPanel.instance.AddMessage(customChirp, true);
                        }
                    }
                    entries++;
                    
                    // The counter is checked after the increment, so each column holds 25 buttons
                    // before the next one starts 220 pixels to the right.
                    if (entries > kVerticalEntries)
                    {
                        entries = 0;
                        areaIndex++;
                        GUILayout.EndArea();
                        GUILayout.BeginArea(new Rect(340f + (areaIndex * 220f), 150f, 200f, 700f));   
                    }
                }

                GUILayout.EndArea(); 
        
        }

        // Shown only while a locale override is loaded; it lists every overridden string for each
        // key in NamePropertiesPanel.kSupportedLocaleIDs.
        if (m_ShowLocaleOverride && Locale.LocaleOverride != null)
        {
            GUILayout.BeginArea(new Rect(370f, 50f, 600f, 700f));
            m_LocaleOverrideScrollPosition = GUILayout.BeginScrollView(m_LocaleOverrideScrollPosition);
            GUILayout.Label("Append: " + Locale.LocaleOverride.appendOverride.ToString());

            foreach (Locale.Key key in NamePropertiesPanel.kSupportedLocaleIDs)
            {
                foreach (var keyValue in Locale.GetOverriddenLocalizedStrings(key.m_Identifier, key.m_Key))
                {
                    GUILayout.Label(key.ToString() + ": " + keyValue);
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        GUILayout.BeginArea(new Rect(170, 50, 150, 700));

        if (DayNightProperties.instance != null)
        {
            GUILayout.Label("Time");
            // The slider shows the current hour. When it moves, the hour becomes a fraction of the
            // day (6 becomes 0.25) and then a frame count. The offset is set so that the current
            // frame plus the offset, masked to DAYTIME_FRAMES, lands on that count, and the
            // unsigned subtraction wrapping is absorbed by the mask.
            float num = GUILayout.HorizontalSlider(SimulationManager.instance.m_currentDayTimeHour, 0f, 24f);
            if (num != SimulationManager.instance.m_currentDayTimeHour)
            {
                num /= 24f;
                uint num2 = (uint)(num * (float)SimulationManager.DAYTIME_FRAMES);
                uint currentFrameIndex = SimulationManager.instance.m_currentFrameIndex;
                SimulationManager.instance.m_dayTimeOffsetFrames = (num2 - currentFrameIndex & SimulationManager.DAYTIME_FRAMES - 1u);
            }

            GUILayout.Label("Day/Night speed");
            // Only stores the speed; the clock moves when UpdateTimeHack is called.
            m_HackTimeSpeed = GUILayout.HorizontalSlider(m_HackTimeSpeed, 0f, 24f);   
        }

        GUILayout.Label("Rain Intensity");
        float currentRain = WeatherManager.instance.m_currentRain;
        float num3 = GUILayout.HorizontalSlider(currentRain, 0f, 1f);
        // Sets both the target and the current value, so the new intensity takes effect at once
        // and is also the value the manager aims for. The same pattern is used for fog, cloud and
        // aurora below.
        if (num3 != currentRain)
        {
            WeatherManager.instance.m_targetRain = num3;
            WeatherManager.instance.m_currentRain = num3;
        }

        if (DayNightProperties.instance != null)
        {
            // The motion blur toggle is drawn only when the day/night object carries a
            // RainParticleProperties component.
            RainParticleProperties component = DayNightProperties.instance.GetComponent<RainParticleProperties>();
            if (component != null)
            {
                component.ForceRainMotionBlur = GUILayout.Toggle(component.ForceRainMotionBlur, "Force rain motion blur");
            }
        }

        GUILayout.Label("Fog Intensity");
        float currentFog = WeatherManager.instance.m_currentFog;
        float num4 = GUILayout.HorizontalSlider(currentFog, 0f, 1f);
        if (num4 != currentFog)
        {
            WeatherManager.instance.m_targetFog = num4;
            WeatherManager.instance.m_currentFog = num4;
        }

        GUILayout.Label("Cloud Intensity");
        float currentCloud = WeatherManager.instance.m_currentCloud;
        float num5 = GUILayout.HorizontalSlider(currentCloud, 0f, 1f);
        if (num5 != currentCloud)
        {
            WeatherManager.instance.m_targetCloud = num5;
            WeatherManager.instance.m_currentCloud = num5;
        }

        GUILayout.Label("Aurora Intensity");
        float currentNorthern = WeatherManager.instance.m_currentNorthernLights;
        float num6 = GUILayout.HorizontalSlider(currentNorthern, 0f, 1f);
        if (num6 != currentNorthern)
        {
            WeatherManager.instance.m_targetNorthernLights = num6;
            WeatherManager.instance.m_currentNorthernLights = num6;
        }
        GUILayout.EndArea();

        GUILayout.BeginArea(new Rect(0f, 50f, 150f, 1000f));

        if (GUILayout.Button("Get More Money"))
        {
            // Adds 5,000,000 through the LoanAmount resource on the simulation side.
            SimulationManager.instance.AddAction(GetMoney(5000000));
        }

        if (GUILayout.Button("Levelup Building"))
        {
            SimulationManager.instance.AddAction(RandomLevelUp());
        }
        
        // The && short-circuits, so the Levelup Area button is laid out only when at least one
        // park exists.
        if (DistrictManager.instance.m_parkCount > 0 && GUILayout.Button("Levelup Area"))
        {
            SimulationManager.instance.AddAction(LevelUpPark());
        }

        if (GUILayout.Button("Abandon Building"))
        {
            SimulationManager.instance.AddAction(RandomAbandon());
        }

        if (GUILayout.Button("Remove Buildings"))
        {
            SimulationManager.instance.AddAction(RemoveBuildings());
        }

        if (GUILayout.Button("Reset Statistics"))
        {
            SimulationManager.instance.AddAction(ResetStatistics());
        }

        if (GUILayout.Button("Unlock Milestone"))
        {
            SimulationManager.instance.AddAction(UnlockNextProgressionMilestone());
        }

        if (GUILayout.Button("Unlock Progression"))
        {
            SimulationManager.instance.AddAction(UnlockAllProgressionMilestones());
        }

        if (GUILayout.Button("Unlock Unique Buildings"))
        {
            SimulationManager.instance.AddAction(UnlockAllMonumentMilestones());
        }

        if (GUILayout.Button("Unlock Monuments"))
        {
            SimulationManager.instance.AddAction(UnlockAllWonderMilestones());
        }

        if (GUILayout.Button("Unlock Area Buildings"))
        {
            SimulationManager.instance.AddAction(UnlockAllAreaBuildingMilestones());
        }

        if (GUILayout.Button("Reset Milestones"))
        {
            SimulationManager.instance.AddAction(ResetMilestones());
        }

        // Runs immediately on this thread rather than through the simulation queue, and only when
        // a platform service is active.
        if (PlatformService.active && GUILayout.Button("Clear Achievements"))
        {
            PlatformService.achievements.ClearAll();
        }

        if (GUILayout.Button("Clear Config"))
        {
            GameSettings.ClearAll(resetUnplayedMilestone: true);
        }

        // Shown only when the event buffer holds more than slot 0, which SkipEventState never
        // visits.
        if (EventManager.instance.m_events.m_size > 1 && GUILayout.Button("Skip Event State"))
        {
            SimulationManager.instance.AddAction(SkipEventState());
        }

        if (m_cameraController != null)
        {
            m_cameraController.m_unlimitedCamera = GUILayout.Toggle(m_cameraController.m_unlimitedCamera, "Unlimited Camera");
            m_cameraController.m_analogController = GUILayout.Toggle(m_cameraController.m_analogController, "Analog Controller");
        }

        BuildingManager buildingManager = Singleton<BuildingManager>.instance;
        buildingManager.m_abandonmentDisabled = GUILayout.Toggle(buildingManager.m_abandonmentDisabled, "Disable Abandonment");
        buildingManager.m_firesDisabled = GUILayout.Toggle(buildingManager.m_firesDisabled, "Disable Fires");
        ZoneManager zoneManager = Singleton<ZoneManager>.instance;
        zoneManager.m_fullDemand = GUILayout.Toggle(zoneManager.m_fullDemand, "Full Demand");

        LoadingManager loadingManager = Singleton<LoadingManager>.instance;
        // The profiler component is added to the loading manager's object the first time it is
        // enabled; after that it is only enabled or disabled, never removed.
        bool currentProfilerEnabled = loadingManager.m_loadingProfilerUI != null && loadingManager.m_loadingProfilerUI.enabled;
        bool newProfilerEnabled = GUILayout.Toggle(currentProfilerEnabled, "Loading Profiler");

        if (newProfilerEnabled != currentProfilerEnabled)
        {
            if (newProfilerEnabled)
            {
                if (loadingManager.m_loadingProfilerUI == null)
                {
                    loadingManager.m_loadingProfilerUI = loadingManager.gameObject.AddComponent<LoadingProfilerUI>();
                }
                else
                {
                    loadingManager.m_loadingProfilerUI.enabled = true;
                }
            }
            else if (loadingManager.m_loadingProfilerUI != null)
            {
                loadingManager.m_loadingProfilerUI.enabled = false;
            }
        }

        // The custom content option is meaningful only while the profiler runs, so it is hidden
        // otherwise.
        if (loadingManager.m_loadingProfilerUI != null && loadingManager.m_loadingProfilerUI.enabled)
        {
            loadingManager.m_loadingProfilerUI.m_CustomContent = GUILayout.Toggle(loadingManager.m_loadingProfilerUI.m_CustomContent, "Show Custom Content Profiler");
        }

        // The tool mode flags decide which controls appear: AssetEditor adds prop collision,
        // decorations and the editor tests, while Game adds the disaster and trigger panels.
        ItemClass.Availability mode = ToolManager.instance.m_properties.m_mode;

        if ((mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
        {
            ToolController prefabInfo = ToolManager.instance.m_properties;
            if (prefabInfo != null)
            {
                prefabInfo.m_disablePropCollisions = GUILayout.Toggle(prefabInfo.m_disablePropCollisions, "Disable Prop Collision");
            }
        }

        if ((mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
        {            
            m_showDisasters = GUILayout.Toggle(m_showDisasters, "Disaster UI");
            if (m_showDisasters)
            {
                m_showTriggers = false;
                m_showLanguages = false;
                m_TutorialTagTest = false;
                m_ChirpTestToggled = false;
                m_showCameraInfo = false;
                m_ShowLocaleOverride = false;
            }
        }
        else
        {
            // Outside game mode the flag is forced off, so the disaster panel cannot stay open in
            // another mode.
            m_showDisasters = false;
        }

        // The trigger panel exists only when a scenario asset is loaded, since only then can
        // scenario triggers be present.
        if ((mode & ItemClass.Availability.Game) != ItemClass.Availability.None && !string.IsNullOrEmpty(SimulationManager.instance.m_metaData.m_ScenarioAsset))
        {
            m_showTriggers = GUILayout.Toggle(m_showTriggers, "Trigger UI");
            if (m_showTriggers)
            {
                m_showDisasters = false;
                m_showLanguages = false;
                m_TutorialTagTest = false;
                m_ChirpTestToggled = false;
                m_showCameraInfo = false;
                m_ShowLocaleOverride = false;
            }
        }
        else
        {
            m_showTriggers = false;
        }

        m_showLanguages = GUILayout.Toggle(m_showLanguages, "Language UI");
        if (m_showLanguages)
        {
            m_showDisasters = false;
            m_showTriggers = false;
            m_TutorialTagTest = false;
            m_ChirpTestToggled = false;
            m_showCameraInfo = false;
            m_ShowLocaleOverride = false;
        }
        if ((mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
        {
            if (GUILayout.Button("Load Decorations"))
            {
                SimulationManager.instance.AddAction(ToolManager.instance.m_properties.LoadDecorations());
            }

            if (GUILayout.Button("Save Decorations"))
            {
                // Saving runs as a coroutine on this component so it can wait for the queued save
                // to finish.
                StartCoroutine(SaveDecorationsCR());
            }
        }

        // Enabling the tutorial tags or the chirps has to gather data first, so these toggles are
        // compared with the flag and routed through the Toggle methods, which flip the flag
        // themselves.
        bool tests = GUILayout.Toggle(m_TutorialTagTest, "Show Tutorial Tags");

        if (tests != m_TutorialTagTest)
        {
            ToggleTutorialTagTest();
        }

        bool chirps = GUILayout.Toggle(m_ChirpTestToggled, "Show Chirps");
        if (chirps != m_ChirpTestToggled)
        {
            ToggleChirpTest();
        }            

        m_showCameraInfo = GUILayout.Toggle(m_showCameraInfo, "Show Camera Info");
        if (m_showCameraInfo)
        {
            m_showLanguages = false;
            m_showDisasters = false;
            m_showTriggers = false;
            m_TutorialTagTest = false;
            m_ChirpTestToggled = false;
            m_ShowLocaleOverride = false;
        }

        m_ShowLocaleOverride = GUILayout.Toggle(m_ShowLocaleOverride, "Show Locale Override");
        // This block leaves m_showCameraInfo alone, and the camera block above clears
        // m_ShowLocaleOverride every frame, so while camera info is on the override panel stays
        // off.
        if (m_ShowLocaleOverride)
        {
            m_showLanguages = false;
            m_showDisasters = false;
            m_showTriggers = false;
            m_TutorialTagTest = false;
            m_ChirpTestToggled = false;
        }

        if (PlatformService.active)
        {
            m_ShowCloud = GUILayout.Toggle(m_ShowCloud, "Show Cloud");
        }

        GUILayout.Space(12f);

        GUILayout.Label("Examine Building ID");
        GUILayout.BeginHorizontal();
        m_BuildingIDText = GUILayout.TextField(m_BuildingIDText);
        if (GUILayout.Button("Check", GUILayout.Width(55f))) 
        {
            string message = "Invalid building ID.";

            ushort id;
            // TryParse rejects anything outside 0 to 65535; id 0 and ids at or above the buffer
            // size are also refused. For a valid id the camera is pointed at the building, and its
            // name and prefab are logged.
            if (ushort.TryParse(m_BuildingIDText, out id) && id != 0 && buildingManager.m_buildings.m_size > id)
            {
                InstanceID instance = InstanceID.Empty;
                instance.Building = id;
                ToolsModifierControl.cameraController.SetTarget(instance, Vector3.zero, true);
                message = buildingManager.GetBuildingName(id, InstanceID.Empty) + "\n" + buildingManager.m_buildings.m_buffer[id].Info;
            }

            Debug.Log(message);
        }
        GUILayout.EndHorizontal();

        GUILayout.EndArea();

        GUILayout.BeginArea(new Rect(340f, 50f, 150f, 700f));
        // The serialization tests are offered only inside the Unity editor while the asset editor
        // is open.
        if (UnityEngine.Application.isEditor && (mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
        {
            if (GUILayout.Button("Test buildings"))
            {
                StartCoroutine(TestSerialization<BuildingInfo>());
            }

            if (GUILayout.Button("Test trees"))
            {
                StartCoroutine(TestSerialization<TreeInfo>());
            }

            if (GUILayout.Button("Test props"))
            {
                StartCoroutine(TestSerialization<PropInfo>());
            }
            if (GUILayout.Button("Test vehicles"))
            {
                StartCoroutine(TestSerialization<VehicleInfo>());
                
            }
        }
        GUILayout.EndArea();

        // Lists only prefabs whose AI can trigger itself. A click queues the disaster at the
        // camera's current position, using the negated horizontal camera angle converted to
        // radians as its direction.
        if (m_showDisasters && m_cameraController != null)
        {
            bool atLeastOne = false;
            int loadedCount = PrefabCollection<DisasterInfo>.LoadedCount();
            if (loadedCount != 0)
            {
                GUILayout.BeginArea(new Rect(340f, 50f, 150f, 1000f));

                for (int i = 0; i < loadedCount; i++)
                {
                    DisasterInfo prefab = PrefabCollection<DisasterInfo>.GetLoaded((uint)i);
                    if (prefab != null && prefab.m_disasterAI.CanSelfTrigger())
                    {
                        if (GUILayout.Button(prefab.gameObject.name))
                        {
                            SimulationManager.instance.AddAction(StartDisaster(prefab, m_cameraController.m_currentPosition, (-m_cameraController.m_currentAngle.x * Mathf.Deg2Rad)));
                        }
                        atLeastOne = true;
                    }
                }

                // The follow, shake and random options appear only when at least one disaster
                // button was drawn.
                if (atLeastOne)
                {
                    DisasterManager disasterManager = DisasterManager.instance;
                    disasterManager.m_disableAutomaticFollow = GUILayout.Toggle(disasterManager.m_disableAutomaticFollow, "Disable auto-follow");
                    disasterManager.m_disableCameraShake = GUILayout.Toggle(disasterManager.m_disableCameraShake, "Disable camera shake");

                    if (GUILayout.Button("Random Disaster"))
                    {
                        SimulationManager.instance.AddAction(() => { DisasterManager.instance.StartRandomDisaster(); });
                    }
                }
                GUILayout.EndArea();
            }
        }

        if (m_showTriggers)
        {
            UnlockManager umc = UnlockManager.instance;
            if (umc.m_scenarioTriggers != null && umc.m_scenarioTriggers.Length != 0)
            {
                GUILayout.BeginArea(new Rect(340f, 50f, 150f, 1000f));                
                for (int i = 0; i < umc.m_scenarioTriggers.Length; i++)
                {
                    TriggerMilestone trigger = umc.m_scenarioTriggers[i];
                    if (trigger != null && GUILayout.Button(trigger.GetLocalizedName()))
                    {
                        // The trigger is declared inside the loop body, so each queued lambda
                        // captures its own milestone rather than the last one.
                        SimulationManager.instance.AddAction(() => { umc.CheckMilestone(trigger); });
                    }
                }
                GUILayout.EndArea();
            }
        }
        if (m_showLanguages)
        {
            LocaleManager localeManager = LocaleManager.instance;
            GUILayout.BeginArea(new Rect(340f, 50f, 150f, 1000f));
            if (GUILayout.Button("Prev Language"))
            {
                LoadPreviousLanguage();
            }
            if (GUILayout.Button("Next Language"))
            {
                LoadNextLanguage();
            }
            GUILayout.Space(10f);
            string language = localeManager.language;
            Color contentColor = GUI.color;
            // The current language is marked green with arrows, and the colour is restored right
            // after its button. The loop index is passed to LoadLocaleByIndex, which relies on the
            // cached list being in the manager's order.
            for (int i = 0; i < m_supportedLocaleIDs.Length; i++)
            {
                string text = m_supportedLocaleIDs[i];
                if (language == m_supportedLocaleIDs[i])
                {
                    GUI.color = Color.green;
                    text = ">> " + text + " <<";
                }
                if (GUILayout.Button(text))
                {
                    localeManager.LoadLocaleByIndex(i);
                }
                if (language == m_supportedLocaleIDs[i])
                {
                    GUI.color = contentColor;
                }
            }
            GUILayout.EndArea();
        }

        if (m_ShowCloud)
        {
            CloudHelper.OnGUI();
        }
    }

    /// <summary>
    /// Steps to the next locale and wraps from the last to index 0; when the current language is
    /// not in the list, -1 + 1 also gives 0.
    /// </summary>
    private void LoadNextLanguage()
    {
        LocaleManager lm = LocaleManager.instance;

        var index = GetLanguageIndex() + 1;
        if (index >= lm.supportedLocaleIDs.Length)
        {
            index = 0;
        }
        lm.LoadLocaleByIndex(index);
    }

    /// <summary>
    /// Steps back and wraps from index 0 to the last locale; an unknown language (-1) also goes to
    /// the last one.
    /// </summary>
    private void LoadPreviousLanguage()
    {
        LocaleManager lm = LocaleManager.instance;

        var index = GetLanguageIndex() - 1;
        if (index < 0)
        {
            index = lm.supportedLocaleIDs.Length - 1;
        }
        lm.LoadLocaleByIndex(index);
    }

    /// <summary>
    /// Linear search for the current language in the manager's list, returning -1 when it is
    /// absent.
    /// </summary>
    private int GetLanguageIndex()
    {
        LocaleManager lm = LocaleManager.instance;

        for (int i = 0; i < lm.supportedLocaleIDs.Length; i++)
        {
            if (lm.supportedLocaleIDs[i] == lm.language)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Flips the tag test flag and, when it turns on, clears the other panel flags except the
    /// locale override. It then rebuilds m_Guides from every public instance field of the scene's
    /// GuideController whose declared type is exactly GuideInfo. With no controller in the scene
    /// the list stays empty.
    /// </summary>
    private void ToggleTutorialTagTest()
    {
        m_TutorialTagTest = !m_TutorialTagTest;
        if (m_TutorialTagTest)
        {
            m_showCameraInfo = false;
            m_showLanguages = false;
            m_showDisasters = false;
            m_showTriggers = false;
            m_ChirpTestToggled = false;
            m_Guides = new List<GuideInfo>();
            var guideController = FindObjectOfType<GuideController>();

            if (guideController != null)
            {
                FieldInfo[] fields = typeof(GuideController).GetFields(BindingFlags.Public | BindingFlags.Instance);

                foreach (var field in fields)
                {
                    if (field.FieldType == typeof(GuideInfo))
                    {
                        var guideInfo = (GuideInfo)field.GetValue(guideController);
                        m_Guides.Add(guideInfo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Flips the chirp flag and, when it turns on, clears the other panel flags except the locale
    /// override and reloads the chirp list.
    /// </summary>
    private void ToggleChirpTest()
    {
        m_ChirpTestToggled = !m_ChirpTestToggled;

        if (m_ChirpTestToggled)
        {
            m_showCameraInfo = false;
            m_showLanguages = false;
            m_showDisasters = false;
            m_showTriggers = false;
            m_TutorialTagTest = false;

            if (m_TestChirpCollection == null)
            {
                m_TestChirpCollection = new TestChirpCollection();
            }

            m_TestChirpCollection.Refresh();
        }
    }

    /// <summary>
    /// For each loaded prefab of type T, imports its object through ImportAssetBuilding and makes
    /// it the edited prefab. It then autosaves it as "TEST_&lt;type&gt;
    /// #&lt;index&gt;_&lt;name&gt;", for example "TEST_BuildingInfo #3_Name". It waits while a save
    /// is running, for at most 15 real seconds, and then one more frame. Holding Escape stops the
    /// loop before the next prefab.
    /// </summary>
    private IEnumerator TestSerialization<T>() where T : PrefabInfo
    {
        ToolController toolController = GameObject.FindGameObjectWithTag("GameController").GetComponent<ToolController>();
        SaveAssetPanel savePanel = ColossalFramework.UI.UIView.library.Get<SaveAssetPanel>("SaveAssetPanel");
        {
            for (uint i = 0; i < PrefabCollection<T>.LoadedCount(); i++)
            {
                if (Input.GetKey(KeyCode.Escape))
                    break;

                var buildingInfo = PrefabCollection<T>.GetLoaded(i);
                ImportAsset importAsset = new ImportAssetBuilding(buildingInfo.gameObject, null, false);
                importAsset.ImportDefault();
                importAsset.FinalizeImport();
                toolController.m_editPrefabInfo = importAsset.Object.GetComponent<PrefabInfo>();
                savePanel.AutoSave("TEST_" + typeof(T) + " #" + i + "_" + toolController.m_editPrefabInfo.name);

                float startingTime = Time.realtimeSinceStartup;
                while (SaveAssetPanel.isSaving && Time.realtimeSinceStartup - startingTime < 15)
                {
                    yield return 0;
                }
                yield return 0;
            }
        }
    }

    /// <summary>
    /// Queues the decoration save on the simulation side and keeps this coroutine alive, one frame
    /// at a time, until the queued task reports completed or failed.
    /// </summary>
    private IEnumerator SaveDecorationsCR()
    {
        var t = SimulationManager.instance.AddAction(ToolManager.instance.m_properties.SaveDecorations());

        while (!t.completedOrFailed)
        {
            yield return 0;
        }
    }

    /// <summary>
    /// Advances the state of every created event, starting at slot 1. An event tied to a building
    /// is skipped unless that building's m_eventIndex still points back at it. Like the other
    /// iterator methods here, the body runs only when the queue first advances the iterator, not
    /// when it is created.
    /// </summary>
    private IEnumerator SkipEventState()
    {
        EventManager em = EventManager.instance;
        BuildingManager bm = BuildingManager.instance;
        for (int i = 1; i < em.m_events.m_size; i++)
        {
            EventData.Flags flags = em.m_events.m_buffer[i].m_flags;
            if ((flags & EventData.Flags.Created) == EventData.Flags.None)
            {
                continue;
            }
            ushort building = em.m_events.m_buffer[i].m_building;
            if (building != 0 && bm.m_buildings.m_buffer[(int)building].m_eventIndex != i)
            {
                continue;
            }
            EventInfo info = em.m_events.m_buffer[i].Info;
            if (info == null)
            {
                continue;
            }
            info.m_eventAI.SkipState_OnlyForDebugging((ushort)i, ref em.m_events.m_buffer[i]);
        }
        yield return null;
    }

    /// <summary>
    /// Levels up every created park, starting at slot 1 and passing each slot index as a byte.
    /// </summary>
    private IEnumerator LevelUpPark()
    {
        DistrictManager dm = DistrictManager.instance;

        for (int i = 1; i < dm.m_parks.m_size; i++)
        {
            if ((dm.m_parks.m_buffer[i].m_flags & DistrictPark.Flags.Created) != DistrictPark.Flags.None)
            {
                dm.m_parks.m_buffer[i].LevelUp((byte)i);
            }
        }
        yield return null;
    }

    /// <summary>
    /// Clears the written status and the milestones, then re-checks the current milestone before
    /// FixMilestones runs.
    /// </summary>
    private IEnumerator ResetMilestones()
    {
        UnlockManager.instance.ResetWrittenStatus();
        UnlockManager.instance.ResetMilestones(false);
        UnlockManager.instance.CheckMilestone(UnlockManager.instance.GetCurrentMilestone());
        UnlockManager.instance.FixMilestones();
        yield return null;
    }

    /// <summary>
    /// Creates a disaster slot and, only if that succeeds, sets its target, angle and a random
    /// intensity between 10 and 100. It then marks the disaster as self-triggered and starts it at
    /// once.
    /// </summary>
    private IEnumerator StartDisaster(DisasterInfo info, Vector3 target, float angle)
    {
        DisasterManager disasterManager = DisasterManager.instance;
        ushort num;
        if (disasterManager.CreateDisaster(out num, info))
        {
            disasterManager.m_disasters.m_buffer[(int)num].m_targetPosition = target;
            disasterManager.m_disasters.m_buffer[(int)num].m_angle = angle;
            disasterManager.m_disasters.m_buffer[(int)num].m_intensity = (byte)SimulationManager.instance.m_randomizer.Int32(10, 100);
            disasterManager.m_disasters.m_buffer[(int)num].m_flags |= DisasterData.Flags.SelfTrigger;
            info.m_disasterAI.StartNow(num, ref disasterManager.m_disasters.m_buffer[(int)num]);
        }
        yield return 0;
    }

    /// <summary>
    /// Uses two passes over the 49152 building slots. The first counts created, non-deleted,
    /// touchable residential buildings below level 4, and the randomizer then picks a position r
    /// bounded by that count. The second pass counts down to the r-th eligible building in scan
    /// order; with 3 eligible and r = 1 it levels the second one.
    /// </summary>
    private IEnumerator RandomLevelUp()
    {
        BuildingManager instance = Singleton<BuildingManager>.instance;
        uint num = 0u;
        for (int i = 0; i < 49152; i++)
        {
            if ((instance.m_buildings.m_buffer[i].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable)) == Building.Flags.Created)
            {
                BuildingInfo info = instance.m_buildings.m_buffer[i].Info;
                ResidentialBuildingAI component = info.m_buildingAI as ResidentialBuildingAI;
                if (component != null && instance.m_buildings.m_buffer[i].m_level < 4)
                {
                    num++;
                }
            }
        }
        if (num != 0u)
        {
            num = SimulationManager.instance.m_randomizer.UInt32(num);
            for (int j = 0; j < 49152; j++)
            {
                if ((instance.m_buildings.m_buffer[j].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable)) == Building.Flags.Created)
                {
                    BuildingInfo info2 = instance.m_buildings.m_buffer[j].Info;
                    ResidentialBuildingAI component2 = info2.m_buildingAI as ResidentialBuildingAI;
                    if (component2 != null && instance.m_buildings.m_buffer[j].m_level < 4 && num-- == 0u)
                    {
                        // m_level is below 4 here, so the Min caps the new level at 4 and the
                        // value is cast to ItemClass.Level.
                        component2.LevelUp((ushort)j, ref instance.m_buildings.m_buffer[j], (ItemClass.Level)Mathf.Min((int)(instance.m_buildings.m_buffer[j].m_level + 1), 4));
                        break;
                    }
                }
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Starts at a random slot and scans all 49152 slots with wraparound. It abandons the first
    /// private building that is created and not deleted, untouchable, abandoned, collapsed, burning
    /// or fire-damaged. At most one building changes.
    /// </summary>
    private IEnumerator RandomAbandon()
    {
        BuildingManager instance = Singleton<BuildingManager>.instance;
        ushort num = (ushort)SimulationManager.instance.m_randomizer.UInt32(49152u);
        for (int i = 0; i < 49152; i++)
        {
            if ((instance.m_buildings.m_buffer[(int)num].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable | Building.Flags.Abandoned | Building.Flags.Collapsed)) == Building.Flags.Created && instance.m_buildings.m_buffer[(int)num].m_fireIntensity == 0 && instance.m_buildings.m_buffer[(int)num].GetLastFrameData().m_fireDamage == 0)
            {
                BuildingInfo info = instance.m_buildings.m_buffer[(int)num].Info;
                if (info.m_buildingAI is PrivateBuildingAI)
                {
                    // The flags and problems are captured before and after the change, so the
                    // notification update gets both sets of problems and UpdateFlags gets only the
                    // changed bits through the XOR.
                    Building.Flags flags = instance.m_buildings.m_buffer[(int)num].m_flags;
                    Notification.Problem problem = instance.m_buildings.m_buffer[(int)num].m_problems;
                    instance.m_buildings.m_buffer[(int)num].m_flags |= Building.Flags.Abandoned;
                    instance.m_buildings.m_buffer[(int)num].m_problems = (Notification.Problem.LandValueLow | Notification.Problem.FatalProblem);
                    info.m_buildingAI.BuildingDeactivated((ushort)num, ref instance.m_buildings.m_buffer[(int)num]);
                    Building.Flags flags2 = instance.m_buildings.m_buffer[(int)num].m_flags;
                    Notification.Problem problem2 = instance.m_buildings.m_buffer[(int)num].m_problems;
                    Singleton<BuildingManager>.instance.UpdateNotifications(num, problem, problem2);
                    Singleton<BuildingManager>.instance.UpdateBuildingRenderer(num, true);
                    instance.UpdateFlags(num, flags2 ^ flags);
                    break;
                }
            }
            num += 1;
            // The ushort counter wraps at the buffer size of 49152, well below 65536, so it never
            // overflows before this check.
            if (num == 49152)
            {
                num = 0;
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Releases every created, touchable building whose placement style is Automatic and leaves
    /// manually placed buildings in place.
    /// </summary>
    private IEnumerator RemoveBuildings()
    {
        BuildingManager instance = Singleton<BuildingManager>.instance;
        for (int i = 0; i < 49152; i++)
        {
            if ((instance.m_buildings.m_buffer[i].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable)) == Building.Flags.Created)
            {
                BuildingInfo info = instance.m_buildings.m_buffer[i].Info;
                if (info.m_placementStyle == ItemClass.Placement.Automatic)
                {
                    instance.ReleaseBuilding((ushort)i);
                }
            }
        }
        yield return 0;
    }

    private IEnumerator ResetStatistics()
    {
        StatisticsManager.instance.ResetAll();

        yield return 0;
    }

    /// <summary>
    /// Checks the current milestone; this wrapper and those below turn a single manager call into
    /// an iterator so it can be queued with AddAction.
    /// </summary>
    private IEnumerator UnlockNextProgressionMilestone()
    {
        UnlockManager.instance.CheckMilestone(UnlockManager.instance.GetCurrentMilestone());
        yield return 0;
    }

    private IEnumerator UnlockAllProgressionMilestones()
    {
        UnlockManager.instance.UnlockAllProgressionMilestones();
        yield return 0;
    }

    private IEnumerator UnlockAllMonumentMilestones()
    {
        UnlockManager.instance.UnlockAllMonumentMilestones();
        yield return 0;
    }

    private IEnumerator UnlockAllWonderMilestones()
    {
        UnlockManager.instance.UnlockAllWonderMilestones();
        yield return 0;
    }

    private IEnumerator UnlockAllAreaBuildingMilestones()
    {
        UnlockManager.instance.UnlockAllAreaBuildingMilestones();
        yield return 0;
    }

    /// <summary>
    /// Adds the given amount through the LoanAmount resource with no service, sub-service or level
    /// beyond Level1.
    /// </summary>
    private IEnumerator GetMoney(int amount)
    {
        EconomyManager.instance.AddResource(EconomyManager.Resource.LoanAmount, amount, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1);
        yield return 0;
    }       
}
