/*
 * Holds disaster assets and a table of disaster names with random probabilities, and registers
 * itself with DisasterManager during loading. In play mode, Awake queues a loading action. That
 * action first overwrites table entries with the current map theme's settings, matched by name,
 * and then passes this instance to DisasterManager. OnDestroy removes it from the manager again.
 * In edit mode both hooks do nothing.
 */
using ColossalFramework;
using System;
using System.Collections.Generic;
using UnityEngine;

	[ExecuteInEditMode]
	public class DisasterProperties : MonoBehaviour {
		public Material m_markerMaterial;
		public EffectInfo m_mediumExplosion;
		public ManualMilestone m_safeDestructionMilestone;
		public Texture2D m_targetTexture;
		public AudioClip m_targetAcceptSound;
		public DisasterSettings[] m_disasterSettings;

		protected virtual void Awake() {
			if (Application.isPlaying) {
				LoadingManager.instance.QueueLoadingAction(InitializeProperties());
			}
		}

		protected virtual void OnDestroy() {
			if (Application.isPlaying) {
				LoadingManager.instance.m_loadingProfilerMain.BeginLoading("DisasterProperties");
				DisasterManager.instance.DestroyProperties(this);
				LoadingManager.instance.m_loadingProfilerMain.EndLoading();
			}
		}

		private void OverrideFromMapTheme() {
			MapThemeMetaData mapTheme = SimulationManager.instance.m_metaData.m_MapThemeMetaData;
			if (mapTheme != null) {
				DisasterSettings[] settings = mapTheme.disasterSettings;
				if (settings != null) {
					foreach (DisasterSettings setting in settings) {
						ApplySettings(setting);
					}
				}
			}
		}

		/// <summary>
		/// Only the first entry with the same name is replaced, and a name with no match is
		/// dropped, so a theme can retune existing disasters but cannot add new ones.
		/// </summary>
		private void ApplySettings(DisasterProperties.DisasterSettings s) {
			var name = s.m_disasterName;
			for (int i = 0; i < m_disasterSettings.Length; i++) {
				if (m_disasterSettings[i].m_disasterName == name) {
					m_disasterSettings[i] = s;
					break;
				}
			}
		}

		[Serializable]
		public struct DisasterSettings {
			public string m_disasterName;
			public int m_randomProbability;
		}

		System.Collections.IEnumerator InitializeProperties() {
			LoadingManager.instance.m_loadingProfilerMain.BeginLoading("DisasterProperties");
			// Runs before the manager receives this instance, so the manager gets the
			// theme-adjusted table.
			OverrideFromMapTheme();
			DisasterManager.instance.InitializeProperties(this);
			LoadingManager.instance.m_loadingProfilerMain.EndLoading();
			yield return 0;
		}
	}
