/*
 * Holds the built-in default values for the program's user settings as one static table of
 * read-only fields. The settings cover camera effect strengths, audio volumes, locale, gameplay
 * and notification toggles, graphics levels, mouse and camera input, colour lookup choice,
 * auto-save, and a long list of key bindings. There are no methods: other code reads the fields
 * directly, and each field is assigned once by its own initializer when the type is initialized.
 * Each binding is an InputKey built by passing a UnityEngine KeyCode and three boolean flags to
 * ColossalFramework's SavedInputKey.Encode. Bindings are grouped by context: general and camera,
 * in-game, shared, map editor, decoration, theme editor and scenario editor.
 */
using ColossalFramework;
using UnityEngine;

/// <summary>
/// As a static class it cannot be instantiated. Because every field is readonly static, an
/// assignment to one outside the type's own initialization does not compile, so these values stay
/// fixed once the type is initialized.
/// </summary>
public static class DefaultSettings
{
	/// <summary>
	/// dofMode is a plain int, and nothing here checks its range. The 3 is stored as is, so any
	/// bounds have to be enforced where the value is used.
	/// </summary>
	public readonly static int dofMode = 3;

	/// <summary>
	/// tiltShiftAmount and filmGrainAmount are independent float strengths, 1f and 0.3f, with no
	/// clamping applied here.
	/// </summary>
	public readonly static float tiltShiftAmount = 1f;

	public readonly static float filmGrainAmount = 0.3f;

	/// <summary>
	/// The seven audio volume fields, from mainAudioVolume through chirperAudioVolume, each have
	/// their own 1f literal rather than referring to one another. Changing one default therefore
	/// leaves the other six at 1f.
	/// </summary>
	public readonly static float mainAudioVolume = 1f;

	public readonly static float musicAudioVolume = 1f;

	public readonly static float ambientAudioVolume = 1f;

	public readonly static float broadcastAudioVolume = 1f;

	public readonly static float effectAudioVolume = 1f;

	public readonly static float uiAudioVolume = 1f;

	public readonly static float chirperAudioVolume = 1f;

	/// <summary>
	/// localeID holds the two-letter ISO 639-1 language code "en", which is English.
	/// </summary>
	public readonly static string localeID = "en";

	/// <summary>
	/// Of the boolean toggles from here to hideIndustryLevelUpNotifications, five default to true:
	/// tutorialMessages, enableDayNight, enableWeather, randomDisastersEnabled and
	/// roadNamesVisible. fadeAwayNotifications and both hide flags default to false.
	/// </summary>
	public readonly static bool tutorialMessages = true;

	public readonly static bool enableDayNight = true;

	public readonly static bool enableWeather = true;

	public readonly static bool randomDisastersEnabled = true;

	/// <summary>
	/// randomDisastersProbability is a separate 0.5f literal. It is not derived from
	/// randomDisastersEnabled, and neither default affects the other here.
	/// </summary>
	public readonly static float randomDisastersProbability = 0.5f;

	public readonly static bool roadNamesVisible = true;

	/// <summary>
	/// The two hide flags below are separate fields for parks and industries, so one can be changed
	/// without the other.
	/// </summary>
	public readonly static bool fadeAwayNotifications = false;

	public readonly static bool hideParkLevelUpNotifications = false;

	public readonly static bool hideIndustryLevelUpNotifications = false;

	/// <summary>
	/// The graphics fields vsync through levelOfDetail are plain ints like dofMode. For example,
	/// shadowsQuality is 3 and texturesQuality is 2. Nothing here ties these numbers to named
	/// levels or checks them against a maximum.
	/// </summary>
	public readonly static int vsync = 1;

	public readonly static int shadowsDistance = 2;

	public readonly static int shadowsQuality = 3;

	public readonly static int texturesQuality = 2;

	public readonly static int antialiasing = 1;

	public readonly static int anisotropicFiltering = 1;

	public readonly static int levelOfDetail = 2;

	/// <summary>
	/// edgeScrolling and mouseWheelZoom default on and invertYMouse defaults off. The flags are
	/// independent, and edgeScrollSensitivity below keeps its value whatever edgeScrolling holds.
	/// </summary>
	public readonly static bool edgeScrolling = true;

