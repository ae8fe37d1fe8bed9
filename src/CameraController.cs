/*
 * Drives the main game camera as an orbit around a pivot point on the ground. Each LateUpdate
 * turns player input into decaying pan, rotation and zoom velocities and integrates them into a
 * target pose. It then eases a current pose toward that target, places the transform, and tunes
 * shadows and image effects from the resulting view distance. A pose is a pivot position, a size
 * that acts as the orbit distance, a yaw/pitch pair and a ground height, stored once as m_target*
 * fields and once as m_current* fields. Instance following, override mode and Reset all write into
 * these same fields, and the per-frame order is UpdateFreeCamera, UpdateTargetPosition,
 * UpdateCurrentPosition, UpdateTransform.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Threading;
using ColossalFramework.Plugins;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Packaging;

/// <summary>
/// Awake takes the Camera from the same GameObject and uses it without a null check. SMAA, tilt
/// shift, depth of field and film grain are optional siblings and every use of them is
/// null-checked. Both post-chain arrays are iterated unchecked, so they must be assigned.
/// </summary>
public class CameraController : MonoBehaviour
{
    /// <summary>
    /// Normalized viewport rects. UpdateFreeCamera applies one of them every frame.
    /// </summary>
    public static readonly Rect kFullScreenRect = new Rect(0f, 0f, 1f, 1f);

    /// <summary>
    /// Starts at 0.105 from Unity's bottom-left viewport origin, so the bottom 10.5% of the screen
    /// is left uncovered whenever free camera is off.
    /// </summary>
    public static readonly Rect kFullScreenWithoutMenuBarRect = new Rect(0f, 0.105f, 1f, 0.895f);

    /// <summary>
    /// Selects which post-processing chain SetViewMode enables. Undefined is the field default,
    /// which guarantees the first SetViewMode(Normal) call in Awake is not skipped as unchanged.
    /// </summary>
    public enum ViewMode
    {
        Undefined,
        Normal,
        Info
    }

    /// <summary>
    /// Compared as integers with the saved dofMode setting. 1 enables only tilt shift, 2 and 3
    /// enable depth of field with disc or DX11 blur, and 0 enables neither.
    /// </summary>
    public enum DepthOfFieldMode
    {
        Disabled,
        Legacy,
        DX9,
        DX11
    }

    /// <summary>
    /// Per-axis gain applied to the gamepad rotation sticks before they are added to
    /// m_angleVelocity.
    /// </summary>
    public Vector2 m_GamepadAngleVelocityScalar = new Vector2(3f, 3f);

    /// <summary>
    /// x scales gamepad horizontal movement, y scales the zoom axis and z scales vertical movement.
    /// </summary>
    public Vector3 m_GamepadMotionZoomScalar = new Vector3(1f, 0.5f, 1f);

    /// <summary>
    /// Free camera hides overlays, uses the full screen, allows pitch down to -90 and switches to
    /// m_freeCameraInertia. Most checks read m_cachedFreeCamera rather than this field.
    /// </summary>
    public bool m_freeCamera;

    /// <summary>
    /// When set, the pivot skips GameAreaManager.ClampPoint. The ±8640 world clamp in
    /// ClampCameraPosition still applies.
    /// </summary>
    public bool m_unlimitedCamera;

    public bool m_analogController;

    /// <summary>
    /// Bounds that m_targetSize is clamped to each frame. m_minDistance is also the zero point of
    /// the effect normalization in LateUpdate.
    /// </summary>
    public float m_minDistance = 40f;

    public float m_maxDistance = 3000f;

    /// <summary>
    /// Half of this value controls how quickly the effective pitch rises toward 90 as size grows in
    /// the non-free tilt formula.
    /// </summary>
    public float m_maxTiltDistance = 5000f;

    /// <summary>
    /// Shadow distance range for shadow setting 1. UpdateTransform multiplies both ends by the
    /// factor for the chosen setting.
    /// </summary>
    public float m_minShadowDistance = 400f;

    public float m_maxShadowDistance = 4000f;

    /// <summary>
    /// Fraction of velocity left after one second of no input. Velocities are multiplied by
    /// inertia^deltaTime each frame.
    /// </summary>
    public float m_freeCameraInertia = 0.01f;

    public float m_defaultInertia;

    /// <summary>
    /// Pivot moved by input. m_currentPosition chases it in UpdateCurrentPosition.
    /// </summary>
    public Vector3 m_targetPosition = new Vector3(450f, 110f, -610f);

    public Vector3 m_currentPosition = new Vector3(450f, 110f, -610f);

    /// <summary>
    /// Orbit size before field-of-view and height scaling, kept within
    /// m_minDistance..m_maxDistance.
    /// </summary>
    public float m_targetSize = 780f;

    public float m_currentSize = 780f;

    /// <summary>
    /// x is yaw in degrees, wrapped to [-180, 180]. m_targetAngle.y holds the raw pitch, while
    /// m_currentAngle.y holds the effective pitch after the zoom-dependent tilt adjustment.
    /// </summary>
    public Vector2 m_targetAngle = new Vector2(-28f, 20f);

    public Vector2 m_currentAngle = new Vector2(-28f, 20f);

    /// <summary>
    /// Ground or target height under the pivot. The closer it gets to m_maxDistance, the shorter
    /// the orbit distance becomes.
    /// </summary>
    public float m_targetHeight = 60f;

    public float m_currentHeight = 60f;

    [Header("Depth of field controls")]
    public AnimationCurve m_FocalLength = AnimationCurve.Linear(0f, 10f, 1f, 10f);

    public AnimationCurve m_FocalSize = AnimationCurve.Linear(0f, 0.05f, 1f, 0.05f);

    public AnimationCurve m_Aperture = AnimationCurve.Linear(0f, 11.5f, 1f, 11.5f);

    public AnimationCurve m_MaxBlurSize = AnimationCurve.Linear(0f, 2f, 1f, 2f);

    private ColossalFramework.SavedInt m_DOFMode = new ColossalFramework.SavedInt(
        Settings.dofMode, Settings.gameSettingsFile, DefaultSettings.dofMode, true);

    [Header("Tilt shift controls")]
    public float m_MaxTiltShiftDistance = 2000f;

    /// <summary>
    /// Blur area at the closest zoom. It narrows toward m_MinTiltShiftArea as the camera zooms out.
    /// </summary>
    public float m_MaxTiltShiftArea = 5.55f;

    /// <summary>
    /// Shared strength for both tilt shift and depth of field. A value of about zero disables both.
    /// </summary>
    private ColossalFramework.SavedFloat m_TiltShiftAmount = new ColossalFramework.SavedFloat(
        Settings.tiltShiftAmount, Settings.gameSettingsFile, DefaultSettings.tiltShiftAmount, true);

    [Header("Film grain controls")]
    public float m_FilmGrainAmountMax = 0.2f;

    public float m_FilmGrainMiddleMax = 0.35f;

    public float m_FilmGrainMiddleMin = 0.24f;

    private ColossalFramework.SavedFloat m_FilmGrainAmount = new ColossalFramework.SavedFloat(
        Settings.filmGrainAmount, Settings.gameSettingsFile, DefaultSettings.filmGrainAmount, true);

    private ColossalFramework.SavedInt m_Antialiasing = new ColossalFramework.SavedInt(
        Settings.antialiasing, Settings.gameSettingsFile, DefaultSettings.antialiasing, true);

    /// <summary>
    /// Setting values 0 to 3 map to shadow range multipliers in UpdateTransform.
    /// </summary>
    private ColossalFramework.SavedInt m_ShadowsDistance = new ColossalFramework.SavedInt(
        Settings.shadowsDistance, Settings.gameSettingsFile, DefaultSettings.shadowsDistance, true);

    private ColossalFramework.SavedInt m_ShadowsQuality = new ColossalFramework.SavedInt(
        Settings.shadowsQuality, Settings.gameSettingsFile, DefaultSettings.shadowsQuality, true);

    /// <summary>
    /// Pose captured in Awake before any movement, which Reset restores.
    /// </summary>
    private Vector3 m_originalPosition;

    private float m_originalSize;

    private Vector2 m_originalAngle;

    private float m_originalHeight;

    /// <summary>
    /// Per-frame offset added to the camera position, scaled by sqrt(distance). LateUpdate zeroes
    /// it after use, so it must be set again every frame.
    /// </summary>
    public Vector3 m_cameraShake;

    public ColorCorrectionLut m_MainLUT;

    public MonoBehaviour[] m_NormalPostChain;

    public MonoBehaviour[] m_InfoPostChain;

    public float m_MinTiltShiftArea;

    public float m_FilmGrainAmountMin;

    /// <summary>
    /// Captured once in Awake so that scaling by the tilt-shift amount each frame does not
    /// compound.
    /// </summary>
    private float m_DefaultMaxBlurSize;

    private TiltShiftEffect m_TiltShift;

    private UnityStandardAssets.ImageEffects.DepthOfField m_DepthOfField;

    private FilmGrainEffect m_FilmGrain;

    private SMAA m_SMAA;

    private Light m_Mainlight;

    /// <summary>
    /// Pan velocity in camera-relative axes, with x right and z forward. UpdateTargetPosition
    /// rotates it into world space.
    /// </summary>
    private Vector3 m_velocity;

    /// <summary>
    /// Yaw and pitch rates in degrees per second.
    /// </summary>
    private Vector2 m_angleVelocity;

    /// <summary>
    /// Zoom rate, used as an exponent of 1.1 per second. Negative values move closer.
    /// </summary>
    private float m_zoomVelocity;

    private bool m_overrideMode;

    private Vector3 m_overridePos;

    private Vector2 m_overrideAngle;

    private float m_overrideZoom;

    /// <summary>
    /// Progress from 0 to 1 of the 0.5 s blend into or out of override mode. A value of 1 means
    /// settled.
    /// </summary>
    private float m_overrideTimer;

    private Camera m_camera;

    /// <summary>
    /// Last applied free-camera state, so overlays are toggled only when m_freeCamera changes.
    /// </summary>
    private bool m_cachedFreeCamera;

    /// <summary>
    /// Inspector clip planes. UpdateTransform uses them as floors for the size-based planes.
    /// </summary>
    private float m_originalNearPlane;

    private float m_originalFarPlane;

    private ViewMode m_viewmode;

    /// <summary>
    /// Followed instance, or InstanceID.Empty when nothing is followed.
    /// </summary>
    private InstanceID m_targetInstance;

    /// <summary>
    /// Rotation captured in SetTarget. Compared with m_currentTargetRotation, it gives the total
    /// heading change since following began.
    /// </summary>
    private Quaternion m_previousTargetRotation;

    private Quaternion m_currentTargetRotation;

    /// <summary>
    /// Position passed to SetTarget. It is the focus point for transport lines and is reused by
    /// ClearTarget and ChangeTarget.
    /// </summary>
    private Vector3 m_assignedTargetPosition;

    /// <summary>
    /// Turn angles already applied to m_targetAngle, so each frame adds only the newest increment.
    /// </summary>
    private Vector2 m_previousAngleOffset;

    /// <summary>
    /// Progress from 0 to 1 of the 0.5 s blend from the cached pose to the followed target.
    /// </summary>
    private float m_targetTimer;

    /// <summary>
    /// Pose snapshot taken in SetTarget. It is the start of the follow blend and the pose restored
    /// if the target is refused.
    /// </summary>
    private Vector3 m_cachedPosition;

    private Vector2 m_cachedAngle;

    private float m_cachedSize;

    private float m_cachedHeight;

    private SavedBool m_edgeScrolling;

    private SavedBool m_invertYMouse;

    private SavedBool m_mouseWheelZoom;

    private SavedFloat m_mouseSensitivity;

    private SavedFloat m_edgeScrollSensitivity;

    private SavedInputKey m_cameraMoveLeft;

    private SavedInputKey m_cameraMoveRight;

    private SavedInputKey m_cameraMoveForward;

    private SavedInputKey m_cameraMoveBackward;

    private SavedInputKey m_cameraMouseRotate;

    private SavedInputKey m_cameraRotateLeft;

    private SavedInputKey m_cameraRotateRight;

    private SavedInputKey m_cameraRotateUp;

    private SavedInputKey m_cameraRotateDown;

    private SavedInputKey m_cameraZoomCloser;

    private SavedInputKey m_cameraZoomAway;

    public Vector3 targetPosition => this.m_targetPosition;

    /// <summary>
    /// Tilt shift runs only in dofMode 1, and is also off when the shared amount is about zero.
    /// </summary>
    public bool isTiltShiftDisabled => this.m_DOFMode.value != 1 || Mathf.Approximately(this.m_TiltShiftAmount, 0f);

    /// <summary>
    /// Depth of field runs in dofMode 2 or 3 and shares the tilt-shift amount as its strength.
    /// </summary>
    public bool isDepthOfFieldDisabled =>
        (this.m_DOFMode.value != 2 && this.m_DOFMode.value != 3) ||
        Mathf.Approximately(this.m_TiltShiftAmount, 0f);

    public bool isFilmGrainDisabled => Mathf.Approximately(this.m_FilmGrainAmount, 0f);

    /// <summary>
    /// Looked up once by the "MainLight" tag on first access and cached afterwards.
    /// </summary>
    private Light mainLight
    {
        get
        {
            if (this.m_Mainlight == null)
            {
                GameObject gameObject = GameObject.FindWithTag("MainLight");
                m_Mainlight = gameObject.GetComponent<Light>();
            }
            return this.m_Mainlight;
        }
    }

    /// <summary>
    /// Resolves components and saved settings, and snapshots the inspector pose and clip planes
    /// before any movement happens.
    /// </summary>
    private void Awake()
    {
        this.m_SMAA = base.GetComponent<SMAA>();
        this.m_TiltShift = base.GetComponent<TiltShiftEffect>();

        if (this.m_TiltShift != null)
        {
            this.m_DefaultMaxBlurSize = this.m_TiltShift.m_MaxBlurSize;
        }

        this.m_DepthOfField = base.GetComponent<UnityStandardAssets.ImageEffects.DepthOfField>();
        this.m_FilmGrain = base.GetComponent<FilmGrainEffect>();
        this.m_camera = base.GetComponent<Camera>();
        // An eventMask of 0 stops Unity from sending mouse events to GameObjects through this
        // camera.
        this.m_camera.eventMask = 0;
        // A timer of 1 means no override transition is pending, so UpdateCurrentPosition starts on
        // the normal branches.
        this.m_overrideTimer = 1f;
        // Taken from the target fields before any update runs, so Reset returns to the inspector
        // pose.
        this.m_originalPosition = this.m_targetPosition;
        this.m_originalSize = this.m_targetSize;
        this.m_originalAngle = this.m_targetAngle;
        this.m_originalHeight = this.m_targetHeight;
        this.m_originalNearPlane = this.m_camera.nearClipPlane;
        this.m_originalFarPlane = this.m_camera.farClipPlane;
        // Uses OR to request a depth texture for the image effects while keeping any depth modes
        // already set.
        this.m_camera.depthTextureMode |= DepthTextureMode.Depth;
        this.m_edgeScrolling = new SavedBool(
            Settings.edgeScrolling, Settings.gameSettingsFile, DefaultSettings.edgeScrolling, true);
        this.m_invertYMouse = new SavedBool(
            Settings.invertYMouse, Settings.gameSettingsFile, DefaultSettings.invertYMouse, true);
        this.m_mouseWheelZoom = new SavedBool(
            Settings.mouseWheelZoom, Settings.gameSettingsFile, DefaultSettings.mouseWheelZoom, true);
        this.m_mouseSensitivity = new SavedFloat(
            Settings.mouseSensitivity, Settings.gameSettingsFile, DefaultSettings.mouseSensitivity, true);
        this.m_edgeScrollSensitivity = new SavedFloat(
            Settings.edgeScrollSensitivity, Settings.gameSettingsFile, DefaultSettings.edgeScrollSensitivity, true);
        this.m_cameraMoveLeft = new SavedInputKey(
            Settings.cameraMoveLeft, Settings.gameSettingsFile, DefaultSettings.cameraMoveLeft, true);
        this.m_cameraMoveRight = new SavedInputKey(
            Settings.cameraMoveRight, Settings.gameSettingsFile, DefaultSettings.cameraMoveRight, true);
        this.m_cameraMoveForward = new SavedInputKey(
            Settings.cameraMoveForward, Settings.gameSettingsFile, DefaultSettings.cameraMoveForward, true);
        this.m_cameraMoveBackward = new SavedInputKey(
            Settings.cameraMoveBackward, Settings.gameSettingsFile, DefaultSettings.cameraMoveBackward, true);
        this.m_cameraMouseRotate = new SavedInputKey(
            Settings.cameraMouseRotate, Settings.gameSettingsFile, DefaultSettings.cameraMouseRotate, true);
        this.m_cameraRotateLeft = new SavedInputKey(
            Settings.cameraRotateLeft, Settings.gameSettingsFile, DefaultSettings.cameraRotateLeft, true);
        this.m_cameraRotateRight = new SavedInputKey(
            Settings.cameraRotateRight, Settings.gameSettingsFile, DefaultSettings.cameraRotateRight, true);
        this.m_cameraRotateUp = new SavedInputKey(
            Settings.cameraRotateUp, Settings.gameSettingsFile, DefaultSettings.cameraRotateUp, true);
        this.m_cameraRotateDown = new SavedInputKey(
            Settings.cameraRotateDown, Settings.gameSettingsFile, DefaultSettings.cameraRotateDown, true);
        this.m_cameraZoomCloser = new SavedInputKey(
            Settings.cameraZoomCloser, Settings.gameSettingsFile, DefaultSettings.cameraZoomCloser, true);
        this.m_cameraZoomAway = new SavedInputKey(
            Settings.cameraZoomAway, Settings.gameSettingsFile, DefaultSettings.cameraZoomAway, true);
        this.m_Antialiasing = new SavedInt(
            Settings.antialiasing, Settings.gameSettingsFile, DefaultSettings.antialiasing, true);
        
        // m_viewmode starts as Undefined, so this call always applies the Normal chain and culling
        // layers.
        this.SetViewMode(ViewMode.Normal);
        // Lets following survive when the instance manager replaces the followed id. OnDestroy
        // removes the handler.
        Singleton<InstanceManager>.instance.m_instanceChanged +=
            new InstanceManager.ChangeAction(this.ChangeTarget);
    }

    private void OnDestroy()
    {
        // A new delegate for the same method and target compares equal, so this removes the
        // handler added in Awake.
        Singleton<InstanceManager>.instance.m_instanceChanged -=
            new InstanceManager.ChangeAction(this.ChangeTarget);
    }

    /// <summary>
    /// Does nothing when the mode is unchanged. Normal enables the normal chain and adds the two
    /// light layers to the culling mask. Info does the reverse. Undefined only records the mode.
    /// </summary>
    public void SetViewMode(ViewMode viewmode)
    {
        if (viewmode != m_viewmode)
        {
            if (viewmode == ViewMode.Normal)
            {
                for (int i = 0; i < this.m_InfoPostChain.Length; i++)
                {
                    this.m_InfoPostChain[i].enabled = false;
                }

                for (int j = 0; j < this.m_NormalPostChain.Length; j++)
                {
                    this.m_NormalPostChain[j].enabled = true;
                }

                // Bitwise OR and AND-NOT change only these two light layers and leave the other
                // culling bits as they are.
                this.m_camera.cullingMask |= (1 << Singleton<RenderManager>.instance.lightSystem.m_lightLayer) |
                                             (1 << Singleton<RenderManager>.instance.lightSystem.m_lightLayerFloating);
            }
            else if (viewmode == ViewMode.Info)
            {
                for (int k = 0; k < this.m_NormalPostChain.Length; k++)
                {
                    this.m_NormalPostChain[k].enabled = false;
                }

                for (int l = 0; l < this.m_InfoPostChain.Length; l++)
                {
                    this.m_InfoPostChain[l].enabled = true;
                }

                this.m_camera.cullingMask &=
                    ~((1 << Singleton<RenderManager>.instance.lightSystem.m_lightLayer) |
                      (1 << Singleton<RenderManager>.instance.lightSystem.m_lightLayerFloating));
            }

            // Enabling a chain can switch these effects on if they belong to it, so they are
            // forced off again while their settings disable them.
            if (isTiltShiftDisabled && this.m_TiltShift != null)
            {
                this.m_TiltShift.enabled = false;
            }

            if (isDepthOfFieldDisabled && this.m_DepthOfField != null)
            {
                this.m_DepthOfField.enabled = false;
            }

            if (isFilmGrainDisabled && this.m_FilmGrain != null)
            {
                this.m_FilmGrain.enabled = false;
            }

            this.m_viewmode = viewmode;
        }
    }

    /// <summary>
    /// Calling this again while already on only updates the destination and does not restart the
    /// blend.
    /// </summary>
    public void SetOverrideModeOn(Vector3 pos, Vector2 angle, float zoom)
    {
        if (!this.m_overrideMode)
        {
            // Flipping progress reverses a half-finished transition from the same visual point. At
            // 0.3 toward the target pose, smoothstep gives 0.216; turning override on makes it 0.7
            // toward the override pose, and smoothstep(0.7) is 0.784, which is 1 - 0.216, so the
            // blend continues from where it was.
            this.m_overrideTimer = 1f - this.m_overrideTimer;
        }

        this.m_overrideMode = true;
        this.m_overridePos = pos;
        this.m_overrideAngle = angle;
        this.m_overrideZoom = zoom;
    }

    public void SetOverrideModeOff()
    {
        if (this.m_overrideMode)
        {
            // Mirrors the flip in SetOverrideModeOn, so the blend back toward the target pose
            // starts from the current visual point.
            this.m_overrideTimer = 1f - this.m_overrideTimer;
        }

        this.m_overrideMode = false;
    }

    /// <summary>
    /// Sets both the target and current fields, so the camera jumps without easing. ClearTarget may
    /// still keep a followed disaster.
    /// </summary>
    public void Reset(Vector3 startOffset)
    {
        this.m_targetPosition = this.m_originalPosition + startOffset;
        this.m_currentPosition = this.m_originalPosition + startOffset;
        this.m_targetSize = this.m_originalSize;
        this.m_currentSize = this.m_originalSize;
        this.m_targetAngle = this.m_originalAngle;
        this.m_currentAngle = this.m_originalAngle;
        this.m_targetHeight = this.m_originalHeight;
        this.m_currentHeight = this.m_originalHeight;
        this.ClearTarget();
    }

    /// <summary>
    /// Clears by passing Empty through SetTarget, so InstanceManager.FollowInstance receives the
    /// empty id too. Nothing happens if no target is set or CanClearTarget refuses.
    /// </summary>
    public void ClearTarget()
    {
        if (this.CanClearTarget())
        {
            this.SetTarget(InstanceID.Empty, this.m_assignedTargetPosition, true);
        }
    }

    /// <summary>
    /// Refuses while the target is a disaster that DisasterManager is following. In that case
    /// panning input and clamping cannot break off the follow.
    /// </summary>
    private bool CanClearTarget()
    {
        if (this.m_targetInstance.Disaster != 0u &&
            Singleton<DisasterManager>.exists &&
            Singleton<DisasterManager>.instance.IsFollowing(this.m_targetInstance.Disaster))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Ignores the id that is already followed. If InstanceManager accepts the id, it snapshots the
    /// pose, jumps the target fields to the instance and resets the steering baseline.
    /// </summary>
    public void SetTarget(InstanceID id, Vector3 position, bool zoomIn)
    {
        if (id != this.m_targetInstance)
        {
            if (Singleton<InstanceManager>.instance.FollowInstance(id))
            {
                this.m_targetInstance = id;
                this.m_assignedTargetPosition = position;
                this.m_targetTimer = 0f;
                // The snapshot must come before FollowTarget overwrites the target fields, because
                // it is the start of the 0.5 s blend.
                this.m_cachedPosition = this.m_targetPosition;
                this.m_cachedAngle = this.m_targetAngle;
                this.m_cachedSize = this.m_targetSize;
                this.m_cachedHeight = this.m_targetHeight;
                this.FollowTarget(zoomIn);
                // FollowTarget updates m_currentTargetRotation only for vehicles, parked vehicles
                // and citizen instances. For other types the baseline is whatever rotation was
                // stored before.
                this.m_previousTargetRotation = this.m_currentTargetRotation;
                this.m_previousAngleOffset = Vector2.zero;

                if (!this.m_unlimitedCamera)
                {
                    Vector3 previousTargetPosition = this.m_targetPosition;
                    Singleton<GameAreaManager>.instance.ClampPoint(ref this.m_targetPosition);

                    // A target that ClampPoint had to move lies outside the game area. It is
                    // refused and the pose is rolled back, unless it is a followed disaster.
                    if (this.m_targetPosition != previousTargetPosition && this.CanClearTarget())
                    {
                        this.m_targetInstance = InstanceID.Empty;
                        this.m_targetPosition = this.m_cachedPosition;
                        this.m_targetAngle = this.m_cachedAngle;
                        this.m_targetSize = this.m_cachedSize;
                        this.m_targetHeight = this.m_cachedHeight;
                    }
                }
            }
            else if (!this.m_targetInstance.IsEmpty)
            {
                // When FollowInstance refuses the new id, the old target is dropped rather than
                // kept.
                this.m_targetInstance = InstanceID.Empty;
            }
        }
    }

    /// <summary>
    /// Moves the follow onto the replacement id, keeping the assigned position and without zooming
    /// in.
    /// </summary>
    public void ChangeTarget(InstanceID oldID, InstanceID newID)
    {
        if (!this.m_targetInstance.IsEmpty && this.m_targetInstance == oldID)
        {
            this.SetTarget(newID, this.m_assignedTargetPosition, false);
        }
    }

    public InstanceID GetTarget()
    {
        return this.m_targetInstance;
    }

    public bool HasTarget(InstanceID id)
    {
        return this.m_targetInstance == id;
    }

    /// <summary>
    /// Writes the followed instance's position into m_targetPosition and returns true. It returns
    /// false when no target is set, the located type is not listed, or GetPosition fails. The
    /// caller then treats the camera as free this frame.
    /// </summary>
    private bool FollowTarget(bool zoomIn)
    {
        if (!this.m_targetInstance.IsEmpty)
        {
            // Switches on the type of the instance that GetLocation returns, which can differ from
            // the followed id.
            InstanceID location = InstanceManager.GetLocation(this.m_targetInstance);

            switch (location.Type)
            {
                case InstanceType.Building:
                case InstanceType.District:
                case InstanceType.NetNode:
                case InstanceType.NetSegment:
                case InstanceType.Disaster:
                case InstanceType.Park:
                {
                    Vector3 position;
                    Quaternion rotation;
                    Vector3 size;

                    if (InstanceManager.GetPosition(location, out position, out rotation, out size))
                    {
                        this.m_targetPosition = position;

                        if (zoomIn)
                        {
                            this.m_targetAngle.y = 45f;
                            // Zooms to fit the instance bounds. For example, a size vector of (10,
                            // 10, 10) has a magnitude of about 17.32, giving a target size of
                            // about 57.32.
                            this.m_targetSize = 40f + size.magnitude;
                        }

                        return true;
                    }

                    break;
                }
                case InstanceType.Vehicle:
                case InstanceType.ParkedVehicle:
                case InstanceType.CitizenInstance:
                {
                    Vector3 position;
                    Quaternion rotation;
                    Vector3 size;

                    if (InstanceManager.GetPosition(location, out position, out rotation, out size))
                    {
                        this.m_targetPosition = position;
                        // The rotation is kept only for moving types, and it drives the heading
                        // steering in UpdateTargetPosition.
                        this.m_currentTargetRotation = rotation;

                        if (zoomIn)
                        {
                            this.m_targetAngle.y = 45f;
                            this.m_targetSize = 40f + size.magnitude;
                        }

                        return true;
                    }

                    break;
                }

                case InstanceType.TransportLine:
                    // Transport lines have no single position, so the point given to SetTarget is
                    // used instead.
                    this.m_targetPosition = this.m_assignedTargetPosition;

                    if (zoomIn)
                    {
                        this.m_targetAngle.y = 45f;
                        this.m_targetSize = 100f;
                    }

                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds mouse, gamepad-stick and edge-scroll input to the velocities. multiplier comes from
    /// UpdateTargetPosition and scales input against inertia.
    /// </summary>
    private void HandleMouseEvents(float multiplier)
    {
        // Mouse rotation.

        Vector2 mouseDelta = Vector2.zero;

        if (this.m_cameraMouseRotate.IsPressed() || SteamController.GetDigitalAction(SteamController.DigitalInput.RotateMouse))
        {
            // With inversion set, raw Mouse Y is used; otherwise it is negated.
            if (m_invertYMouse)
            {
                mouseDelta = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            }
            else
            {
                mouseDelta = new Vector2(Input.GetAxis("Mouse X"), -Input.GetAxis("Mouse Y"));
            }

            // The cursor is hidden and locked only after movement exceeds 0.05, so pressing the
            // rotate key without dragging leaves it visible.
            if (mouseDelta.magnitude > 0.05f && Cursor.visible)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }
        else if (!Cursor.visible)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        // Mouse axes are not multiplied by Time.deltaTime, unlike the key rates in
        // HandleKeyEvents.
        this.m_angleVelocity += (mouseDelta * 12f) * ((float)this.m_mouseSensitivity * multiplier);

        if (this.m_analogController)
        {
            float rotationHorizontalAxis = Input.GetAxis("RotationHorizontalCamera");
            float rotationVerticalAxis = Input.GetAxis("RotationVerticalCamera");

            if (m_invertYMouse)
            {
                rotationVerticalAxis = -rotationVerticalAxis;
            }

            if (rotationHorizontalAxis != 0f || rotationVerticalAxis != 0f)
            {
                Vector2 analogMove =
                    new Vector2(rotationHorizontalAxis * m_GamepadAngleVelocityScalar.x,
                        rotationVerticalAxis * m_GamepadAngleVelocityScalar.y);

                this.m_angleVelocity += (analogMove * multiplier);
            }
        }

        // Edge scrolling.

        if (this.m_edgeScrolling)
        {
            // Measures how deep the cursor is inside a 10-pixel screen border. Each clamp keeps
            // the largest edge value found so far.
            Vector3 mousePosition = Input.mousePosition;
            float width = (float)Screen.width;
            float height = (float)Screen.height;
            float borderWidth = 10f;
            float moveFactor = 0f;

            if (mousePosition.x < borderWidth)
            {
                // For example, a cursor at x = 2 gives 1 - 2/10 = 0.8.
                moveFactor = Mathf.Clamp(1f - mousePosition.x / borderWidth, moveFactor, 1f);
            }

            if (mousePosition.x > width - borderWidth)
            {
                moveFactor = Mathf.Clamp(1f - (width - mousePosition.x) / borderWidth, moveFactor, 1f);
            }

            if (mousePosition.y < borderWidth)
            {
                moveFactor = Mathf.Clamp(1f - mousePosition.y / borderWidth, moveFactor, 1f);
            }

            if (mousePosition.y > height - borderWidth)
            {
                moveFactor = Mathf.Clamp(1f - (height - mousePosition.y) / borderWidth, moveFactor, 1f);
            }

            if (moveFactor != 0f)
            {
                // The direction runs from the screen centre to the cursor. At (2, 540) on
                // 1920x1080 it is (-958, 0, 0), which normalizes to a pan to the left.
                Vector3 moveVector = new Vector3(mousePosition.x - width * 0.5f, 0f, mousePosition.y - height * 0.5f);
                moveVector.Normalize();
                moveVector *= (moveFactor * 2f * (float)this.m_edgeScrollSensitivity);

                this.m_velocity += moveVector * multiplier * Time.deltaTime;
                // Edge panning breaks off target following, subject to CanClearTarget.
                ClearTarget();
            }
        }
    }

    /// <summary>
    /// Scroll and gamepad zoom are added without Time.deltaTime. The wheel is skipped when
    /// mouseWheelZoom is off.
    /// </summary>
    private void HandleScrollWheelEvent(float multiplier)
    {
        if (this.m_mouseWheelZoom)
        {
            float mouseScroll = Input.GetAxis("Mouse ScrollWheel");
            // A positive wheel delta gives a negative velocity, which zooms in.
            this.m_zoomVelocity += mouseScroll * (-20f * multiplier);
        }

        if (this.m_analogController)
        {
            float zoomAxis = Input.GetAxis("ZoomCamera");

            if (zoomAxis != 0f)
            {
                this.m_zoomVelocity += zoomAxis * multiplier * this.m_GamepadMotionZoomScalar.y;
            }
        }
    }

    /// <summary>
    /// Keyboard, Steam and gamepad movement, plus key rotation and zoom. Movement and zoom rates
    /// are scaled by Time.deltaTime.
    /// </summary>
    private void HandleKeyEvents(float multiplier)
    {
        Vector3 keyboardMove = Vector3.zero;

        Vector2 steamScroll = SteamController.GetAnalogAction(SteamController.AnalogInput.CameraScroll);
        
        // A squared magnitude above 0.0001 means a stick deflection above 0.01. This is a dead
        // zone.
        if (steamScroll.sqrMagnitude > 0.0001f)
        {
            keyboardMove.x = steamScroll.x;
            keyboardMove.z = steamScroll.y;

            ClearTarget();
        }

        if (this.m_cameraMoveLeft.IsPressed())
        {
            // Opposite keys cancel out, and any movement key clears the target.
            keyboardMove.x = keyboardMove.x - 1f;
            ClearTarget();
        }

        if (this.m_cameraMoveRight.IsPressed())
        {
            keyboardMove.x = keyboardMove.x + 1f;
            ClearTarget();
        }

        if (this.m_cameraMoveForward.IsPressed())
        {
            keyboardMove.z = keyboardMove.z + 1f;
            ClearTarget();
        }

        if (this.m_cameraMoveBackward.IsPressed())
        {
            keyboardMove.z = keyboardMove.z - 1f;
            ClearTarget();
        }

        if (this.m_analogController)
        {
            float horizontalAxis = Input.GetAxis("Horizontal") * this.m_GamepadMotionZoomScalar.x;
            float verticalAxis = Input.GetAxis("Vertical") * this.m_GamepadMotionZoomScalar.z;

            // Non-zero gamepad axes overwrite, rather than add to, the key and Steam values.
            if (horizontalAxis != 0f)
            {
                keyboardMove.x = horizontalAxis;
            }

            if (verticalAxis != 0f)
            {
                keyboardMove.z = verticalAxis;
            }
        }

        // Velocity is decayed by m and then gains input × (1 - m), so holding a key settles the
        // velocity at the key value, for example 1 for a single direction.
        this.m_velocity += keyboardMove * multiplier * Time.deltaTime;
        Vector2 moveAngle = Vector2.zero;

        if (this.m_cameraRotateLeft.IsPressed())
        {
            // Rotation keys add 200 degrees per second of rate and, unlike movement, do not clear
            // the target.
            moveAngle.x = moveAngle.x + 200f;
        }

        if (this.m_cameraRotateRight.IsPressed())
        {
            moveAngle.x = moveAngle.x - 200f;
        }

        if (this.m_cameraRotateUp.IsPressed())
        {
            moveAngle.y = moveAngle.y + 200f;
        }

        if (this.m_cameraRotateDown.IsPressed())
        {
            moveAngle.y = moveAngle.y - 200f;
        }

        this.m_angleVelocity += moveAngle * multiplier * Time.deltaTime;
        float moveZoom = 0f;

        if (this.m_cameraZoomCloser.IsPressed() || SteamController.GetDigitalAction(SteamController.DigitalInput.ZoomIn))
        {
            // Zoom-closer and zoom-away add opposite rates of 50, so holding both cancels out.
            moveZoom = moveZoom - 50f;
        }

        if (this.m_cameraZoomAway.IsPressed() || SteamController.GetDigitalAction(SteamController.DigitalInput.ZoomOut))
        {
            moveZoom = moveZoom + 50f;
        }

        this.m_zoomVelocity += moveZoom * multiplier * Time.deltaTime;
    }

    /// <summary>
    /// Waits for loading to finish. After the four pose steps it applies settings-driven shadows,
    /// antialiasing and effects, then clears the shake.
    /// </summary>
    private void LateUpdate()
    {
        if (!Singleton<LoadingManager>.instance.m_loadingComplete)
        {
            return;
        }

        UpdateFreeCamera();
        UpdateTargetPosition();
        UpdateCurrentPosition();
        UpdateTransform();

        if (this.mainLight != null)
        {
            // Shadows on the main light follow the saved quality setting: 0 turns them off,
            // anything else gives soft shadows.
            this.mainLight.shadows = (m_ShadowsQuality.value != 0) ? LightShadows.Soft : LightShadows.None;
        }

        if (this.m_SMAA != null)
        {
            this.m_SMAA.enabled = (this.m_Antialiasing.value != 0);
        }

        if (this.m_TiltShift != null)
        {
            this.m_TiltShift.enabled = !this.isTiltShiftDisabled;
            // For example, a size of 1040 gives (1040 - 40) / 2000 = 0.5, so the area is halfway
            // between m_MaxTiltShiftArea and m_MinTiltShiftArea, multiplied by the amount.
            this.m_TiltShift.m_BlurArea =
                Mathf.Lerp(this.m_MaxTiltShiftArea, this.m_MinTiltShiftArea,
                    Mathf.Clamp((this.m_currentSize - this.m_minDistance) / this.m_MaxTiltShiftDistance, 0f, 1f)) *
                this.m_TiltShiftAmount;
            this.m_TiltShift.m_MaxBlurSize = this.m_DefaultMaxBlurSize * this.m_TiltShiftAmount;
        }

        if (this.m_DepthOfField != null)
        {
            this.m_DepthOfField.enabled = !this.isDepthOfFieldDisabled;

            // Only modes 2 and 3 set the blur type. Other modes leave it as it was and keep the
            // effect disabled.
            if ((int)this.m_DOFMode == (int)DepthOfFieldMode.DX9)
            {
                this.m_DepthOfField.blurType = UnityStandardAssets.ImageEffects.DepthOfField.BlurType.DiscBlur;
            }
            else if ((int)this.m_DOFMode == (int)DepthOfFieldMode.DX11)
            {
                this.m_DepthOfField.blurType = UnityStandardAssets.ImageEffects.DepthOfField.BlurType.DX11;
            }

            float normalizedBlurDistance =
                Mathf.Clamp((this.m_currentSize - this.m_minDistance) / this.m_MaxTiltShiftDistance, 0f, 1f);
            // The focal length is the orbit size plus a curve offset, so the focus follows the
            // zoom.
            this.m_DepthOfField.focalLength = this.m_currentSize + this.m_FocalLength.Evaluate(normalizedBlurDistance);
            this.m_DepthOfField.focalSize = this.m_FocalSize.Evaluate(normalizedBlurDistance);
            this.m_DepthOfField.aperture = this.m_Aperture.Evaluate(normalizedBlurDistance);
            this.m_DepthOfField.maxBlurSize = this.m_MaxBlurSize.Evaluate(normalizedBlurDistance) *
                                              this.m_TiltShiftAmount;
        }

        if (this.m_FilmGrain != null)
        {
            this.m_FilmGrain.enabled = !this.isFilmGrainDisabled;
            // The amount setting acts as the lerp factor, so a setting of 0 gives
            // m_FilmGrainAmountMin and a setting of 1 gives m_FilmGrainAmountMax.
            this.m_FilmGrain.m_Amount = Mathf.Lerp(this.m_FilmGrainAmountMin, this.m_FilmGrainAmountMax, this.m_FilmGrainAmount);
            this.m_FilmGrain.m_MiddleRange = Mathf.Lerp(this.m_FilmGrainMiddleMax, this.m_FilmGrainMiddleMin, this.m_FilmGrainAmount);
        }

        // Shake has been used by UpdateTransform, so it is cleared and must be set again each
        // frame.
        this.m_cameraShake = Vector3.zero;
    }

    /// <summary>
    /// Toggles overlays only when free camera changes, and sets the viewport rect every frame.
    /// </summary>
    private void UpdateFreeCamera()
    {
        if (this.m_freeCamera != this.m_cachedFreeCamera)
        {
            this.m_cachedFreeCamera = this.m_freeCamera;
            // The UI is shown when free camera is off, or while modal input is active even in free
            // camera.
            UIView.Show((UIView.HasModalInput() || !this.m_freeCamera));
            Singleton<NotificationManager>.instance.NotificationsVisible = !this.m_freeCamera;
            Singleton<GameAreaManager>.instance.BordersVisible = !this.m_freeCamera;
            Singleton<DistrictManager>.instance.NamesVisible = !this.m_freeCamera;
            Singleton<PropManager>.instance.MarkersVisible = !this.m_freeCamera;
            Singleton<GuideManager>.instance.TutorialDisabled = this.m_freeCamera;
            Singleton<DisasterManager>.instance.MarkersVisible = !this.m_freeCamera;
            Singleton<NetManager>.instance.RoadNamesVisible = !this.m_freeCamera;
        }

        if (this.m_cachedFreeCamera)
        {
            this.m_camera.rect = kFullScreenRect;
        }
        else
        {
            this.m_camera.rect = kFullScreenWithoutMenuBarRect;
        }
    }

    /// <summary>
    /// Decays velocities, collects input, applies rotation, zoom, steering while following, or
    /// panning, then fits the pivot to terrain and world bounds.
    /// </summary>
    private void UpdateTargetPosition()
    {
        // The floor keeps 1/deltaTime finite on a frame with zero delta.
        float deltaTime = Mathf.Max(0.001f, Time.deltaTime);
        float currentInertia = (this.m_freeCamera ? m_freeCameraInertia : m_defaultInertia);
        // For example, an inertia of 0.01 and a delta of 0.02 give about 0.912. An inertia of 0
        // gives 0, so the velocity is replaced each frame.
        float inertiaMultiplier = Mathf.Pow(currentInertia, deltaTime);
        m_velocity = m_velocity * inertiaMultiplier;
        m_angleVelocity = m_angleVelocity * inertiaMultiplier;
        m_zoomVelocity = m_zoomVelocity * inertiaMultiplier;

        if (!UIView.HasModalInput() && !this.m_overrideMode)
        {
            // (1/dt)(1 - m) turns a per-second rate into the share that input gets this frame.
            // With m = 0.912 and dt = 0.02 it is about 4.4.
            inertiaMultiplier = (1f / deltaTime) * (1f - inertiaMultiplier);
            HandleMouseEvents(inertiaMultiplier);

            if (!ToolManager.instance.m_properties.HasInputFocus)
            {
                // Key movement is skipped while a tool has input focus, and the scroll wheel is
                // skipped while the pointer is over UI.
                HandleKeyEvents(inertiaMultiplier);
            }

            if (!ToolManager.instance.m_properties.IsInsideUI)
            {
                HandleScrollWheelEvent(inertiaMultiplier);
            }
        }

        // Rotation per frame is capped at 360 degrees.
        Vector2 moveAngle = Vector2.ClampMagnitude(m_angleVelocity * deltaTime, 360f);

        if (Mathf.Abs(m_angleVelocity.x) > 0.001f)
        {
            this.m_targetAngle.x += moveAngle.x;

            // One wrap is enough because the step is at most 360 degrees.
            if (this.m_targetAngle.x < -180f)
            {
                m_targetAngle.x += 360f;
            }
            else if (m_targetAngle.x > 180f)
            {
                this.m_targetAngle.x -= 360f;
            }

            GenericGuide cameraNotRotated = Singleton<GuideManager>.instance.m_cameraNotRotated;

            if (cameraNotRotated != null && !cameraNotRotated.m_disabled)
            {
                // The first rotation, tilt, zoom or pan disables the matching tutorial guide
                // through a simulation action.
                Singleton<SimulationManager>.instance.AddAction(cameraNotRotated.Disable_Action());
            }
        }

        if (Mathf.Abs(m_angleVelocity.y) > 0.001f)
        {
            m_targetAngle.y += moveAngle.y;

            if (this.m_targetAngle.y > 90f)
            {
                this.m_targetAngle.y = 90f;
            }

            // Pitch may go down to -90 only in free camera or the theme editor; otherwise it stops
            // at 0. It is capped at 90 in every case.
            if (this.m_cachedFreeCamera ||
                ToolManager.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.ThemeEditor))
            {
                if (this.m_targetAngle.y < -90f)
                {
                    this.m_targetAngle.y = -90f;
                }
            }
            else if (this.m_targetAngle.y < 0f)
            {
                this.m_targetAngle.y = 0f;
            }

            GenericGuide cameraNotTilted = Singleton<GuideManager>.instance.m_cameraNotTilted;

            if (cameraNotTilted != null && !cameraNotTilted.m_disabled)
            {
                Singleton<SimulationManager>.instance.AddAction(cameraNotTilted.Disable_Action());
            }
        }

        float currentZoom = this.m_targetSize;

        if (Mathf.Abs(m_zoomVelocity) > 0.001f)
        {
            if (m_zoomVelocity < 0f)
            {
                // Zoom scales size by 1.1^(|v|·dt). For example, v = -10 over 0.1 s divides the
                // size by 1.1.
                currentZoom /= Mathf.Pow(1.1f, -m_zoomVelocity * deltaTime);
            }
            else
            {
                currentZoom *= Mathf.Pow(1.1f, m_zoomVelocity * deltaTime);
            }

            GenericGuide cameraNotZoomed = Singleton<GuideManager>.instance.m_cameraNotZoomed;

            if (cameraNotZoomed != null && !cameraNotZoomed.m_disabled)
            {
                Singleton<SimulationManager>.instance.AddAction(cameraNotZoomed.Disable_Action());
            }
        }

        // Uses the value before following and panning change anything. Panning below reads the
        // unclamped currentZoom.
        m_targetSize = Mathf.Clamp(currentZoom, m_minDistance, m_maxDistance);
        bool hasTargetInstance = false;

        if (!this.m_targetInstance.IsEmpty)
        {
            // A target that is no longer valid is dropped, subject to CanClearTarget.
            if (!InstanceManager.IsValid(this.m_targetInstance))
            {
                ClearTarget();
            }
            else
            {
                hasTargetInstance = FollowTarget(false);
            }
        }

        if (hasTargetInstance)
        {
            Vector3 previousTargetDirection = this.m_previousTargetRotation * Vector3.forward;
            Vector3 currentTargetDirection = this.m_currentTargetRotation * Vector3.forward;
            // Steering strength fades with zoom. A size of 40 gives 0.98, and any size above about
            // 367 gives 0, which disables steering.
            float followFactor = Mathf.Clamp01(1.1f - this.m_targetSize * 0.003f);

            if (followFactor > 0.001f)
            {
                // Smoothstep, 3f² - 2f³, so 0.98 becomes about 0.9988.
                followFactor = 3f * followFactor * followFactor - 2f * followFactor * followFactor * followFactor;
                Vector3 prevProjectedVec = VectorUtils.NormalizeXZ(previousTargetDirection);
                Vector3 currentProjectedVec = VectorUtils.NormalizeXZ(currentTargetDirection);
                // The signed angle between the baseline and current headings in the XZ plane,
                // converted to degrees. The sign comes from the cross product's y component.
                float currentAngle =
                    57.29578f * Mathf.Acos(Mathf.Clamp(
                        prevProjectedVec.x * currentProjectedVec.x + prevProjectedVec.z * currentProjectedVec.z, -1f,
                        1f));

                if (prevProjectedVec.x * currentProjectedVec.z - prevProjectedVec.z * currentProjectedVec.x > 0f)
                {
                    currentAngle = -currentAngle;
                }

                // The baseline stays fixed, so currentAngle is the total turn since following
                // began. Subtracting last frame's value applies only the new increment.
                m_targetAngle.x += (currentAngle - m_previousAngleOffset.x) * followFactor;
                m_previousAngleOffset.x = currentAngle;

                if (m_targetAngle.x < -180f)
                {
                    this.m_targetAngle.x += 360f;
                }
                else if (m_targetAngle.x > 180f)
                {
                    this.m_targetAngle.x -= 360f;
                }

                // Pitch steering is further scaled by the cosine of (turn - yaw - 90°), so it
                // depends on the camera's yaw relative to the turned heading.
                followFactor *= Mathf.Cos((currentAngle - m_targetAngle.x - 90f) * 0.017453292f);
                // Change in elevation of the forward vector, in degrees.
                currentAngle =
                    (Mathf.Asin(previousTargetDirection.y) - Mathf.Asin(currentTargetDirection.y)) * 57.29578f;

                m_targetAngle.y += (currentAngle - m_previousAngleOffset.y) * followFactor;
                m_previousAngleOffset.y = currentAngle;

                if (this.m_targetAngle.y > 90f)
                {
                    this.m_targetAngle.y = 90f;
                }

                if (this.m_cachedFreeCamera ||
                    ToolManager.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.ThemeEditor))
                {
                    if (this.m_targetAngle.y < -90f)
                    {
                        this.m_targetAngle.y = -90f;
                    }
                }
                else if (this.m_targetAngle.y < 0f)
                {
                    this.m_targetAngle.y = 0f;
                }
            }

            if (!this.m_unlimitedCamera)
            {
                Vector3 previousTargetPosition = this.m_targetPosition;
                Singleton<GameAreaManager>.instance.ClampPoint(ref this.m_targetPosition);

                // A followed target dragged outside the game area breaks off the follow, subject
                // to CanClearTarget.
                if (this.m_targetPosition != previousTargetPosition)
                {
                    ClearTarget();
                }
            }
        }

        else if (Vector3.SqrMagnitude(m_velocity) > 0.001f)
        {
            Vector3 vector4 = m_velocity;
            Vector3 right = transform.right;
            Quaternion rotation = Quaternion.FromToRotation(Vector3.right, right);
            // The camera's right axis is horizontal because the rotation has no roll, so this is a
            // yaw. Zeroing y keeps panning on the ground plane.
            vector4 = (rotation * vector4);
            vector4.y = 0f;
            // Pan speed grows with zoom. For example, speed 1, size 780 and dt 0.02 move the pivot
            // 780·0.02·1.5 = 23.4 units.
            this.m_targetPosition += vector4.normalized * (this.m_velocity.magnitude * currentZoom * deltaTime * 1.5f);
            GenericGuide cameraNotMoved = Singleton<GuideManager>.instance.m_cameraNotMoved;

            if (cameraNotMoved != null && !cameraNotMoved.m_disabled)
            {
                Singleton<SimulationManager>.instance.AddAction(cameraNotMoved.Disable_Action());
            }

            if (!this.m_unlimitedCamera)
            {
                Singleton<GameAreaManager>.instance.ClampPoint(ref this.m_targetPosition);
            }
        }

        float distance = 0f;
        Vector3 a = Vector3.zero;

        // Fits the pivot so that the eye stays inside the world bounds, for up to three passes.
        // Shifting the pivot changes the sampled height, so one pass may not be enough.
        for (int i = 0; i < 3; i++)
        {
            if (hasTargetInstance)
            {
                this.m_targetHeight = this.m_targetPosition.y;
            }
            else
            {
                this.m_targetHeight =
                    Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(this.m_targetPosition, true, 2f);
            }

            // Lifts the pivot 5% of the size plus 10 above the height. For example, a size of 780
            // gives 49 above it.
            this.m_targetPosition.y = this.m_targetHeight + this.m_targetSize * 0.05f + 10f;
            // Uses the tangent of the full vertical field of view. For example, size 780 and
            // height 60 give 780·0.98 = 764.4, which is the distance itself at a 45° field of
            // view.
            distance = this.m_targetSize * Mathf.Max(0f, 1f - this.m_targetHeight / this.m_maxDistance) /
                       Mathf.Tan(0.0174532924f * m_camera.fieldOfView);
            float num5;

            if (this.m_cachedFreeCamera ||
                ToolManager.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.ThemeEditor))
            {
                num5 = this.m_targetAngle.y;
            }
            else
            {
                // Zooming out raises pitch toward top-down. For example, a pitch of 20 at size 780
                // gives 90 - 70·(2500/3280), which is about 36.7.
                num5 = 90f - (90f - this.m_targetAngle.y) *
                       (this.m_maxTiltDistance * 0.5f / (this.m_maxTiltDistance * 0.5f + this.m_targetSize));
            }

            Quaternion rotation2 = Quaternion.AngleAxis(this.m_targetAngle.x, Vector3.up) *
                                   Quaternion.AngleAxis(num5, Vector3.right);

            Vector3 vector6 = this.m_targetPosition + rotation2 * new Vector3(0f, 0f, -distance);
            a = ClampCameraPosition(vector6);
            Vector3 adjustedPosition = (a - vector6);
            // When the eye would cross the ±8640 bound, the pivot is shifted by the same amount.
            // The loop stops once the shift is below 0.01.
            this.m_targetPosition += adjustedPosition;

            if (Vector3.SqrMagnitude(adjustedPosition) < 0.0001f)
            {
                break;
            }
        }

        // The terrain and scenery clearance is measured at the final eye position, not at the
        // pivot.
        this.m_targetPosition.y += CalculateCameraHeightOffset(a, distance);
        this.m_targetPosition = ClampCameraPosition(this.m_targetPosition);
    }

    /// <summary>
    /// Eases the current pose toward the target pose in one of five ways: entering override,
    /// settled in override, leaving override, blending to a new target, or plain damping.
    /// </summary>
    private void UpdateCurrentPosition()
    {
        float tiltAngle;

        if (this.m_cachedFreeCamera ||
            ToolManager.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.ThemeEditor))
        {
            tiltAngle = this.m_targetAngle.y;
        }
        else
        {
            // The current pitch receives this effective tilt, so UpdateTransform uses
            // m_currentAngle.y directly.
            tiltAngle = 90f - (90f - this.m_targetAngle.y) *
                        (this.m_maxTiltDistance * 0.5f / (this.m_maxTiltDistance * 0.5f + this.m_targetSize));
        }

        if (this.m_overrideMode)
        {
            if (this.m_overrideTimer != 1f)
            {
                // Adding deltaTime × 2 completes the blend in 0.5 s, and smoothstep eases both
                // ends.
                this.m_overrideTimer = Mathf.Min(1f, this.m_overrideTimer + Time.deltaTime * 2f);
                float num = this.m_overrideTimer;
                num = 3f * num * num - 2f * num * num * num;
                this.m_currentPosition = Vector3.Lerp(this.m_targetPosition, this.m_overridePos, num);
                this.m_currentSize = Mathf.Lerp(this.m_targetSize, this.m_overrideZoom, num);
                // LerpAngle takes the short way across ±180 degrees of yaw.
                this.m_currentAngle.x = Mathf.LerpAngle(this.m_targetAngle.x, this.m_overrideAngle.x, num);
                this.m_currentAngle.y = Mathf.Lerp(tiltAngle, this.m_overrideAngle.y, num);
                this.m_currentHeight = Mathf.Lerp(this.m_targetHeight, 0f, num);
            }
            else
            {
                // After one second only 1% of the remaining gap to the override pose is left.
                float currentSpeed = Mathf.Pow(0.01f, Time.deltaTime);
                this.m_currentPosition = Vector3.Lerp(this.m_overridePos, this.m_currentPosition, currentSpeed);
                this.m_currentSize = Mathf.Lerp(this.m_overrideZoom, this.m_currentSize, currentSpeed);
                this.m_currentAngle.x =
                    Mathf.LerpAngle(this.m_overrideAngle.x, this.m_currentAngle.x, currentSpeed);
                this.m_currentAngle.y = Mathf.Lerp(this.m_overrideAngle.y, this.m_currentAngle.y, currentSpeed);
                this.m_currentHeight = Mathf.Lerp(0f, this.m_currentHeight, currentSpeed);
            }
        }
        else if (this.m_overrideTimer != 1f)
        {
            this.m_overrideTimer = Mathf.Min(1f, this.m_overrideTimer + Time.deltaTime * 2f);
            float num6 = this.m_overrideTimer;
            num6 = 3f * num6 * num6 - 2f * num6 * num6 * num6;
            this.m_currentPosition = Vector3.Lerp(this.m_overridePos, this.m_targetPosition, num6);
            this.m_currentSize = Mathf.Lerp(this.m_overrideZoom, this.m_targetSize, num6);
            this.m_currentAngle.x = Mathf.LerpAngle(this.m_overrideAngle.x, this.m_targetAngle.x, num6);
            this.m_currentAngle.y = Mathf.Lerp(this.m_overrideAngle.y, tiltAngle, num6);
            this.m_currentHeight = Mathf.Lerp(0f, this.m_targetHeight, num6);
        }
        else if (!this.m_targetInstance.IsEmpty)
        {
            // The blend starts from the snapshot taken in SetTarget, with its tilt recomputed from
            // the cached size.
            if (this.m_targetTimer != 1f)
            {
                float num7;

                if (this.m_cachedFreeCamera ||
                    ToolManager.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.ThemeEditor))
                {
                    num7 = this.m_cachedAngle.y;
                }
                else
                {
                    num7 = 90f - (90f - this.m_cachedAngle.y) *
                           (this.m_maxTiltDistance * 0.5f / (this.m_maxTiltDistance * 0.5f + this.m_cachedSize));
                }

                this.m_targetTimer = Mathf.Min(1f, this.m_targetTimer + Time.deltaTime * 2f);
                float timer = this.m_targetTimer;
                timer = 3f * timer * timer - 2f * timer * timer * timer;
                this.m_currentPosition = Vector3.Lerp(this.m_cachedPosition, this.m_targetPosition, timer);
                this.m_currentSize = Mathf.Lerp(this.m_cachedSize, this.m_targetSize, timer);
                this.m_currentAngle.x = Mathf.LerpAngle(this.m_cachedAngle.x, this.m_targetAngle.x, timer);
                this.m_currentAngle.y = Mathf.Lerp(num7, tiltAngle, timer);
                this.m_currentHeight = Mathf.Lerp(this.m_cachedHeight, this.m_targetHeight, timer);
            }
            else
            {
                // The horizontal position is locked to the target, so a moving target stays
                // centred. Only the height above ground and the size and angles are damped.
                float timer = Mathf.Pow(1E-08f, Time.deltaTime);
                float z = this.m_currentPosition.y - this.m_currentHeight;
                float num9 = this.m_targetPosition.y - this.m_targetHeight;
                z = Mathf.Lerp(num9, z, timer);
                this.m_currentPosition = this.m_targetPosition;
                this.m_currentPosition.y = this.m_targetHeight + z;
                this.m_currentSize = Mathf.Lerp(this.m_targetSize, this.m_currentSize, timer);
                this.m_currentAngle.x = Mathf.LerpAngle(this.m_targetAngle.x, this.m_currentAngle.x, timer);
                this.m_currentAngle.y = Mathf.Lerp(tiltAngle, this.m_currentAngle.y, timer);
                this.m_currentHeight = this.m_targetHeight;
            }
        }
        else
        {
            // 1e-8^dt is about 0.745 at 60 fps, so about a quarter of the gap closes each frame.
            float currentSpeed = Mathf.Pow(1E-08f, Time.deltaTime);
            this.m_currentPosition = Vector3.Lerp(this.m_targetPosition, this.m_currentPosition, currentSpeed);
            this.m_currentSize = Mathf.Lerp(this.m_targetSize, this.m_currentSize, currentSpeed);
            this.m_currentAngle.x = Mathf.LerpAngle(this.m_targetAngle.x, this.m_currentAngle.x, currentSpeed);
            this.m_currentAngle.y = Mathf.Lerp(tiltAngle, this.m_currentAngle.y, currentSpeed);
            this.m_currentHeight = Mathf.Lerp(this.m_targetHeight, this.m_currentHeight, currentSpeed);
        }
    }

    /// <summary>
    /// Places the camera from the current pose, then sets clip planes and shadow ranges, and passes
    /// camera height and shadow distance to RenderManager.
    /// </summary>
    private void UpdateTransform()
    {
        // Clip planes grow with size but never fall below the inspector values. For example, a
        // size of 3000 gives a near plane of 15 and a far plane of 6000.
        this.m_camera.nearClipPlane = Mathf.Max(this.m_originalNearPlane, this.m_currentSize * 0.005f);
        this.m_camera.farClipPlane = Mathf.Max(this.m_originalFarPlane, this.m_currentSize * 2f);
        var distance = this.m_currentSize * Mathf.Max(0f, 1f - this.m_currentHeight / this.m_maxDistance) /
                       Mathf.Tan(0.0174532924f * m_camera.fieldOfView);

        var rotation = Quaternion.AngleAxis(this.m_currentAngle.x, Vector3.up) *
                       Quaternion.AngleAxis(this.m_currentAngle.y, Vector3.right);
        
        
        Vector3 position = this.m_currentPosition + rotation * new Vector3(0f, 0f, -distance);
        // Lifts the eye clear of the terrain and scenery below it before the XZ clamp.
        position.y = position.y + CalculateCameraHeightOffset(position, distance);
        position = CameraController.ClampCameraPosition(position);
        // Shake is scaled by sqrt(distance), so it looks similar at different zooms.
        position = position + this.m_cameraShake * Mathf.Sqrt(distance);
        transform.rotation = rotation;
        transform.position = position;
        // For example, a distance of 1800 with a max of 3000 gives 0.6·5/6 = 0.5. At setting 1
        // that is 400 + 0.5·3600 = 2200.
        float t = Mathf.Clamp01(distance / this.m_maxDistance * 5f / 6f);

        var zoom = 1f;
        // Setting values outside 0 to 3 keep a multiplier of 1.
        if (this.m_ShadowsDistance.value == 0)
        {
            zoom = 0.7f;
        }
        else if (this.m_ShadowsDistance.value == 1)
        {
            zoom = 1f;
        }
        else if (this.m_ShadowsDistance.value == 2)
        {
            zoom = 2;
        }
        else if (this.m_ShadowsDistance.value == 3)
        {
            zoom = 4;
        }

        t = Mathf.Lerp(this.m_minShadowDistance * zoom, this.m_maxShadowDistance * zoom, t);
        QualitySettings.shadowDistance = t;
        
        // Uses the vertical component of the distance, but never less than 0.16874999 times the
        // distance.
        Singleton<RenderManager>.instance.CameraHeight = Mathf.Max(distance * Mathf.Sin(this.m_currentAngle.y * 0.0174532924f), distance * 0.16874999f);
        if (this.m_ShadowsQuality.value == 0)
        {
            Singleton<RenderManager>.instance.ShadowDistance = 0f;
        }
        else
        {
            Singleton<RenderManager>.instance.ShadowDistance = 200f;
        }
    }

    /// <summary>
    /// Returns how far to raise worldPos so that it clears terrain, water and, outside the asset
    /// editor, scenery. A soft curve keeps extra clearance that grows as the point nears the
    /// ground.
    /// </summary>
    public static float CalculateCameraHeightOffset(Vector3 worldPos, float distance)
    {
        float y = Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(worldPos, true, 2f);
        float num = y - worldPos.y;
        distance *= 0.45f;
        num = Mathf.Max(num, -distance);
        // With a distance of 200, the scaled value is 90. A point on the ground is lifted 33.75,
        // and a point 90 or more above the ground is lifted only about 1.24.
        num = num + distance * 0.375f * Mathf.Pow(1f + 1f / distance, -num);
        y = worldPos.y + Mathf.Max(0f, num);
        ItemClass.Availability mode = ToolManager.instance.m_properties.m_mode;

        // The map editor also samples marker buildings, and the asset editor skips scenery
        // entirely.
        if ((mode & ItemClass.Availability.AssetEditor) == ItemClass.Availability.None)
        {
            ItemClass.Layer layers = ItemClass.Layer.Default;

            if ((mode & ItemClass.Availability.MapEditor) != ItemClass.Availability.None)
            {
                layers |= ItemClass.Layer.Markers;
            }

            // Samples 5 below the point and adds 5 to each result, keeping at least 5 of clearance
            // above scenery. The later y += 5 undoes the shift before the return.
            worldPos.y -= 5f;
            y = Mathf.Max(y,
                Singleton<BuildingManager>.instance.SampleSmoothHeight(worldPos, layers) + 5f);
            y = Mathf.Max(y, Singleton<NetManager>.instance.SampleSmoothHeight(worldPos) + 5f);
            y = Mathf.Max(y, Singleton<PropManager>.instance.SampleSmoothHeight(worldPos) + 5f);
            y = Mathf.Max(y, Singleton<TreeManager>.instance.SampleSmoothHeight(worldPos) + 5f);
            worldPos.y += 5f;
        }

        return y - worldPos.y;
    }

    /// <summary>
    /// Clamps only X and Z to ±8640 and leaves height untouched.
    /// </summary>
    public static Vector3 ClampCameraPosition(Vector3 position)
    {
        var num = 8640f;

        if (position.x < -num)
        {
            position.x = -num;
        }

        if (position.x > num)
        {
            position.x = num;
        }

        if (position.z < -num)
        {
            position.z = -num;
        }

        if (position.z > num)
        {
            position.z = num;
        }

        return position;
    }

    /// <summary>
    /// While Tab is held, the current IMGUI mouse or key event is marked used and true is returned.
    /// </summary>
    public bool DiscardEvents()
    {
        if (Input.GetKey(KeyCode.Tab))
        {
            Event current = Event.current;

            if (current.isMouse || current.isKey)
            {
                current.Use();
            }

            return true;
        }

        return false;
    }
}
