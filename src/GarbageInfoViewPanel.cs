/*
 * Shows landfill and incinerator figures on an info panel. Start looks up the labels and meters by
 * name, and each UpdatePanel call reads four garbage figures from district slot 0 into those
 * controls. The first UpdatePanel call after loading finishes also colors the legend sprites and
 * gradient materials from InfoManager and CoverageManager properties. The m_initialized flag keeps
 * this setup to a single run. While loading is still in progress, UpdatePanel returns without
 * touching anything.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class GarbageInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		this.m_LandfillCapacity = base.Find<UILabel>("LandfillCapacity");
		this.m_LandfillStorage = base.Find<UILabel>("LandfillStorage");
		this.m_IncineratorCapacity = base.Find<UILabel>("IncineratorCapacity");
		this.m_GarbageProduction = base.Find<UILabel>("GarbageProduction");
		this.m_LandfillUsage = base.Find<UILabel>("LandfillUsage");
		this.m_LandfillMeter = base.Find<UISlider>("LandfillMeter");
		this.m_IncineratorMeter = base.Find<UISlider>("IncineratorMeter");
	}

	/// <summary>
	/// Tints a sprite with the given color but keeps the sprite's own opacity as alpha. With
	/// opacity 0.5 and an opaque color, the result has alpha 0.5.
	/// </summary>
	private void SetSpriteColor(UISlicedSprite sprite, Color col)
	{
		col.a = sprite.opacity;
		sprite.color = col;
	}

	protected override void UpdatePanel()
	{
		// The one-time setup waits until LoadingManager reports loading complete, and until then
		// this return also skips the figure update below. If no LoadingManager exists, the flag is
		// still set and the colors are never applied.
		if (!this.m_initialized)
		{
			if (Singleton<LoadingManager>.exists)
			{
				if (!Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					return;
				}
				UISlicedSprite landfillSprite = base.Find<UISlicedSprite>("LandfillSprite");
				UISlicedSprite incineratorSprite = base.Find<UISlicedSprite>("IncineratorSprite");
				UISprite activeColor = base.Find<UISprite>("ColorActive");
				UISprite inactiveColor = base.Find<UISprite>("ColorInactive");
				UITextureSprite rateGradient = base.Find<UITextureSprite>("RateGradient");
				UITextureSprite coverageGradient = base.Find<UITextureSprite>("CoverageGradient");
				UITextureSprite landfillGradient = base.Find<UITextureSprite>("LandfillGradient");
				if (Singleton<InfoManager>.exists)
				{
					activeColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[16].m_activeColor;
					inactiveColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[16].m_inactiveColor;
					// Both building sprites take the active color read back from the swatch just
					// assigned, so this must follow that assignment.
					this.SetSpriteColor(landfillSprite, activeColor.color);
					this.SetSpriteColor(incineratorSprite, activeColor.color);
					rateGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[16].m_targetColor);
					rateGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[16].m_negativeColor);
					landfillGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[16].m_targetColor);
					landfillGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[16].m_negativeColor);
				}
				if (Singleton<CoverageManager>.exists)
				{
					coverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
					coverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);
				}
			}
			this.m_initialized = true;
		}
		// The figures default to zero, so the controls are still written when no DistrictManager
		// exists.
		int garbageCapacity = 0;
		int garbageAmount = 0;
		int incinerationCapacity = 0;
		int garbageAccumulation = 0;
		if (Singleton<DistrictManager>.exists)
		{
			garbageCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetGarbageCapacity();
			garbageAmount = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetGarbageAmount();
			incinerationCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetIncinerationCapacity();
			garbageAccumulation = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetGarbageAccumulation();
		}
		// A zero capacity would make the float division yield NaN or Infinity, so the meter is
		// pinned to 0 instead. With 300 stored and 1200 capacity, the meter gets 300 / 1200 * 100
		// = 25. The float casts keep this from truncating to 0.
		if (garbageCapacity > 0)
		{
			this.m_LandfillMeter.value = (float)garbageAmount / (float)garbageCapacity * 100f;
		}
		else
		{
			this.m_LandfillMeter.value = 0f;
		}
		this.m_IncineratorMeter.value = (float)base.GetPercentage(incinerationCapacity, garbageAccumulation);
		// The text reads the meter's value back, so the label and the meter show the same number.
		this.m_LandfillUsage.text = Locale.Get("INFO_GARBAGE_LANDFILL") + " - " + this.m_LandfillMeter.value + "%";
		this.m_LandfillCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_GARBAGE_LANDFILLCAPACITY"), garbageCapacity);
		this.m_LandfillStorage.text = StringUtils.SafeFormat(Locale.Get("INFO_GARBAGE_LANDFILLSTORAGE"), garbageAmount);
		this.m_IncineratorCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_GARBAGE_INCINERATORCAPACITY"), incinerationCapacity);
		this.m_GarbageProduction.text = StringUtils.SafeFormat(Locale.Get("INFO_GARBAGE_GARBAGEPRODUCTION"), garbageAccumulation);
	}

	private UILabel m_LandfillUsage;

	private UISlider m_LandfillMeter;

	private UISlider m_IncineratorMeter;

	private UILabel m_LandfillCapacity;

	private UILabel m_LandfillStorage;

	private UILabel m_IncineratorCapacity;

	private UILabel m_GarbageProduction;

	private bool m_initialized;
}