	public readonly static bool invertYMouse = false;

	public readonly static bool mouseWheelZoom = true;

	/// <summary>
	/// mouseSensitivity, edgeScrollSensitivity and mouseLightIntensity each default to their own
	/// 0.5f literal.
	/// </summary>
	public readonly static float mouseSensitivity = 0.5f;

	public readonly static float edgeScrollSensitivity = 0.5f;

	public readonly static float mouseLightIntensity = 0.5f;

	/// <summary>
	/// builtinLUT is an int defaulting to 0 and userLUT is a separate string field. Nothing in this
	/// table decides which of the two takes precedence.
	/// </summary>
	public readonly static int builtinLUT = 0;

	public readonly static string userLUT = string.Empty;

	public readonly static bool autoExpandChirper = true;

	/// <summary>
	/// autoSave and editorAutoSave both default to off. Each has its own interval field set to 10,
	/// and the intervals keep that value while saving is off because nothing here links the two.
	/// </summary>
	public readonly static bool autoSave = false;

	public readonly static int autoSaveInterval = 10;

	public readonly static bool editorAutoSave = false;

	public readonly static int editorAutoSaveInterval = 10;

	/// <summary>
	/// chirperImage is stored as a string name, unlike the int-valued builtinLUT and
	/// temperatureUnit.
	/// </summary>
	public readonly static string chirperImage = "Ordinary";

	/// <summary>
	/// temperatureUnit is another plain int, defaulting to 0 with no range check.
	/// </summary>
	public readonly static int temperatureUnit = 0;

	/// <summary>
	/// Every field from here to the end is an InputKey built by a call to SavedInputKey.Encode.
	/// Static field initializers run in textual order during type initialization. If any Encode
	/// call threw, the type would fail with a TypeInitializationException, and every field in this
	/// table, including the plain settings above, would become unreadable. No initializer reads
	/// another field, so their order changes no value.
	/// </summary>
	public readonly static InputKey debugOuput = SavedInputKey.Encode(KeyCode.F7, false, false, false);

	/// <summary>
	/// screenshot and hiresScreenshot both use KeyCode.F12. They differ only in the second of
	/// Encode's three flags, false here and true on the next field.
	/// </summary>
	public readonly static InputKey screenshot = SavedInputKey.Encode(KeyCode.F12, false, false, false);

	/// <summary>
	/// The third flag passed to Encode is false in every call in this table. The second flag is set
	/// only here and on the two brush-strength bindings.
	/// </summary>
	public readonly static InputKey hiresScreenshot = SavedInputKey.Encode(KeyCode.F12, false, true, false);

	/// <summary>
	/// buildElevationUp and buildElevationDown form a pair on PageUp and PageDown, with no flags
	/// set.
	/// </summary>
	public readonly static InputKey buildElevationUp = SavedInputKey.Encode(KeyCode.PageUp, false, false, false);

	public readonly static InputKey buildElevationDown = SavedInputKey.Encode(KeyCode.PageDown, false, false, false);

	/// <summary>
	/// The four camera movement defaults use the W, A, S, D layout: A for left, D for right, W for
	/// forward and S for backward.
	/// </summary>
	public readonly static InputKey cameraMoveLeft = SavedInputKey.Encode(KeyCode.A, false, false, false);

	public readonly static InputKey cameraMoveRight = SavedInputKey.Encode(KeyCode.D, false, false, false);

	public readonly static InputKey cameraMoveForward = SavedInputKey.Encode(KeyCode.W, false, false, false);

	public readonly static InputKey cameraMoveBackward = SavedInputKey.Encode(KeyCode.S, false, false, false);

	/// <summary>
	/// cameraMouseRotate uses KeyCode.Mouse2, Unity's middle mouse button, so Encode is given a
	/// mouse button here rather than a keyboard key.
	/// </summary>
	public readonly static InputKey cameraMouseRotate = SavedInputKey.Encode(KeyCode.Mouse2, false, false, false);

