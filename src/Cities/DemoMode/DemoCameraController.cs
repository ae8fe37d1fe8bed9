/*
 * Drives a scripted camera that looks at a point from a stored yaw, pitch and distance, and
 * rebuilds its transform from those values whenever they change. SetLookup and SetTarget fill in
 * the look point, angles and distance. Orbit and Scroll arm per-frame motion that Update
 * integrates before calling UpdateLookup. LateUpdate replaces that view with a trailing one
 * whenever a vehicle is targeted and neither orbit nor scroll is active. Depth of field is set
 * with each lookup, ShowUI toggles the interface and world overlays together, and Awake takes the
 * Camera and DepthOfField from the same GameObject.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using UnityStandardAssets.ImageEffects;

namespace Cities.DemoMode
{
    public class DemoCameraController : MonoBehaviour
    {
        private DepthOfField m_DepthOfField;

        /// <summary>
        /// Instance being followed, or empty when none; LateUpdate and ChangeTarget both read it.
        /// </summary>
        private InstanceID m_targetInstance;

        private Camera m_Camera;

        /// <summary>
        /// Degrees per second added to m_Angle.x (yaw) and m_Angle.y (pitch) while orbiting.
        /// </summary>
        private Vector2 m_OrbitSpeed;
        private bool m_IsOrbitting;

        private bool m_IsScrolling;
        private Vector3 m_ScrollDirection;
        private float m_ScrollSpeed;

        /// <summary>
        /// Working distance used by UpdateLookup: the base distance plus the target's size
        /// magnitude, reduced over time by m_ZoomSpeed while orbiting.
        /// </summary>
        private float m_DistanceToTarget;

        /// <summary>
        /// Units per second subtracted from m_DistanceToTarget, so a positive value moves the
        /// camera toward the look point.
        /// </summary>
        private float m_ZoomSpeed;

        /// <summary>
        /// x holds yaw and y holds pitch, in degrees; SetLookup takes them from the rotation's
        /// Euler y and x angles in that order.
        /// </summary>
        public Vector2 m_Angle;
        /// <summary>
        /// Point the camera looks at; the camera itself sits behind it along the view direction.
        /// </summary>
        public Vector3 m_Position;

        /// <summary>
        /// Base distance set through distanceFromTarget; SetLookup adds the target's size on top of
        /// it.
        /// </summary>
        public float m_DistanceFromTarget;

        /// <summary>
        /// Height added to a tracked vehicle's position and pitch in degrees of the trailing view,
        /// both used only by LateUpdate.
        /// </summary>
        public float m_TrainYOffset = 4;
        public float m_TrainViewAngle = 12f;

        public float distanceFromTarget
        {
            get
            {
                return this.m_DistanceFromTarget;
            }
            set
            {
                // Setting both fields lets a new distance take effect at the next UpdateLookup
                // even without a new SetLookup call.
                this.m_DistanceToTarget = this.m_DistanceFromTarget = value;
            }
        }

        /// <summary>
        /// Follows id and frames it at pitch angleX and yaw angleY, with its position raised by
        /// YOffset; if InstanceManager does not follow it, any current target is dropped instead,
        /// which is how ClearTarget works.
        /// </summary>
        public void SetTarget(InstanceID id, float angleX = 45f, float angleY = 45f, float YOffset = 0)
        {
            // Try to follow an instance.
            if (Singleton<InstanceManager>.instance.FollowInstance(id))
            {
                m_targetInstance = id;

                Vector3 position;
                Quaternion rotation;
                Vector3 size;

                // Set the look direction.
                if (InstanceManager.GetPosition(id, out position, out rotation, out size))
                {
                    Quaternion lookupRot = Quaternion.Euler(new Vector3(angleX, angleY, 0));

                    position.y += YOffset;

                    // The instance's size is passed on so that larger objects are viewed from
                    // further away.
                    SetLookup(position, lookupRot, size);
                }
            }

            // Stop following an instance.
            else if (!m_targetInstance.IsEmpty)
            {
                m_targetInstance = InstanceID.Empty;
            }
        }

        public void ClearTarget()
        {
            SetTarget(InstanceID.Empty);
        }

        /// <summary>
        /// Subscribed to InstanceManager.m_instanceChanged while enabled, so the camera keeps
        /// following a target whose id gets replaced; changes to other ids are ignored.
        /// </summary>
        public void ChangeTarget(InstanceID oldID, InstanceID newID)
        {
            // If the target was changed, update the instance.
            if (!m_targetInstance.IsEmpty && m_targetInstance == oldID)
            {
                SetTarget(newID);
            }
        }

        /// <summary>
        /// Hides or shows the interface along with notifications, borders, district names, prop and
        /// disaster markers and road names; the tutorial guide is disabled while everything is
        /// hidden.
        /// </summary>
        public void ShowUI(bool show)
        {
            // Hide road names the dirty way.
            UIView.Show(show);

            NotificationManager.instance.NotificationsVisible = show;
            GameAreaManager.instance.BordersVisible = show;
            DistrictManager.instance.NamesVisible = show;
            PropManager.instance.MarkersVisible = show;
            GuideManager.instance.TutorialDisabled = !show;
            DisasterManager.instance.MarkersVisible = show;
            NetManager.instance.RoadNamesVisible = show;
        }

        #region Unity

        private void Awake()
        {
            this.m_Camera = this.GetComponent<Camera>();
            this.m_DepthOfField = this.GetComponent<DepthOfField>();
        }

        private void Update()
        {
            // The transform is only rebuilt when orbiting or scrolling changed the stored values
            // this frame.
            bool changed = false;

            // Orbits the camera around the target.
            if (m_IsOrbitting)
            {
                m_Angle.y += Time.deltaTime * m_OrbitSpeed.y;
                m_Angle.x += Time.deltaTime * m_OrbitSpeed.x;

                m_DistanceToTarget -= Time.deltaTime * m_ZoomSpeed;

                changed = true;
            }

            if (m_IsScrolling)
            {
                // Moves the look point rather than the camera, so an active orbit keeps circling
                // the moving point.
                m_Position += Time.deltaTime * m_ScrollDirection * m_ScrollSpeed;

                changed = true;
            }

            if (changed)
            {
                UpdateLookup();
            }
        }

        // Updates the camera position.
        private void LateUpdate()
        {
            // Runs after Update, so for a tracked vehicle this view replaces the one Update
            // produced; targets that are not vehicles are framed once by SetTarget and then left
            // still.
            Vector3 position;
            Quaternion rotation;
            Vector3 size;

            // Target tracking.
            if (!m_IsOrbitting &&
                !m_IsScrolling &&
                m_targetInstance.Vehicle != 0 &&
                InstanceManager.GetPosition(m_targetInstance, out position, out rotation, out size))
            {
                // Cheap third person camera.
                Quaternion lookupRot = Quaternion.Euler(new Vector3(m_TrainViewAngle, rotation.eulerAngles.y, 0));

                // Example: with the defaults the camera looks 12 degrees down along the vehicle's
                // heading at a point 4 units above it.
                position.y += m_TrainYOffset;

                SetLookup(position, lookupRot, size);

                // This is sloppy.
                m_DepthOfField.focalSize = 0.42f;
                // SetLookup has just reset depth of field to its defaults, so these values are
                // reapplied every frame while the focal length stays at the distance SetLookup
                // computed.
                m_DepthOfField.aperture = 3.2f;
                m_DepthOfField.maxBlurSize = 2f;
            }
        }

        public void EnableDOF(bool enable)
        {
            m_DepthOfField.enabled = enable;
        }

        public void SetDOFSettings(float focalLength, float focalSize, float aperture, float maxBlurSize)
        {
            m_DepthOfField.focalLength = focalLength;
            m_DepthOfField.focalSize = focalSize;
            m_DepthOfField.aperture = aperture;
            m_DepthOfField.maxBlurSize = maxBlurSize;
        }

        private void OnEnable()
        {
            // Each enabled period starts with no working distance; m_DistanceFromTarget keeps its
            // value.
            m_DistanceToTarget = 0;

            Singleton<InstanceManager>.instance.m_instanceChanged += ChangeTarget;
        }

        private void OnDisable()
        {
            Singleton<InstanceManager>.instance.m_instanceChanged -= ChangeTarget;
        }

        #endregion

        private void SetPositionRotation(Vector3 position, Quaternion rotation)
        {
            this.transform.rotation = rotation;
            this.transform.position = position;
        }

        /// <summary>
        /// Setup the position and rotation couple for my homemade lookup method.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        public void SetLookup(Vector3 position, Quaternion rotation, Vector3 size)
        {
            // Any roll in the rotation is dropped, since only yaw and pitch are stored.
            m_Angle = new Vector2(rotation.eulerAngles.y, rotation.eulerAngles.x);

            // Take the size into account with the distance from it.
            this.m_DistanceToTarget = this.m_DistanceFromTarget + size.magnitude;

            m_Position = position;

            // Focuses at the working distance with fixed size, aperture and blur; callers that
            // want other settings call SetDOFSettings afterward.
            this.SetDOFSettings(m_DistanceToTarget, 0.7f, 11.5f, 4f);

            UpdateLookup();
        }

        /// <summary>
        /// Update camera position.
        /// </summary>
        private void UpdateLookup()
        {
            // Example: with a 60 degree field of view tan is about 1.73, so a working distance of
            // 20 places the camera about 11.5 units from the look point; a distance of 0 puts it
            // on the point.
            float distance = m_DistanceToTarget / Mathf.Tan(Mathf.Deg2Rad * m_Camera.fieldOfView);

            // Build a camrea rotation matrix.
            Quaternion mx = Quaternion.AngleAxis(m_Angle.x, Vector3.up) * Quaternion.AngleAxis(m_Angle.y, Vector3.right);

            // Yaw about world up is applied after pitch about the local right axis, and the camera
            // is pushed back along the rotated negative z axis so it faces m_Position.
            Vector3 pos = m_Position + mx * new Vector3(0, 0, -distance);

            this.SetPositionRotation(pos, mx);
        }

        /// <summary>
        /// Starts or retunes the orbit; the speeds are in degrees and units per second and stay in
        /// effect until StopOrbit.
        /// </summary>
        public void Orbit(float xAngleSpeed, float yAngleSpeed, float zoomSpeed)
        {
            m_IsOrbitting = true;
            m_OrbitSpeed = new Vector2(xAngleSpeed, yAngleSpeed);
            m_ZoomSpeed = zoomSpeed;
        }

        public void StopOrbit()
        {
            m_IsOrbitting = false;
        }

        /// <summary>
        /// direction is scaled by speed, so a unit vector gives a speed in units per second.
        /// </summary>
        public void Scroll(Vector3 direction, float speed)
        {
            m_ScrollDirection = direction;
            m_ScrollSpeed = speed;

            m_IsScrolling = true;
        }

        public void StopScroll()
        {
            m_IsScrolling = false;
        }
    }

}
