/*
 * Keeps one persistent loader that loads a save game and reloads it on a fixed interval, moving
 * through a list of environments in turn. Update counts play time once loading completes, shows a
 * 15 second countdown before the interval ends, then stops the running demo and loads the next
 * map. OnLevelLoaded resets the count after each load, and the Winter environment uses its own
 * save name.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.Packaging;

namespace Cities.DemoMode
{
    public class DemoModeLoader : MonoBehaviour
    {
        /// <summary>
        /// Set by the first loader to wake; later copies destroy themselves.
        /// </summary>
        public static DemoModeLoader instance;

        public string m_SaveGameName;
        public string m_WinterSaveGameName;
        /// <summary>
        /// Seconds of play per map before the next load.
        /// </summary>
        public float m_PlayTimeInterval = 300;

        private bool m_CounterStarted = false;

        private int m_CurrentEnv = 0;
        /// <summary>
        /// Used in order by LoadMap, wrapping from the last entry back to the first.
        /// </summary>
        private string[] m_AvailableEnvs = new[]
        {
            "Tropical",
            "North",
            "Winter",
            "Sunny"
        };

        private float m_CurrentPlayTime;

        /// <summary>
        /// Looked up through the main camera's tag on each access.
        /// </summary>
        private DemoController controller
        {
            get
            {
                var main = GameObject.FindGameObjectWithTag("MainCamera");
                return main.GetComponent<DemoController>();
            }
        }

        #region Unity

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                GameObject.DontDestroyOnLoad(this.gameObject);
                
                this.LoadMap();
            }
            else
            {
                this.enabled = false;
                GameObject.Destroy(this.gameObject);
            }
        }

        public void Restart()
        {
            this.LoadMap();
        }

        private void OnEnable()
        {
            LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
        }

        private void OnDisable()
        {
            LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
        }

        private void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
        {
            this.m_CurrentPlayTime = 0;
        }

        private void Update()
        {
            if (LoadingManager.instance.m_loadingComplete)
            {
                this.m_CurrentPlayTime += Time.deltaTime;

                // Example: with the default 300 seconds the countdown starts past 285 seconds and
                // the map reloads past 300; the flag keeps the countdown from restarting every
                // frame.
                if (this.m_CurrentPlayTime > m_PlayTimeInterval - 15f && !m_CounterStarted)
                {
                    this.m_CounterStarted = true;
                    LoadSaveStatus.activeTask = new AsyncCounterWrapper((float)15);
                }

                if (this.m_CurrentPlayTime > m_PlayTimeInterval)
                {
                    // The demo is stopped before the next load begins.
                    controller.StopDemo();
                    this.m_CurrentPlayTime = 0;
                    this.m_CounterStarted = false;
                    this.LoadMap();
                }
            }
        }

        #endregion

        private void LoadMap()
        {
            // Skipped while a load is already in progress, and the environment index then does not
            // advance.
            if (!LoadingManager.instance.m_currentlyLoading)
            {
                var env = m_AvailableEnvs[m_CurrentEnv];
                Debug.Log("LoadMap starting " + m_SaveGameName + " with " + env);

                var asset = PackageManager.FindAssetByName(env == "Winter" ? this.m_WinterSaveGameName : this.m_SaveGameName);

                SimulationMetaData simulationMetaData = new SimulationMetaData();
                simulationMetaData.m_environment = env;
                simulationMetaData.m_updateMode = SimulationManager.UpdateMode.LoadGame;
                simulationMetaData.m_disableAchievements = SimulationMetaData.MetaBool.True;

                // Advanced before loading, so the next call picks the following environment; after
                // "Sunny" it returns to "Tropical".
                m_CurrentEnv = (m_CurrentEnv + 1) % m_AvailableEnvs.Length;

                LoadingManager.instance.LoadLevel(asset, "DemoMode", "InGame", simulationMetaData, false);
            }
        }
    }
}