	/// <summary>
	/// Camera rotation uses Q and E for left and right, and R and F below for up and down. This
	/// keeps the rotation keys on the letters next to the movement keys.
	/// </summary>
	public readonly static InputKey cameraRotateLeft = SavedInputKey.Encode(KeyCode.Q, false, false, false);

	public readonly static InputKey cameraRotateRight = SavedInputKey.Encode(KeyCode.E, false, false, false);

	public readonly static InputKey cameraRotateUp = SavedInputKey.Encode(KeyCode.R, false, false, false);

	public readonly static InputKey cameraRotateDown = SavedInputKey.Encode(KeyCode.F, false, false, false);

	/// <summary>
	/// cameraZoomCloser uses Z with no flags. mapEditorTerrainUndo further down also uses Z, but
	/// with the first flag set, so these two defaults differ only by that flag.
	/// </summary>
	public readonly static InputKey cameraZoomCloser = SavedInputKey.Encode(KeyCode.Z, false, false, false);

	public readonly static InputKey cameraZoomAway = SavedInputKey.Encode(KeyCode.X, false, false, false);

	/// <summary>
	/// Pause on Space and the three speeds on Alpha1 to Alpha3 are repeated with identical
	/// arguments in the map editor, decoration and theme editor groups. Because each context has
	/// its own field, each context's default can be changed on its own.
	/// </summary>
	public readonly static InputKey inGameSimulationPause = SavedInputKey.Encode(KeyCode.Space, false, false, false);

	public readonly static InputKey inGameSimulationSpeed1 = SavedInputKey.Encode(KeyCode.Alpha1, false, false, false);

	public readonly static InputKey inGameSimulationSpeed2 = SavedInputKey.Encode(KeyCode.Alpha2, false, false, false);

	public readonly static InputKey inGameSimulationSpeed3 = SavedInputKey.Encode(KeyCode.Alpha3, false, false, false);

	/// <summary>
	/// KeyCode.None with all flags false leaves a binding with no key by default. Of the
	/// inGameShortcut fields, all but thirteen start this way: B, V, U, Y, F1, Alpha4 to Alpha9,
	/// Alpha0 and I.
	/// </summary>
	public readonly static InputKey inGameShortcutRoads = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutZoning = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutDistricts = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutElectricity = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutWater = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutGarbage = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutHealthcare = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutFireDepartment = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPoliceDepartment = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutEducation = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransport = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutDecoration = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonuments = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutWonders = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscaping = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutEconomy = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBudget = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutTaxes = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLoans = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPolicies = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The bulldozer defaults to B and its underground variant to V. The same B and V pair recurs
	/// in the map editor, decoration and scenario editor groups.
	/// </summary>
	public readonly static InputKey inGameShortcutBulldozer = SavedInputKey.Encode(KeyCode.B, false, false, false);

	public readonly static InputKey inGameShortcutBulldozerUnderground = SavedInputKey.Encode(KeyCode.V, false, false, false);

	/// <summary>
	/// The road, public transport, district specialization, water, beautification, landscaping and
	/// monument group shortcuts that follow are all unbound, with one field per group.
	/// </summary>
	public readonly static InputKey inGameShortcutRoadsSmallGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutRoadsMediumGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutRoadsLargeGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutRoadsHighwayGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutRoadsIntersectionGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutRoadsMaintenanceGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportBusGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportTramGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportMetroGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportTrainGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportShipGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportPlaneGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportTaxiGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportMonorailGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportCableCarGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutPublicTransportToursGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The district specialization groups are split into paint, industrial and commercial fields,
	/// each unbound.
	/// </summary>
	public readonly static InputKey inGameShortcutDistrictSpecializationPaintGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutDistrictSpecializationIndustrialGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutDistrictSpecializationCommercialGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutWaterServicesGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutWaterHeatingGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationParksGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationPlazasGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationOthersGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// Beautification has separate unbound fields for parks, plazas, others, two expansion groups,
	/// the park areas, props and park maintenance.
	/// </summary>
	public readonly static InputKey inGameShortcutBeautificationExpansion1Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationExpansion2Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationCityParkGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationAmusementParkGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationZooGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationNatureReserveGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationPropsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutBeautificationParkMaintenanceGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingPathsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingFencesGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingTreesGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingVegetationGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingRocksGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingToolsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingWaterStructuresGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutLandscapingDisastersGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// Monument groups include landmarks, two expansion groups and six numbered category groups
	/// below. All of them are unbound.
	/// </summary>
	public readonly static InputKey inGameShortcutMonumentLandmarksGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentExpansion1Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentExpansion2Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentCategory1Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentCategory2Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentCategory3Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentCategory4Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentCategory5Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutMonumentCategory6Group = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The advisor, free camera and cinematic camera shortcuts start with no key.
	/// </summary>
	public readonly static InputKey inGameShortcutAdvisor = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutFreeCameraMode = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutCinematicCameraMode = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// UnlockingPanel on U and GameAreas on Y are keyed directly, unlike the unbound panel
	/// shortcuts around them.
	/// </summary>
	public readonly static InputKey inGameShortcutUnlockingPanel = SavedInputKey.Encode(KeyCode.U, false, false, false);

