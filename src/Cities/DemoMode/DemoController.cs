/*
 * Switches between normal play and an attract mode that starts after a period without input.
 * Update accumulates idle time and stops the demo on any key or mouse input. NotifyDemoModeChanged
 * performs both transitions: starting hands the view from the player's CameraController to a
 * DemoCameraController, swaps anti-aliasing and runs the script's StartDemo coroutine, while
 * stopping reverses those steps. A level load also stops the demo, and the script receives this
 * controller at OnEnable.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.CinematicEffects;

namespace Cities.DemoMode
{
    public class DemoController : MonoBehaviour
    {
        public ScriptableDemo m_DemoScript;
        /// <summary>
        /// Seconds without input before the demo starts.
        /// </summary>
        public float m_TimeToDemo = 5f;
        
        /// <summary>
        /// Idle seconds so far; reset whenever a transition is requested while the demo is off, and
        /// again on stop.
        /// </summary>
        private float m_ToDemoTime;

        private bool m_DemoModeOn;

        private FadeEffect m_FadeEffect;
        private CameraController m_CameraController;

        private DemoCameraController m_DemoCameraController;

        private Camera m_Camera;

        private SMAA m_SMAA = null;
        private TemporalAntiAliasing m_TAA = null;

        public FadeEffect fadeEffect
        {
            get
            {
                return m_FadeEffect;
            }
        }

        public DemoCameraController cameraController
        {
            get
            {
                return m_DemoCameraController;
            }
        }

        public bool isRunning
        {
            get
            {
                return m_DemoModeOn;
            }
        }

        #region Unity

        private void OnEnable()
        {
            // Without a script there is nothing to play, so the component turns itself off.
            if (m_DemoScript == null)
            {
                this.enabled = false;
                return;
            }

            m_SMAA = GetComponent<SMAA>();
            m_TAA = GetComponent<TemporalAntiAliasing>();

            m_Camera = GetComponent<Camera>();
            m_FadeEffect = GetComponent<FadeEffect>();
            m_CameraController = GetComponent<CameraController>();
            m_DemoCameraController = GetComponent<DemoCameraController>();

            // The demo camera is created if needed and stays disabled until a demo starts, so it
            // does not move the view during normal play.
            if (m_DemoCameraController == null)
            {
                m_DemoCameraController = gameObject.AddComponent<DemoCameraController>();
            }
            m_DemoCameraController.enabled = false;

            m_DemoScript.Initialize(this);
            LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
        }

        private void OnDisable()
        {
            StopAllCoroutines();
            // Removes the demo camera on disable; OnEnable adds a new one when none is found.
            GameObject.Destroy(m_DemoCameraController);
            LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
        }

        private void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
        {
            NotifyDemoModeChanged(false);
        }

        public void StopDemo()
        {
            NotifyDemoModeChanged(false);
        }

        public void Update()
        {
            // No idle counting or input handling until a level has finished loading.
            if (!LoadingManager.instance.m_loadingComplete)
            {
                return;
            }

            if (Input.anyKey || Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0 || Input.GetAxis("Mouse ScrollWheel") != 0)
            {
                // Stop demo mode.
                NotifyDemoModeChanged(false);
            }

            m_ToDemoTime += Time.deltaTime;
            // Example: with the default 5 seconds the demo starts on the first frame after more
            // than 5 seconds without input; while it runs, further calls with true change nothing.
            if (m_ToDemoTime > m_TimeToDemo)
            {
                // Start demo mode.
                NotifyDemoModeChanged(true);
            }
        }

        #endregion

        private void NotifyDemoModeChanged(bool on)
        {
            // Any request while idle restarts the countdown, so each input pushes the start back.
            if (!m_DemoModeOn)
            {
                m_ToDemoTime = 0;
            }

            if (on && !m_DemoModeOn)
            {
                // Start demo mode.
                m_DemoModeOn = true;

                ToolsModifierControl.SetTool<CameraTool>();

                m_DemoCameraController.SetTarget(InstanceID.Empty);

                m_CameraController.enabled = false;

                // Zero size makes the demo camera start from the player camera's position and
                // facing, offset only by its distanceFromTarget.
                m_DemoCameraController.SetLookup(m_CameraController.transform.position, m_CameraController.transform.rotation, Vector3.zero);
                m_DemoCameraController.enabled = true;

                // Override camera settings.
                m_Camera.rect = new Rect(0,0,1,1);
                m_Camera.nearClipPlane = 2;
                m_Camera.farClipPlane = 24000;

                m_SMAA.enabled = false;
                m_TAA.enabled = true;

                StartCoroutine(m_DemoScript.StartDemo());

                UIView.library.Hide("PauseMenu");

                // The unpause and normal speed are queued as a simulation action rather than set
                // from this frame.
                SimulationManager.instance.AddAction(delegate()
                {
                    SimulationManager.instance.ForcedSimulationPaused = false;
                    SimulationManager.instance.SelectedSimulationSpeed = 1;
                });
            }
            else if (!on && m_DemoModeOn)
            {
                // Stop demo mode.
                m_SMAA.enabled = true;
                m_TAA.enabled = false;

                m_DemoCameraController.SetTarget(InstanceID.Empty);

                UIView.library.Hide("StatisticsPanel");

                // Ends the demo script coroutine along with any others started here.
                StopAllCoroutines();

                m_DemoModeOn = false;

                m_DemoCameraController.ShowUI(true);

                m_CameraController.enabled = true;

                // Orbit and scroll flags persist on the disabled camera, so they are cleared here
                // or the next demo would resume their motion.
                m_DemoCameraController.StopOrbit();
                m_DemoCameraController.StopScroll();
                m_DemoCameraController.enabled = false;

                m_ToDemoTime = 0;

                m_FadeEffect.enabled = false;

                ToolsModifierControl.SetTool<DefaultTool>();
            }
        }
    }
}
