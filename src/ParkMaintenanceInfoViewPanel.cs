/*
 * Park maintenance info view: on start it places the parks overview panel beside itself, a handler
 * opens that overview, and UpdatePanel does a one-time colouring of the legend after loading has
 * finished. The coverage gradient takes its end colours from the coverage manager's bad and good
 * coverage colours. The condition gradient and the two swatches take theirs from entry 33 of the
 * info mode properties.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.UI;
using UnityEngine;

public class ParkMaintenanceInfoViewPanel : InfoViewPanel
{
		private bool m_initialized;

		public ParkMaintenanceInfoViewPanel()
		{
		}

		protected override void Start()
		{
				base.Start();
				ParksOverviewPanel next = UIView.library.Get<ParksOverviewPanel>("ParksOverviewPanel");
				if (next != null) {
						// The overview's position is this panel's absolute position shifted right
						// by its width. A panel at x 100 with width 300 places the overview at x
						// 400, at the same height.
						next.SetPosition(this.component.absolutePosition + new Vector3(this.component.size.x, 0f, 0f));
				}
		}

		public void OnOpenParksOverviewPanel()
		{
				UIView.library.Show<ParksOverviewPanel>("ParksOverviewPanel");
		}

		protected override void UpdatePanel()
		{
				if (!this.m_initialized) {
						if (Singleton<LoadingManager>.exists) {
								// Returning before the flag is set makes the setup retry on every
								// update until loading completes. Without a loading manager, the
								// flag is set with nothing coloured.
								if (!Singleton<LoadingManager>.instance.m_loadingComplete) {
										return;
								}
								UITextureSprite uITextureSprite = base.Find<UITextureSprite>("CoverageGradient");
								UITextureSprite uITextureSprite2 = base.Find<UITextureSprite>("ConditionGradient");
								if (Singleton<CoverageManager>.exists) {
										uITextureSprite.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
										uITextureSprite.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);
										uITextureSprite2.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[33].m_negativeColor);
										uITextureSprite2.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[33].m_targetColor);
								}
								UISprite uISprite = base.Find<UISprite>("ColorActive");
								UISprite uISprite2 = base.Find<UISprite>("ColorInactive");
								uISprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[33].m_activeColor;
								uISprite2.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[33].m_inactiveColor;
						}
						this.m_initialized = true;
				}
		}
}