	public readonly static InputKey inGameShortcutGameAreas = SavedInputKey.Encode(KeyCode.Y, false, false, false);

	public readonly static InputKey inGameShortcutCityInfo = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// QuickSave defaults to F1 while QuickLoad is unbound, so by default only saving has a key.
	/// </summary>
	public readonly static InputKey inGameShortcutQuickSave = SavedInputKey.Encode(KeyCode.F1, false, false, false);

	public readonly static InputKey inGameShortcutQuickLoad = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The zoning keys continue the number row after the simulation speeds. Alpha1 to Alpha3 are
	/// the speeds, Alpha4 to Alpha9 go to the six zone types in field order, and Alpha0 goes to
	/// dezoning. As a result, no two in-game defaults share a digit.
	/// </summary>
	public readonly static InputKey inGameShortcutZoneResidentialLow = SavedInputKey.Encode(KeyCode.Alpha4, false, false, false);

	public readonly static InputKey inGameShortcutZoneResidentialHigh = SavedInputKey.Encode(KeyCode.Alpha5, false, false, false);

	public readonly static InputKey inGameShortcutZoneCommercialLow = SavedInputKey.Encode(KeyCode.Alpha6, false, false, false);

	public readonly static InputKey inGameShortcutZoneCommercialHigh = SavedInputKey.Encode(KeyCode.Alpha7, false, false, false);

	public readonly static InputKey inGameShortcutZoneIndustrial = SavedInputKey.Encode(KeyCode.Alpha8, false, false, false);

	public readonly static InputKey inGameShortcutZoneOffices = SavedInputKey.Encode(KeyCode.Alpha9, false, false, false);

	public readonly static InputKey inGameShortcutDezone = SavedInputKey.Encode(KeyCode.Alpha0, false, false, false);

	/// <summary>
	/// Infoviews has I, but every individual info view shortcut that follows, from electricity
	/// through tours, is unbound.
	/// </summary>
	public readonly static InputKey inGameShortcutInfoviews = SavedInputKey.Encode(KeyCode.I, false, false, false);

	public readonly static InputKey inGameShortcutInfoElectricity = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoWater = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoCrime = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoHealth = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoHappiness = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoPopulation = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoNoisePollution = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoPublicTransport = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoPollution = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoResources = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoLandValue = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoDistricts = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoOutsideConnections = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoTrafficCongestion = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoWindSpeed = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoGarbage = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoLevel = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoFireSafety = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoEducation = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoHeating = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoMaintenance = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoSnow = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoEscapeRoutes = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoRadio = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoDestruction = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoDisasterDetection = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoTrafficRoutes = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoTourism = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoParkMaintenance = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutInfoTours = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The five snapping shortcuts (angle, length, grid, helper lines and all) are unbound.
	/// </summary>
	public readonly static InputKey inGameShortcutSnapToAngle = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutSnapToLength = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutSnapToGrid = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutSnapToHelperLines = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey inGameShortcutSnapToAll = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The six sharedShortcut fields carry no context prefix, and all default to no key.
	/// </summary>
	public readonly static InputKey sharedShortcutToggleSnappingMenu = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey sharedShortcutElevationStep = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey sharedShortcutOptionsButton1 = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey sharedShortcutOptionsButton2 = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey sharedShortcutOptionsButton3 = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey sharedShortcutOptionsButton4 = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The map editor group starts here, repeating the in-game pause and speed encodings exactly.
	/// </summary>
	public readonly static InputKey mapEditorSimulationPause = SavedInputKey.Encode(KeyCode.Space, false, false, false);

	public readonly static InputKey mapEditorSimulationSpeed1 = SavedInputKey.Encode(KeyCode.Alpha1, false, false, false);

	public readonly static InputKey mapEditorSimulationSpeed2 = SavedInputKey.Encode(KeyCode.Alpha2, false, false, false);

	public readonly static InputKey mapEditorSimulationSpeed3 = SavedInputKey.Encode(KeyCode.Alpha3, false, false, false);

	/// <summary>
	/// The map editor tool and panel shortcuts, from the terrain tool through environment, are
	/// unbound.
	/// </summary>
	public readonly static InputKey mapEditorTerrainTool = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorImportHeightmap = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorExportHeightmap = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorWaterTool = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorNaturalResourcesTool = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorForestTool = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorOutsideConnections = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorEnvironment = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// Brush size uses KeypadPlus and KeypadMinus with no flags. Brush strength uses the same two
	/// keys with the second flag set, the same flag that separates hiresScreenshot from screenshot.
	/// Without that flag, the size and strength defaults would be built from identical arguments.
	/// </summary>
	public readonly static InputKey mapEditorIncreaseBrushSize = SavedInputKey.Encode(KeyCode.KeypadPlus, false, false, false);

	public readonly static InputKey mapEditorDecreaseBrushSize = SavedInputKey.Encode(KeyCode.KeypadMinus, false, false, false);

	public readonly static InputKey mapEditorIncreaseBrushStrength = SavedInputKey.Encode(KeyCode.KeypadPlus, false, true, false);

	public readonly static InputKey mapEditorDecreaseBrushStrength = SavedInputKey.Encode(KeyCode.KeypadMinus, false, true, false);

	/// <summary>
	/// The sea height, level height, sea level reset and capacity shortcuts start unbound.
	/// </summary>
	public readonly static InputKey mapEditorRaiseSeaHeight = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorLowerSeaHeight = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorRaiseLevelHeight = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorLowerLevelHeight = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorResetSeaLevel = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorIncreaseCapacity = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorDecreaseCapacity = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey mapEditorShortcutBulldozer = SavedInputKey.Encode(KeyCode.B, false, false, false);

	public readonly static InputKey mapEditorShortcutBulldozerUnderground = SavedInputKey.Encode(KeyCode.V, false, false, false);

	/// <summary>
	/// mapEditorTerrainUndo is the only call in this table with the first flag set. This keeps its
	/// Z apart from cameraZoomCloser's unflagged Z.
	/// </summary>
	public readonly static InputKey mapEditorTerrainUndo = SavedInputKey.Encode(KeyCode.Z, true, false, false);

	public readonly static InputKey mapEditorSettings = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The decoration group again reuses Space and Alpha1 to Alpha3 for pause and the three speeds.
	/// </summary>
	public readonly static InputKey decorationSimulationPause = SavedInputKey.Encode(KeyCode.Space, false, false, false);

	public readonly static InputKey decorationSimulationSpeed1 = SavedInputKey.Encode(KeyCode.Alpha1, false, false, false);

	public readonly static InputKey decorationSimulationSpeed2 = SavedInputKey.Encode(KeyCode.Alpha2, false, false, false);

	public readonly static InputKey decorationSimulationSpeed3 = SavedInputKey.Encode(KeyCode.Alpha3, false, false, false);

	/// <summary>
	/// The category shortcuts for roads, beautification, prop families, surface and settings are
	/// unbound. Apart from pause and speeds, B and V for bulldozing are the only keyed decoration
	/// defaults.
	/// </summary>
	public readonly static InputKey decorationRoads = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationBeautification = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsBillboards = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsSpecialBillboards = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsIndustrial = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsParks = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsCommon = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsResidential = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsMarkers = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationSurface = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationSettings = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationShortcutBulldozer = SavedInputKey.Encode(KeyCode.B, false, false, false);

	public readonly static InputKey decorationShortcutBulldozerUnderground = SavedInputKey.Encode(KeyCode.V, false, false, false);

	/// <summary>
	/// The road, tram, train, intersection and beautification group shortcuts for decoration
	/// follow, all unbound.
	/// </summary>
	public readonly static InputKey decorationRoadsSmallGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationRoadsMediumGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationRoadsLargeGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationRoadsHighwayGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPublicTransportTramGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPublicTransportTrainGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationRoadsIntersectionGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationBeautificationPathsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationBeautificationPropsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The billboard and special billboard prop groups, including the random variants, are unbound.
	/// </summary>
	public readonly static InputKey decorationPropsBillboardsLogoGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsBillboardsSmallBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsBillboardsMediumBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsBillboardsLargeBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsBillboardsRandomLogoGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsSpecialBillboardsRandomSmallBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsSpecialBillboardsRandomMediumBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsSpecialBillboardsRandomLargeBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsSpecialBillboards3DBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsSpecialBillboardsAnimatedBillboardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The industrial, park, common and residential prop group shortcuts continue the unbound list
	/// to the end of the decoration set.
	/// </summary>
	public readonly static InputKey decorationPropsIndustrialContainersGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsIndustrialConstructionMaterialsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsIndustrialStructuresGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsParksPlaygroundsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsParksFlowersAndPlantsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsParksParkEquipmentGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsParksFountainsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsCommonAccessoriesGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsCommonGarbageGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsCommonCommunicationsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsCommonStreetsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsCommonLightsGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsResidentialHomeYardGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsResidentialGroundTilesGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsResidentialRooftopAccessGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey decorationPropsResidentialRandomRooftopAccessGroup = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The theme editor reuses the same pause and speed encodings. Its property panel and settings
	/// shortcuts below are unbound.
	/// </summary>
	public readonly static InputKey themeEditorSimulationPause = SavedInputKey.Encode(KeyCode.Space, false, false, false);

	public readonly static InputKey themeEditorSimulationSpeed1 = SavedInputKey.Encode(KeyCode.Alpha1, false, false, false);

	public readonly static InputKey themeEditorSimulationSpeed2 = SavedInputKey.Encode(KeyCode.Alpha2, false, false, false);

	public readonly static InputKey themeEditorSimulationSpeed3 = SavedInputKey.Encode(KeyCode.Alpha3, false, false, false);

	public readonly static InputKey themeEditorTerrainProperties = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey themeEditorWaterProperties = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey themeEditorAtmosphereProperties = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey themeEditorStructuresProperties = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey themeEditorWorldProperties = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey themeEditorDisasterProperties = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey themeEditorSettings = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// The scenario editor group has no pause or speed fields. Only the bulldozer on B and its
	/// underground variant on V are keyed. The terrain tool, disaster placement, trigger panel and
	/// settings are unbound.
	/// </summary>
	public readonly static InputKey scenarioEditorBulldozer = SavedInputKey.Encode(KeyCode.B, false, false, false);

	public readonly static InputKey scenarioEditorBulldozerUnderground = SavedInputKey.Encode(KeyCode.V, false, false, false);

	public readonly static InputKey scenarioEditorTerrainTool = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey scenarioEditorPlaceDisasters = SavedInputKey.Encode(KeyCode.None, false, false, false);

	public readonly static InputKey scenarioEditorTriggerPanel = SavedInputKey.Encode(KeyCode.None, false, false, false);

	/// <summary>
	/// scenarioEditorSettings is the last field. A new default can go anywhere in the table, since
	/// no initializer depends on another field.
	/// </summary>
	public readonly static InputKey scenarioEditorSettings = SavedInputKey.Encode(KeyCode.None, false, false, false);
}
