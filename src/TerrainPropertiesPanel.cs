/*
 * Keeps the terrain properties in Singleton<TerrainManager>.instance.m_properties in step with a
 * panel of texture sprites, sliders, text fields and checkboxes. Edits made in the panel are
 * written back to those properties, and InitializeShaderProperties is then called so the terrain
 * shader picks them up. On each level load, OnLevelLoaded first calls UnBindActions, which also
 * looks up every control by name. It then copies the game's current values into the controls and
 * into m_Defaults, and only then calls BindActions, so that filling the controls writes nothing
 * back. Tiling is stored linearly in the properties but nonlinearly on the sliders, and each
 * slider and its text field keep each other updated. Picked diffuse textures are compressed, and
 * the cliff and sand normal maps are merged into one texture, on a worker task; the result is
 * applied on the main-thread dispatcher while the affected sprites' click handlers are detached.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using System;
using UnityEngine;

/// <summary>
/// The panel's own UIComponent is reached through component and base.Find. All terrain state it
/// edits lives in the TerrainManager properties. The panel itself keeps only control references,
/// the defaults snapshot and display settings.
/// </summary>
public class TerrainPropertiesPanel : UICustomControl {

	/// <summary>
	/// Tint put on a texture sprite's row when the pointer leaves the sprite; OnUnhoverTexture
	/// applies it.
	/// </summary>
	public Color32 m_NormalColor;

	/// <summary>
	/// Tint put on a texture sprite's row while the pointer is over the sprite; OnHoverTexture
	/// applies it.
	/// </summary>
	public Color32 m_HoverColor;

	/// <summary>
	/// Snapshot of the game's terrain values, taken in OnLevelLoaded under string keys such as
	/// "grassTex" and "grassTiling". The Reset methods read it back with Get&lt;T&gt;, so each key
	/// and the type read must match the Store call. OnEnable recreates it empty, so the Reset
	/// methods depend on a level load having filled it.
	/// </summary>
	private ValueStorage m_Defaults;

	/// <summary>
	/// Preview sprites for the eight diffuse textures. BindActions wires each sprite's
	/// eventTextureChanged to its OnAssignDiffuse handler, so assigning a sprite's texture also
	/// updates the terrain. UnBindActions and BindActions reassign these fields by name lookup.
	/// </summary>
	private UITextureSprite m_DiffuseGrass;

	private UITextureSprite m_DiffuseRuined;

	private UITextureSprite m_DiffusePavement;

	private UITextureSprite m_DiffuseGravel;

	private UITextureSprite m_DiffuseCliff;

	private UITextureSprite m_DiffuseSand;

	private UITextureSprite m_DiffuseOil;

	private UITextureSprite m_DiffuseOre;

	/// <summary>
	/// Diffuse tiling sliders. Each value is the nonlinearized form of the linear tiling kept in
	/// the terrain properties, converted with ThemeEditorMainToolbar.TilingNonlinearize and
	/// TilingLinearize.
	/// </summary>
	private UISlider m_DiffuseTilingGrass;

	private UISlider m_DiffuseTilingRuined;

	private UISlider m_DiffuseTilingPavement;

	private UISlider m_DiffuseTilingGravel;

	private UISlider m_DiffuseTilingCliff;

	private UISlider m_DiffuseTilingSand;

	private UISlider m_DiffuseTilingOil;

	private UISlider m_DiffuseTilingOre;

	/// <summary>
	/// Text fields that show and accept the linear tiling of each diffuse layer, formatted with
	/// m_Tilingformat. Each is paired with the slider of the same layer.
	/// </summary>
	private UITextField m_DiffuseTilingGrassValue;

	private UITextField m_DiffuseTilingRuinedValue;

	private UITextField m_DiffuseTilingPavementValue;

	private UITextField m_DiffuseTilingGravelValue;

	private UITextField m_DiffuseTilingCliffValue;

	private UITextField m_DiffuseTilingSandValue;

	private UITextField m_DiffuseTilingOilValue;

	private UITextField m_DiffuseTilingOreValue;

	/// <summary>
	/// Text field for the single tiling shared by the cliff and sand normal map, paired with
	/// m_NormalTilingCliffSand.
	/// </summary>
	private UITextField m_NormalTilingCliffSandValue;

	/// <summary>
	/// Both normal sprites show the same combined cliff-and-sand normal texture. Clicking either
	/// one starts a merge in SetCliffSandNormalTextureAsync that replaces only its half.
	/// </summary>
	private UITextureSprite m_NormalSand;

	private UITextureSprite m_NormalCliff;

	/// <summary>
	/// Slider for the shared normal tiling, in the same nonlinear slider space as the diffuse
	/// sliders.
	/// </summary>
	private UISlider m_NormalTilingCliffSand;

	/// <summary>
	/// Checkboxes that mirror the grass, fertile and cliff decoration flags of the terrain
	/// properties.
	/// </summary>
	private UICheckBox m_GrassGeometryEnabled;

	private UICheckBox m_FertileGeometryEnabled;

	private UICheckBox m_RocksGeometryEnabled;

	/// <summary>
	/// Twelve text fields, one for each red, green and blue component of the four grass colour
	/// offsets. Submitted values are clamped to -1..1 and redisplayed with m_Offsetformat.
	/// </summary>
	private UITextField m_GrassOffsetPollutionRed;

	private UITextField m_GrassOffsetPollutionGreen;

	private UITextField m_GrassOffsetPollutionBlue;

	private UITextField m_GrassOffsetFieldRed;

	private UITextField m_GrassOffsetFieldGreen;

	private UITextField m_GrassOffsetFieldBlue;

	private UITextField m_GrassOffsetFertilityRed;

	private UITextField m_GrassOffsetFertilityGreen;

	private UITextField m_GrassOffsetFertilityBlue;

	private UITextField m_GrassOffsetForestRed;

	private UITextField m_GrassOffsetForestGreen;

	private UITextField m_GrassOffsetForestBlue;

	/// <summary>
	/// One reset button per panel section, each wired in BindActions to the matching Reset method.
	/// </summary>
	private UIButton m_ResetDiffuseTexButton;

	private UIButton m_ResetDiffuseTilingButton;

	private UIButton m_ResetNormalTexButton;

	private UIButton m_ResetNormalTilingButton;

	private UIButton m_ResetGeometryButton;

	private UIButton m_ResetOffsetsButton;

	/// <summary>
	/// The panel will come into its view at the bottom of the screen with
	/// this safe margin on the bottom.
	/// </summary>
	public float m_SafeMargin = 20f;

	/// <summary>
	/// Defines the time to hide/show the panel.
	/// </summary>
	public float m_ShowHideTime = 0.3f;

	/// <summary>
	/// Defines the easing type of the showing animation of the panel.
	/// </summary>
	public EasingType m_ShowEasingType = (EasingType)13;

	/// <summary>
	/// Defines the easing type of the hiding animation of the panel.
	/// </summary>
	public EasingType m_HideEasingType = (EasingType)13;

	/// <summary>
	/// Format for tiling values, with four decimals: 0.0625 shows as "0.0625" and 2 as "2.0000".
	/// ResetDiffuseTiling also rounds the defaults through this format.
	/// </summary>
	private readonly string m_Tilingformat = "0.0000";

	/// <summary>
	/// Format for colour offsets, with three decimals: -0.25 shows as "-0.250".
	/// </summary>
	private readonly string m_Offsetformat = "0.000";

	/// <summary>
	/// Creates an empty defaults store and subscribes to level loads. No control is looked up or
	/// filled until OnLevelLoaded runs.
	/// </summary>
	private void OnEnable() {
		this.m_Defaults = new ValueStorage();
		// This subscription must be removed in OnDisable; otherwise a disabled panel would keep
		// reacting to level loads.
		Singleton<LoadingManager>.instance.m_levelLoaded += new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
	}

	/// <summary>
	/// Removing a delegate built from the same instance method matches the one added in OnEnable.
	/// </summary>
	private void OnDisable() {
		Singleton<LoadingManager>.instance.m_levelLoaded -= new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
	}

	/// <summary>
	/// Runs on every level load. UnBindActions must come first: it looks up every control and
	/// stores it in the fields used below, and it detaches the handlers so that filling the
	/// controls here does not write back into the properties. BindActions at the end attaches the
	/// handlers again exactly once, so repeated loads do not stack subscriptions.
	/// </summary>
	private void OnLevelLoaded(SimulationManager.UpdateMode mode) {
		this.UnBindActions();

		// Restore game values
		this.m_DiffuseGrass.texture = Singleton<TerrainManager>.instance.m_properties.m_grassDiffuse;
		this.m_DiffuseRuined.texture = Singleton<TerrainManager>.instance.m_properties.m_ruinedDiffuse;
		this.m_DiffusePavement.texture = Singleton<TerrainManager>.instance.m_properties.m_pavementDiffuse;
		this.m_DiffuseGravel.texture = Singleton<TerrainManager>.instance.m_properties.m_gravelDiffuse;
		this.m_DiffuseCliff.texture = Singleton<TerrainManager>.instance.m_properties.m_cliffDiffuse;
		this.m_DiffuseSand.texture = Singleton<TerrainManager>.instance.m_properties.m_sandDiffuse;
		this.m_DiffuseOil.texture = Singleton<TerrainManager>.instance.m_properties.m_oilDiffuse;
		this.m_DiffuseOre.texture = Singleton<TerrainManager>.instance.m_properties.m_oreDiffuse;
		// Both normal sprites receive the one combined cliff-sand normal texture.
		this.m_NormalSand.texture = Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal;
		this.m_NormalCliff.texture = Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal;

		// The sliders work in nonlinear slider space, so each linear tiling is converted before it
		// is assigned.
		this.m_DiffuseTilingGrass.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_grassTiling);
		this.m_DiffuseTilingRuined.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling);
		this.m_DiffuseTilingPavement.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_pavementTiling);
		this.m_DiffuseTilingGravel.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_gravelTiling);
		this.m_DiffuseTilingCliff.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_cliffTiling);
		this.m_DiffuseTilingSand.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_sandTiling);
		this.m_DiffuseTilingOil.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_oilTiling);
		this.m_DiffuseTilingOre.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_oreTiling);
		this.m_NormalTilingCliffSand.value = ThemeEditorMainToolbar.TilingNonlinearize(Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling);

		// The text fields show the linear value itself, rounded to four decimals.
		m_DiffuseTilingGrassValue.text = Singleton<TerrainManager>.instance.m_properties.m_grassTiling.ToString(m_Tilingformat);
		m_DiffuseTilingRuinedValue.text = Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling.ToString(m_Tilingformat);
		m_DiffuseTilingPavementValue.text = Singleton<TerrainManager>.instance.m_properties.m_pavementTiling.ToString(m_Tilingformat);
		m_DiffuseTilingGravelValue.text = Singleton<TerrainManager>.instance.m_properties.m_gravelTiling.ToString(m_Tilingformat);
		m_DiffuseTilingCliffValue.text = Singleton<TerrainManager>.instance.m_properties.m_cliffTiling.ToString(m_Tilingformat);
		m_DiffuseTilingSandValue.text = Singleton<TerrainManager>.instance.m_properties.m_sandTiling.ToString(m_Tilingformat);
		m_DiffuseTilingOilValue.text = Singleton<TerrainManager>.instance.m_properties.m_oilTiling.ToString(m_Tilingformat);
		m_DiffuseTilingOreValue.text = Singleton<TerrainManager>.instance.m_properties.m_oreTiling.ToString(m_Tilingformat);
		m_NormalTilingCliffSandValue.text = Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling.ToString(m_Tilingformat);

		// The checkboxes take the decoration flags as they are; their change handlers are detached
		// at this point.
		this.m_GrassGeometryEnabled.isChecked = Singleton<TerrainManager>.instance.m_properties.m_useGrassDecorations;
		this.m_FertileGeometryEnabled.isChecked = Singleton<TerrainManager>.instance.m_properties.m_useFertileDecorations;
		this.m_RocksGeometryEnabled.isChecked = Singleton<TerrainManager>.instance.m_properties.m_useCliffDecorations;

		// Each offset is a Vector3 whose x, y and z feed the red, green and blue fields. For
		// example, (0.1, -0.05, 0) shows as "0.100", "-0.050" and "0.000".
		m_GrassOffsetPollutionRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.x.ToString(m_Offsetformat);
		m_GrassOffsetPollutionGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.y.ToString(m_Offsetformat);
		m_GrassOffsetPollutionBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.z.ToString(m_Offsetformat);
		m_GrassOffsetFieldRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.x.ToString(m_Offsetformat);
		m_GrassOffsetFieldGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.y.ToString(m_Offsetformat);
		m_GrassOffsetFieldBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.z.ToString(m_Offsetformat);
		m_GrassOffsetFertilityRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.x.ToString(m_Offsetformat);
		m_GrassOffsetFertilityGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.y.ToString(m_Offsetformat);
		m_GrassOffsetFertilityBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.z.ToString(m_Offsetformat);
		m_GrassOffsetForestRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.x.ToString(m_Offsetformat);
		m_GrassOffsetForestGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.y.ToString(m_Offsetformat);
		m_GrassOffsetForestBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.z.ToString(m_Offsetformat);

		// Use game values as defaults
		this.m_Defaults.Store("grassTex", m_DiffuseGrass.texture);
		this.m_Defaults.Store("ruinedTex", m_DiffuseRuined.texture);
		this.m_Defaults.Store("pavementTex", m_DiffusePavement.texture);
		this.m_Defaults.Store("gravelTex", m_DiffuseGravel.texture);
		this.m_Defaults.Store("cliffTex", m_DiffuseCliff.texture);
		this.m_Defaults.Store("sandTex", m_DiffuseSand.texture);
		this.m_Defaults.Store("oilTex", m_DiffuseOil.texture);
		this.m_Defaults.Store("oreTex", m_DiffuseOre.texture);

		// A single entry serves both normal sprites, since they hold the same texture.
		// ResetNormalTextures reads it back as Texture2D.
		this.m_Defaults.Store("normalcliffsandTex", m_NormalSand.texture);

		// Tilings are stored in linear form, taken from the properties rather than from the
		// sliders, so no slider conversion enters the defaults.
		this.m_Defaults.Store("grassTiling", Singleton<TerrainManager>.instance.m_properties.m_grassTiling);
		this.m_Defaults.Store("ruinedTiling", Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling);
		this.m_Defaults.Store("pavementTiling", Singleton<TerrainManager>.instance.m_properties.m_pavementTiling);
		this.m_Defaults.Store("gravelTiling", Singleton<TerrainManager>.instance.m_properties.m_gravelTiling);
		this.m_Defaults.Store("cliffTiling", Singleton<TerrainManager>.instance.m_properties.m_cliffTiling);
		this.m_Defaults.Store("sandTiling", Singleton<TerrainManager>.instance.m_properties.m_sandTiling);
		this.m_Defaults.Store("oilTiling", Singleton<TerrainManager>.instance.m_properties.m_oilTiling);
		this.m_Defaults.Store("oreTiling", Singleton<TerrainManager>.instance.m_properties.m_oreTiling);
		this.m_Defaults.Store("cliffsandTiling", Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling);

		// These are read from the checkboxes, which were set from the properties just above.
		this.m_Defaults.Store("grassGeometryEnabled", this.m_GrassGeometryEnabled.isChecked);
		this.m_Defaults.Store("fertileGeometryEnabled", this.m_FertileGeometryEnabled.isChecked);
		this.m_Defaults.Store("rocksGeometryEnabled", this.m_RocksGeometryEnabled.isChecked);

		// Whole Vector3 offsets are stored here; ResetOffsets splits them back into components.
		m_Defaults.Store("grassOffsetPollution", Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset);
		m_Defaults.Store("grassOffsetField", Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset);
		m_Defaults.Store("grassOffsetFertility", Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset);
		m_Defaults.Store("grassOffsetForest", Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset);

		// Handlers are attached only now, after every control and default is in place.
		this.BindActions();
	}

	/// <summary>
	/// Restores every section from m_Defaults. Each Reset method is called with a null sender and
	/// null event data; none of them reads these except ResetDiffuseTiling, which passes the sender
	/// on to handlers that ignore it.
	/// </summary>
	public void ResetAll() {
		this.ResetDiffuseTextures(null, null);
		this.ResetDiffuseTiling(null, null);
		this.ResetNormalTextures(null, null);
		this.ResetNormalTiling(null, null);
		this.ResetGeometry(null, null);
		this.ResetOffsets(null, null);
	}

	/// <summary>
	/// The defaults reach the terrain properties through the sprites' eventTextureChanged, which
	/// BindActions wires to the OnAssignDiffuse handlers. Without that binding, only the previews
	/// would change.
	/// </summary>
	public void ResetDiffuseTextures(UIComponent c, UIMouseEventParameter p) {
		this.m_DiffuseGrass.texture = this.m_Defaults.Get<Texture>("grassTex");
		this.m_DiffuseRuined.texture = this.m_Defaults.Get<Texture>("ruinedTex");
		this.m_DiffusePavement.texture = this.m_Defaults.Get<Texture>("pavementTex");
		this.m_DiffuseGravel.texture = this.m_Defaults.Get<Texture>("gravelTex");
		this.m_DiffuseCliff.texture = this.m_Defaults.Get<Texture>("cliffTex");
		this.m_DiffuseSand.texture = this.m_Defaults.Get<Texture>("sandTex");
		this.m_DiffuseOil.texture = this.m_Defaults.Get<Texture>("oilTex");
		this.m_DiffuseOre.texture = this.m_Defaults.Get<Texture>("oreTex");
	}

	/// <summary>
	/// Each default is formatted with m_Tilingformat and passed to the text-field handler, which
	/// parses, clamps, stores, refreshes the shader and moves the slider. Defaults therefore go
	/// through four-decimal rounding, so 0.06251 comes back as 0.0625. The normal tiling is not
	/// touched here; ResetNormalTiling handles it.
	/// </summary>
	public void ResetDiffuseTiling(UIComponent c, UIMouseEventParameter p) {
		this.OnAssignTilingGrassValue(c, this.m_Defaults.Get<float>("grassTiling").ToString(m_Tilingformat));
		this.OnAssignTilingRuinedValue(c, this.m_Defaults.Get<float>("ruinedTiling").ToString(m_Tilingformat));
		this.OnAssignTilingPavementValue(c, this.m_Defaults.Get<float>("pavementTiling").ToString(m_Tilingformat));
		this.OnAssignTilingGravelValue(c, this.m_Defaults.Get<float>("gravelTiling").ToString(m_Tilingformat));
		this.OnAssignTilingCliffValue(c, this.m_Defaults.Get<float>("cliffTiling").ToString(m_Tilingformat));
		this.OnAssignTilingSandValue(c, this.m_Defaults.Get<float>("sandTiling").ToString(m_Tilingformat));
		this.OnAssignTilingOilValue(c, this.m_Defaults.Get<float>("oilTiling").ToString(m_Tilingformat));
		this.OnAssignTilingOreValue(c, this.m_Defaults.Get<float>("oreTiling").ToString(m_Tilingformat));
	}

	/// <summary>
	/// Puts the stored combined normal texture straight into both sprites and the properties, with
	/// no merge or compression. Nothing happens when Get returns null.
	/// </summary>
	public void ResetNormalTextures(UIComponent c, UIMouseEventParameter p) {
		Texture2D texture2D = this.m_Defaults.Get<Texture2D>("normalcliffsandTex");
		if ((UnityEngine.Object)texture2D != (UnityEngine.Object)null) {
			this.m_NormalCliff.texture = texture2D;
			this.m_NormalSand.texture = texture2D;
			Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal = texture2D;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
		}
	}

	/// <summary>
	/// Only the slider is moved. The linear property and the text field are then updated by
	/// OnAssignTilingCliffSandNormal through the slider's eventValueChanged.
	/// </summary>
	public void ResetNormalTiling(UIComponent c, UIMouseEventParameter p) {
		this.m_NormalTilingCliffSand.value = ThemeEditorMainToolbar.TilingNonlinearize(this.m_Defaults.Get<float>("cliffsandTiling"));
	}

	/// <summary>
	/// The flags reach the properties through each checkbox's eventCheckChanged, bound in
	/// BindActions to the geometry handlers.
	/// </summary>
	public void ResetGeometry(UIComponent c, UIMouseEventParameter p) {
		this.m_GrassGeometryEnabled.isChecked = this.m_Defaults.Get<bool>("grassGeometryEnabled");
		this.m_FertileGeometryEnabled.isChecked = this.m_Defaults.Get<bool>("fertileGeometryEnabled");
		this.m_RocksGeometryEnabled.isChecked = this.m_Defaults.Get<bool>("rocksGeometryEnabled");
	}

	/// <summary>
	/// Each component is formatted with m_Offsetformat and sent through the same handlers as typed
	/// input, so it is clamped to -1..1 and its field is rewritten. The handlers ignore the
	/// component passed as their first argument.
	/// </summary>
	public void ResetOffsets(UIComponent c, UIMouseEventParameter p) {
		Vector3 vector = this.m_Defaults.Get<Vector3>("grassOffsetPollution");
		this.OnGrassOffsetPollutionRedChanged(this.m_GrassOffsetPollutionRed, vector.x.ToString(m_Offsetformat));
		this.OnGrassOffsetPollutionGreenChanged(this.m_GrassOffsetPollutionGreen, vector.y.ToString(m_Offsetformat));
		this.OnGrassOffsetPollutionBlueChanged(this.m_GrassOffsetPollutionBlue, vector.z.ToString(m_Offsetformat));

		// Field offsets, using the field handlers.
		vector = this.m_Defaults.Get<Vector3>("grassOffsetField");
		this.OnGrassOffsetFieldRedChanged(this.m_GrassOffsetPollutionRed, vector.x.ToString(m_Offsetformat));
		this.OnGrassOffsetFieldGreenChanged(this.m_GrassOffsetPollutionGreen, vector.y.ToString(m_Offsetformat));
		this.OnGrassOffsetFieldBlueChanged(this.m_GrassOffsetPollutionBlue, vector.z.ToString(m_Offsetformat));

		// Fertility offsets, using the fertility handlers.
		vector = this.m_Defaults.Get<Vector3>("grassOffsetFertility");
		this.OnGrassOffsetFertilityRedChanged(this.m_GrassOffsetPollutionRed, vector.x.ToString(m_Offsetformat));
		this.OnGrassOffsetFertilityGreenChanged(this.m_GrassOffsetPollutionGreen, vector.y.ToString(m_Offsetformat));
		this.OnGrassOffsetFertilityBlueChanged(this.m_GrassOffsetPollutionBlue, vector.z.ToString(m_Offsetformat));

		// Forest offsets, using the forest handlers.
		vector = this.m_Defaults.Get<Vector3>("grassOffsetForest");
		this.OnGrassOffsetForestRedChanged(this.m_GrassOffsetPollutionRed, vector.x.ToString(m_Offsetformat));
		this.OnGrassOffsetForestGreenChanged(this.m_GrassOffsetPollutionGreen, vector.y.ToString(m_Offsetformat));
		this.OnGrassOffsetForestBlueChanged(this.m_GrassOffsetPollutionBlue, vector.z.ToString(m_Offsetformat));
	}

	/// <summary>
	/// All twelve offset handlers follow this pattern: parse, clamp to -1..1, rebuild the Vector3
	/// with one component replaced, then always rewrite the field from the stored value. Text that
	/// fails to parse, such as "abc", leaves the offset unchanged and restores the previous text.
	/// Input of "1.7" is stored as 1 and shown as "1.000".
	/// </summary>
	private void OnGrassOffsetPollutionRedChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			// The new Vector3 copies the current y and z, so only the red component changes.
			Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset = new Vector3(num, Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.y, Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.z);
		}
		// The text is rebuilt from the stored x, not from the input. This is what restores the old
		// text after bad input and shows the clamped value after good input.
		this.m_GrassOffsetPollutionRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.x.ToString(m_Offsetformat);
		// The shader properties are refreshed even when parsing failed and nothing changed.
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Green pollution offset: same flow, replacing only y.
	/// </summary>
	private void OnGrassOffsetPollutionGreenChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.x, num, Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.z);
		}
		this.m_GrassOffsetPollutionGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.y.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Blue pollution offset: same flow, replacing only z.
	/// </summary>
	private void OnGrassOffsetPollutionBlueChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.x, Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.y, num);
		}
		this.m_GrassOffsetPollutionBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset.z.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// The field offset handlers work on m_grassFieldColorOffset with the same parse, clamp and
	/// rewrite flow; red replaces x.
	/// </summary>
	private void OnGrassOffsetFieldRedChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset = new Vector3(num, Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.y, Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.z);
		}
		this.m_GrassOffsetFieldRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.x.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Field green replaces y; its field always shows the stored y afterwards.
	/// </summary>
	private void OnGrassOffsetFieldGreenChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.x, num, Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.z);
		}
		this.m_GrassOffsetFieldGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.y.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Field blue replaces z.
	/// </summary>
	private void OnGrassOffsetFieldBlueChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.x, Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.y, num);
		}
		this.m_GrassOffsetFieldBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset.z.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// The fertility offset handlers work on m_grassFertilityColorOffset; red replaces x, clamped
	/// to -1..1.
	/// </summary>
	private void OnGrassOffsetFertilityRedChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset = new Vector3(num, Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.y, Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.z);
		}
		this.m_GrassOffsetFertilityRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.x.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Fertility green replaces y.
	/// </summary>
	private void OnGrassOffsetFertilityGreenChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.x, num, Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.z);
		}
		this.m_GrassOffsetFertilityGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.y.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Fertility blue replaces z.
	/// </summary>
	private void OnGrassOffsetFertilityBlueChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.x, Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.y, num);
		}
		this.m_GrassOffsetFertilityBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset.z.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// The forest offset handlers work on m_grassForestColorOffset; red replaces x.
	/// </summary>
	private void OnGrassOffsetForestRedChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset = new Vector3(num, Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.y, Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.z);
		}
		this.m_GrassOffsetForestRed.text = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.x.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Forest green replaces y.
	/// </summary>
	private void OnGrassOffsetForestGreenChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.x, num, Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.z);
		}
		this.m_GrassOffsetForestGreen.text = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.y.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Forest blue replaces z; like the others, it refreshes the shader whether or not the input
	/// parsed.
	/// </summary>
	private void OnGrassOffsetForestBlueChanged(UIComponent c, string value) {
		float num;
		if (float.TryParse(value, out num)) {
			num = Mathf.Clamp(num, -1f, 1f);
			Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset = new Vector3(Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.x, Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.y, num);
		}
		this.m_GrassOffsetForestBlue.text = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset.z.ToString(m_Offsetformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Geometry handlers copy the checkbox state into the decoration flags and refresh the shader.
	/// They are also reached from ResetGeometry through the checkbox event.
	/// </summary>
	private void OnGrassGeometryChanged(UIComponent c, bool t) {
		Singleton<TerrainManager>.instance.m_properties.m_useGrassDecorations = t;
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Fertile decoration flag, same flow.
	/// </summary>
	private void OnFertileGeometryChanged(UIComponent c, bool t) {
		Singleton<TerrainManager>.instance.m_properties.m_useFertileDecorations = t;
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// The rocks checkbox drives the cliff decoration flag.
	/// </summary>
	private void OnRocksGeometryChanged(UIComponent c, bool t) {
		Singleton<TerrainManager>.instance.m_properties.m_useCliffDecorations = t;
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Texture-change handler for the grass sprite. The new texture is cast to Texture2D, stored,
	/// passed to TerrainProperties.EnsureTextureSettings, and then the shader properties are
	/// rebuilt. It runs when the picker assigns a selection, again when the compressed copy
	/// replaces it, and on ResetDiffuseTextures.
	/// </summary>
	private void OnAssignDiffuseGrass(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_grassDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_grassDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Ruined diffuse, with the same store, settings and refresh sequence.
	/// </summary>
	private void OnAssignDiffuseRuined(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_ruinedDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_ruinedDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Pavement diffuse, same sequence.
	/// </summary>
	private void OnAssignDiffusePavement(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_pavementDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_pavementDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Gravel diffuse, same sequence.
	/// </summary>
	private void OnAssignDiffuseGravel(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_gravelDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_gravelDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Cliff diffuse, same sequence; this is separate from the cliff half of the normal map.
	/// </summary>
	private void OnAssignDiffuseCliff(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_cliffDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_cliffDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Sand diffuse, same sequence.
	/// </summary>
	private void OnAssignDiffuseSand(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_sandDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_sandDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Oil diffuse, same sequence.
	/// </summary>
	private void OnAssignDiffuseOil(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_oilDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_oilDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Ore diffuse, same sequence.
	/// </summary>
	private void OnAssignDiffuseOre(UIComponent c, Texture t) {
		Singleton<TerrainManager>.instance.m_properties.m_oreDiffuse = (Texture2D)t;
		TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_oreDiffuse);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Attaches (true) or detaches (false) the hover and click handlers on both normal sprites.
	/// While they are detached, both sprites show the localized "Compressing" tooltip; attaching
	/// clears it to null. m_NormalCliff is looked up again here, but m_NormalSand must already be
	/// assigned, which UnBindActions and BindActions do before calling this.
	/// </summary>
	private void ToggleNormalCliffSandEvents(bool value) {
		UIComponent uIComponent = base.Find("NormalTextures");
		this.m_NormalCliff = uIComponent.Find("Cliff").Find<UITextureSprite>("Texture");
		if (value) {
			this.m_NormalCliff.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
			this.m_NormalCliff.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
			this.m_NormalCliff.eventClick += new MouseEventHandler(this.OnNormalTextureClicked);
			this.m_NormalSand.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
			this.m_NormalSand.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
			this.m_NormalSand.eventClick += new MouseEventHandler(this.OnNormalTextureClicked);
			this.m_NormalCliff.tooltip = null;
			this.m_NormalSand.tooltip = null;
		} else {
			this.m_NormalCliff.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
			this.m_NormalCliff.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
			this.m_NormalCliff.eventClick -= new MouseEventHandler(this.OnNormalTextureClicked);
			this.m_NormalSand.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
			this.m_NormalSand.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
			this.m_NormalSand.eventClick -= new MouseEventHandler(this.OnNormalTextureClicked);
			// The tooltip is the only sign in the sprite that clicks are being ignored while the
			// merge runs.
			this.m_NormalCliff.tooltip = Locale.Get("LOADSTATUS", "Compressing");
			this.m_NormalSand.tooltip = Locale.Get("LOADSTATUS", "Compressing");
		}
	}

	/// <summary>
	/// Builds the combined normal texture. The cliff image's red and green go to the output's red
	/// and green, and blue and alpha come from the sand image. With useSandBA, the sand image's own
	/// blue and alpha are kept; without it, the sand image's red and green are moved into blue and
	/// alpha. Pixel work runs on a worker task, and texture creation and assignment run on the main
	/// dispatcher.
	/// </summary>
	private void SetCliffSandNormalTextureAsync(Texture2D cliffNTex, Texture2D sandNTex, bool useSandBA) {
		// Clicks are detached first so that no second pick can start another merge while this one
		// runs. Each completion and error path below attaches them again.
		this.ToggleNormalCliffSandEvents(false);
		try {
			// The Images are built from the source textures on the calling thread, before
			// dispatch; only these Image objects are used on the worker.
			Image imgA = new Image(cliffNTex);
			Image imgB = new Image(sandNTex);
			Task task = ThreadHelper.taskDistributor.Dispatch(delegate {
				try {
					int width = imgA.width;
					int height = imgA.height;
					// Sizes are matched to the larger width. For example, cliff 2048x2048 and sand
					// 1024x1024 resizes sand to 2048x2048. When the widths are equal but the
					// heights differ, the cliff image takes the sand image's size.
					if (imgA.width != imgB.width || imgA.height != imgB.height) {
						if (imgA.width > imgB.width) {
							imgB.Resize(imgA.width, imgA.height);
							width = imgA.width;
							height = imgA.height;
						} else {
							imgA.Resize(imgB.width, imgB.height);
							width = imgB.width;
							height = imgB.height;
						}
					}
					// Both images are uncompressed so that GetColors32 yields per-pixel colours
					// for the channel mix.
					imgA.Uncompress();
					imgB.Uncompress();
					Color32[] cliffColors = imgA.GetColors32();
					Color32[] sandColors = imgB.GetColors32();
					// If the pixel counts still differ, an error modal is shown on the main
					// thread, which also attaches the clicks again; no texture is applied.
					if (cliffColors.Length != sandColors.Length) {
						ThreadHelper.dispatcher.Dispatch(delegate {
							ExceptionPanel exceptionPanel = UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel");
							exceptionPanel.SetMessage("Error!", "Something went wrong while processing textures.", true);
							this.ToggleNormalCliffSandEvents(true);
						});
					} else {
						Color32[] mergedColors = new Color32[sandColors.Length];
						// Worked pixel: cliff (10, 20, x, x) and sand (30, 40, 50, 60) give (10,
						// 20, 50, 60) with useSandBA and (10, 20, 30, 40) without.
						for (int j = 0; j < sandColors.Length; j++) {
							if (useSandBA) {
								mergedColors[j] = new Color32(cliffColors[j].r, cliffColors[j].g, sandColors[j].b, sandColors[j].a);
							} else {
								mergedColors[j] = new Color32(cliffColors[j].r, cliffColors[j].g, sandColors[j].r, sandColors[j].g);
							}
						}
						// The merged RGBA32 image is built and compressed on the worker, which
						// keeps that cost off the main thread.
						Image finalImage = new Image(width, height, TextureFormat.RGBA32, mergedColors);
						finalImage.Compress(true, false);
						// Creating the Texture2D and touching the UI and the terrain properties
						// are queued on the main dispatcher, since Unity textures and UI must be
						// handled on the main thread.
						Task mainThreadTask = ThreadHelper.dispatcher.Dispatch(delegate {
							Texture2D texture2D = finalImage.CreateTexture(true);
							Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal = texture2D;
							this.m_NormalCliff.texture = texture2D;
							this.m_NormalSand.texture = texture2D;
							TerrainProperties.EnsureTextureSettings(Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal);
							Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
							this.ToggleNormalCliffSandEvents(true);
						});
						// The worker blocks until the main-thread step ends. The task, and the
						// status entry it is registered with, therefore completes only after the
						// texture is applied.
						mainThreadTask.Wait();
					}
				} catch (Exception ex) {
					// If the code is already on the main dispatcher, recovery runs directly;
					// otherwise it is queued there, because it touches the UI.
					if (Dispatcher.currentSafe == ThreadHelper.dispatcher) {
						this.ToggleNormalCliffSandEvents(true);
						Debug.LogError("An exception occured " + ex);
						UIView.ForwardException(ex);
					} else {
						ThreadHelper.dispatcher.Dispatch(delegate {
							this.ToggleNormalCliffSandEvents(true);
							Debug.LogError("An exception occured " + ex);
							UIView.ForwardException(ex);
						});
					}
				}
			});
			// Registers the task with the load/save status. It is appended to an existing
			// AsyncTaskWrapper, or wrapped in a new one labelled "Compressing". If the active task
			// is of another type, this task is not registered.
			if (LoadSaveStatus.activeTask != null) {
				AsyncTaskWrapper asyncTaskWrapper = (LoadSaveStatus.activeTask as AsyncTaskWrapper);
				if (asyncTaskWrapper != null) {
					asyncTaskWrapper.AddTask(task);
				}
			} else {
				AsyncTaskWrapper newTaskWrapper = new AsyncTaskWrapper("Compressing", task);
				LoadSaveStatus.activeTask = newTaskWrapper;
			}
		} catch (Exception ex2) {
			// Errors raised before or during dispatch, such as while building the Images, attach
			// the clicks again and log the error with the current stack trace.
			this.ToggleNormalCliffSandEvents(true);
			Debug.LogError(ex2.GetType().ToString() + " " + ex2.Message + Environment.StackTrace);
		}
	}

	/// <summary>
	/// Slider handler: converts the slider position to linear tiling, stores it, shows it in the
	/// text field and refreshes the shader. Every diffuse layer below uses the same pair of slider
	/// and text handlers.
	/// </summary>
	private void OnAssignTilingGrass(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_grassTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingGrassValue.text = Singleton<TerrainManager>.instance.m_properties.m_grassTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Text handler: parses, clamps to TilingLinearMin..TilingLinearMax, stores, refreshes the
	/// shader, then moves the slider. Text that fails to parse is ignored and stays in the field as
	/// typed.
	/// </summary>
	private void OnAssignTilingGrassValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_grassTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			// The slider handler is detached while the slider moves. Otherwise it would linearize
			// the slider position and overwrite the exact typed value with a round-tripped one. It
			// is attached again straight after.
			this.m_DiffuseTilingGrass.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingGrass);
			this.m_DiffuseTilingGrass.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingGrass.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingGrass);
			// The field is rewritten with the clamped value, so input above TilingLinearMax shows
			// as the maximum with four decimals.
			this.m_DiffuseTilingGrassValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Ruined tiling slider, same as grass.
	/// </summary>
	private void OnAssignTilingRuined(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingRuinedValue.text = Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Ruined tiling text, with the same clamp and slider guard.
	/// </summary>
	private void OnAssignTilingRuinedValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingRuined.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingRuined);
			this.m_DiffuseTilingRuined.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingRuined.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingRuined);
			this.m_DiffuseTilingRuinedValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Pavement tiling slider.
	/// </summary>
	private void OnAssignTilingPavement(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_pavementTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingPavementValue.text = Singleton<TerrainManager>.instance.m_properties.m_pavementTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Pavement tiling text.
	/// </summary>
	private void OnAssignTilingPavementValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_pavementTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingPavement.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingPavement);
			this.m_DiffuseTilingPavement.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingPavement.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingPavement);
			this.m_DiffuseTilingPavementValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Gravel tiling slider.
	/// </summary>
	private void OnAssignTilingGravel(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_gravelTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingGravelValue.text = Singleton<TerrainManager>.instance.m_properties.m_gravelTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Gravel tiling text.
	/// </summary>
	private void OnAssignTilingGravelValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_gravelTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingGravel.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingGravel);
			this.m_DiffuseTilingGravel.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingGravel.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingGravel);
			this.m_DiffuseTilingGravelValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Cliff diffuse tiling slider, separate from the normal tiling.
	/// </summary>
	private void OnAssignTilingCliff(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_cliffTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingCliffValue.text = Singleton<TerrainManager>.instance.m_properties.m_cliffTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Cliff tiling text.
	/// </summary>
	private void OnAssignTilingCliffValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_cliffTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingCliff.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingCliff);
			this.m_DiffuseTilingCliff.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingCliff.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingCliff);
			this.m_DiffuseTilingCliffValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Sand tiling slider.
	/// </summary>
	private void OnAssignTilingSand(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_sandTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingSandValue.text = Singleton<TerrainManager>.instance.m_properties.m_sandTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Sand tiling text.
	/// </summary>
	private void OnAssignTilingSandValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_sandTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingSand.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingSand);
			this.m_DiffuseTilingSand.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingSand.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingSand);
			this.m_DiffuseTilingSandValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Oil tiling slider.
	/// </summary>
	private void OnAssignTilingOil(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_oilTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingOilValue.text = Singleton<TerrainManager>.instance.m_properties.m_oilTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Oil tiling text.
	/// </summary>
	private void OnAssignTilingOilValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_oilTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingOil.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingOil);
			this.m_DiffuseTilingOil.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingOil.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingOil);
			this.m_DiffuseTilingOilValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Ore tiling slider.
	/// </summary>
	private void OnAssignTilingOre(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_oreTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_DiffuseTilingOreValue.text = Singleton<TerrainManager>.instance.m_properties.m_oreTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Ore tiling text.
	/// </summary>
	private void OnAssignTilingOreValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_oreTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_DiffuseTilingOre.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingOre);
			this.m_DiffuseTilingOre.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_DiffuseTilingOre.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingOre);
			this.m_DiffuseTilingOreValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Shared normal tiling slider handler; ResetNormalTiling also reaches it through the slider
	/// event.
	/// </summary>
	private void OnAssignTilingCliffSandNormal(UIComponent c, float v) {
		Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling = ThemeEditorMainToolbar.TilingLinearize(v);
		this.m_NormalTilingCliffSandValue.text = Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling.ToString(m_Tilingformat);
		Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
	}

	/// <summary>
	/// Shared normal tiling text handler, with the same clamp and slider guard as the diffuse
	/// layers.
	/// </summary>
	private void OnAssignTilingCliffSandNormalValue(UIComponent c, string s) {
		float num;
		if (float.TryParse(s, out num)) {
			num = Mathf.Clamp(num, ThemeEditorMainToolbar.TilingLinearMin, ThemeEditorMainToolbar.TilingLinearMax);
			Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling = num;
			Singleton<TerrainManager>.instance.m_properties.InitializeShaderProperties();
			this.m_NormalTilingCliffSand.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingCliffSandNormal);
			this.m_NormalTilingCliffSand.value = ThemeEditorMainToolbar.TilingNonlinearize(num);
			this.m_NormalTilingCliffSand.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingCliffSandNormal);
			this.m_NormalTilingCliffSandValue.text = num.ToString(m_Tilingformat);
		}
	}

	/// <summary>
	/// Looks up every control by its path under the panel (section, row, control name) and removes
	/// this panel's handlers from it. Removing a handler that was never added does nothing for C#
	/// events. On the first level load this is therefore simply where the fields get filled.
	/// </summary>
	private void UnBindActions() {
		UIComponent uIComponent = base.Find("DiffuseTextures");
		this.m_ResetDiffuseTexButton = uIComponent.Find<UIButton>("Reset");
		this.m_ResetDiffuseTexButton.eventClick -= new MouseEventHandler(this.ResetDiffuseTextures);
		this.m_DiffuseGrass = uIComponent.Find("Grass").Find<UITextureSprite>("Texture");
		this.m_DiffuseGrass.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseGrass.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseGrass.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseGrass.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseGrass);
		this.m_DiffuseRuined = uIComponent.Find("Ruined").Find<UITextureSprite>("Texture");
		this.m_DiffuseRuined.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseRuined.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseRuined.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseRuined.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseRuined);
		this.m_DiffusePavement = uIComponent.Find("Pavement").Find<UITextureSprite>("Texture");
		this.m_DiffusePavement.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffusePavement.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffusePavement.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffusePavement.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffusePavement);
		this.m_DiffuseGravel = uIComponent.Find("Gravel").Find<UITextureSprite>("Texture");
		this.m_DiffuseGravel.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseGravel.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseGravel.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseGravel.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseGravel);
		this.m_DiffuseCliff = uIComponent.Find("Cliff").Find<UITextureSprite>("Texture");
		this.m_DiffuseCliff.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseCliff.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseCliff.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseCliff.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseCliff);
		this.m_DiffuseSand = uIComponent.Find("Sand").Find<UITextureSprite>("Texture");
		this.m_DiffuseSand.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseSand.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseSand.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseSand.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseSand);
		this.m_DiffuseOil = uIComponent.Find("Oil").Find<UITextureSprite>("Texture");
		this.m_DiffuseOil.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseOil.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseOil.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseOil.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseOil);
		this.m_DiffuseOre = uIComponent.Find("Ore").Find<UITextureSprite>("Texture");
		this.m_DiffuseOre.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseOre.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseOre.eventClick -= new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseOre.eventTextureChanged -= new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseOre);

		// Normal texture section: reset button and both sprites, whose handlers go through
		// ToggleNormalCliffSandEvents.
		UIComponent normalTexComp = base.Find("NormalTextures");
		this.m_ResetNormalTexButton = normalTexComp.Find<UIButton>("Reset");
		this.m_ResetNormalTexButton.eventClick -= new MouseEventHandler(this.ResetNormalTextures);
		this.m_NormalCliff = normalTexComp.Find("Cliff").Find<UITextureSprite>("Texture");
		this.m_NormalSand = normalTexComp.Find("Sand").Find<UITextureSprite>("Texture");
		// Leaves both normal sprites detached, with the "Compressing" tooltip, until BindActions
		// attaches them again.
		this.ToggleNormalCliffSandEvents(false);

		// Diffuse tiling section: each row has a "Slider" and a "Value" field.
		UIComponent c = base.Find("TilingDiffuse");
		this.m_ResetDiffuseTilingButton = c.Find<UIButton>("Reset");
		this.m_ResetDiffuseTilingButton.eventClick -= new MouseEventHandler(this.ResetDiffuseTiling);
		this.m_DiffuseTilingGrass = c.Find("Grass").Find<UISlider>("Slider");
		this.m_DiffuseTilingGrass.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingGrass);
		this.m_DiffuseTilingRuined = c.Find("Ruined").Find<UISlider>("Slider");
		this.m_DiffuseTilingRuined.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingRuined);
		this.m_DiffuseTilingPavement = c.Find("Pavement").Find<UISlider>("Slider");
		this.m_DiffuseTilingPavement.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingPavement);
		this.m_DiffuseTilingGravel = c.Find("Gravel").Find<UISlider>("Slider");
		this.m_DiffuseTilingGravel.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingGravel);
		this.m_DiffuseTilingCliff = c.Find("Cliff").Find<UISlider>("Slider");
		this.m_DiffuseTilingCliff.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingCliff);
		this.m_DiffuseTilingSand = c.Find("Sand").Find<UISlider>("Slider");
		this.m_DiffuseTilingSand.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingSand);
		this.m_DiffuseTilingOil = c.Find("Oil").Find<UISlider>("Slider");
		this.m_DiffuseTilingOil.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingOil);
		this.m_DiffuseTilingOre = c.Find("Ore").Find<UISlider>("Slider");
		this.m_DiffuseTilingOre.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingOre);
		this.m_DiffuseTilingGrassValue = c.Find("Grass").Find<UITextField>("Value");
		this.m_DiffuseTilingGrassValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingGrassValue);
		this.m_DiffuseTilingRuinedValue = c.Find("Ruined").Find<UITextField>("Value");
		this.m_DiffuseTilingRuinedValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingRuinedValue);
		this.m_DiffuseTilingPavementValue = c.Find("Pavement").Find<UITextField>("Value");
		this.m_DiffuseTilingPavementValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingPavementValue);
		this.m_DiffuseTilingGravelValue = c.Find("Gravel").Find<UITextField>("Value");
		this.m_DiffuseTilingGravelValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingGravelValue);
		this.m_DiffuseTilingCliffValue = c.Find("Cliff").Find<UITextField>("Value");
		this.m_DiffuseTilingCliffValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingCliffValue);
		this.m_DiffuseTilingSandValue = c.Find("Sand").Find<UITextField>("Value");
		this.m_DiffuseTilingSandValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingSandValue);
		this.m_DiffuseTilingOilValue = c.Find("Oil").Find<UITextField>("Value");
		this.m_DiffuseTilingOilValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingOilValue);
		this.m_DiffuseTilingOreValue = c.Find("Ore").Find<UITextField>("Value");
		this.m_DiffuseTilingOreValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingOreValue);

		// The normal tiling controls live under "TilingNormal", row "CliffSand".
		this.m_NormalTilingCliffSandValue = base.Find("TilingNormal").Find("CliffSand").Find<UITextField>("Value");
		this.m_NormalTilingCliffSandValue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnAssignTilingCliffSandNormalValue);

		UIComponent tilingNormalComp = base.Find("TilingNormal");
		this.m_NormalTilingCliffSand = tilingNormalComp.Find("CliffSand").Find<UISlider>("Slider");
		this.m_NormalTilingCliffSand.eventValueChanged -= new PropertyChangedEventHandler<float>(this.OnAssignTilingCliffSandNormal);
		this.m_ResetNormalTilingButton = tilingNormalComp.Find<UIButton>("Reset");
		this.m_ResetNormalTilingButton.eventClick -= new MouseEventHandler(this.ResetNormalTiling);

		// Geometry section checkboxes, one per decoration flag.
		UIComponent geomDetailComp = base.Find("GeometryDetail");
		this.m_ResetGeometryButton = geomDetailComp.Find<UIButton>("Reset");
		this.m_ResetGeometryButton.eventClick -= new MouseEventHandler(this.ResetGeometry);
		this.m_GrassGeometryEnabled = geomDetailComp.Find("GrassDetail").Find<UICheckBox>("Value");
		this.m_GrassGeometryEnabled.eventCheckChanged -= new PropertyChangedEventHandler<bool>(this.OnGrassGeometryChanged);
		this.m_FertileGeometryEnabled = geomDetailComp.Find("FertileDetail").Find<UICheckBox>("Value");
		this.m_FertileGeometryEnabled.eventCheckChanged -= new PropertyChangedEventHandler<bool>(this.OnFertileGeometryChanged);
		this.m_RocksGeometryEnabled = geomDetailComp.Find("RockDetail").Find<UICheckBox>("Value");
		this.m_RocksGeometryEnabled.eventCheckChanged -= new PropertyChangedEventHandler<bool>(this.OnRocksGeometryChanged);

		// Offsets section: the twelve offset fields are direct children of this section, found by
		// full name.
		UIComponent offsComp = base.Find("Offsets");
		this.m_ResetOffsetsButton = offsComp.Find<UIButton>("Reset");
		this.m_ResetOffsetsButton.eventClick -= new MouseEventHandler(this.ResetOffsets);
		this.m_GrassOffsetPollutionRed = offsComp.Find<UITextField>("GrassPollutionOffsetValueRed");
		this.m_GrassOffsetPollutionRed.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetPollutionRedChanged);
		this.m_GrassOffsetPollutionGreen = offsComp.Find<UITextField>("GrassPollutionOffsetValueGreen");
		this.m_GrassOffsetPollutionGreen.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetPollutionGreenChanged);
		this.m_GrassOffsetPollutionBlue = offsComp.Find<UITextField>("GrassPollutionOffsetValueBlue");
		this.m_GrassOffsetPollutionBlue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetPollutionBlueChanged);
		this.m_GrassOffsetFieldRed = offsComp.Find<UITextField>("GrassFieldOffsetValueRed");
		this.m_GrassOffsetFieldRed.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetFieldRedChanged);
		this.m_GrassOffsetFieldGreen = offsComp.Find<UITextField>("GrassFieldOffsetValueGreen");
		this.m_GrassOffsetFieldGreen.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetFieldGreenChanged);
		this.m_GrassOffsetFieldBlue = offsComp.Find<UITextField>("GrassFieldOffsetValueBlue");
		this.m_GrassOffsetFieldBlue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetFieldBlueChanged);
		this.m_GrassOffsetFertilityRed = offsComp.Find<UITextField>("GrassFertilityOffsetValueRed");
		this.m_GrassOffsetFertilityRed.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetFertilityRedChanged);
		this.m_GrassOffsetFertilityGreen = offsComp.Find<UITextField>("GrassFertilityOffsetValueGreen");
		this.m_GrassOffsetFertilityGreen.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetFertilityGreenChanged);
		this.m_GrassOffsetFertilityBlue = offsComp.Find<UITextField>("GrassFertilityOffsetValueBlue");
		this.m_GrassOffsetFertilityBlue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetFertilityBlueChanged);
		this.m_GrassOffsetForestRed = offsComp.Find<UITextField>("GrassForestOffsetValueRed");
		this.m_GrassOffsetForestRed.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetForestRedChanged);
		this.m_GrassOffsetForestGreen = offsComp.Find<UITextField>("GrassForestOffsetValueGreen");
		this.m_GrassOffsetForestGreen.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetForestGreenChanged);
		this.m_GrassOffsetForestBlue = offsComp.Find<UITextField>("GrassForestOffsetValueBlue");
		this.m_GrassOffsetForestBlue.eventTextSubmitted -= new PropertyChangedEventHandler<string>(this.OnGrassOffsetForestBlueChanged);
	}

	/// <summary>
	/// Counterpart of UnBindActions, with the same lookups but handlers added. OnLevelLoaded calls
	/// it only after filling the controls, so those assignments do not reach the properties.
	/// </summary>
	private void BindActions() {
		UIComponent uIComponent = base.Find("DiffuseTextures");
		this.m_ResetDiffuseTexButton = uIComponent.Find<UIButton>("Reset");
		this.m_ResetDiffuseTexButton.eventClick += new MouseEventHandler(this.ResetDiffuseTextures);
		this.m_DiffuseGrass = uIComponent.Find("Grass").Find<UITextureSprite>("Texture");
		this.m_DiffuseGrass.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseGrass.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseGrass.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseGrass.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseGrass);
		this.m_DiffuseRuined = uIComponent.Find("Ruined").Find<UITextureSprite>("Texture");
		this.m_DiffuseRuined.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseRuined.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseRuined.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseRuined.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseRuined);
		this.m_DiffusePavement = uIComponent.Find("Pavement").Find<UITextureSprite>("Texture");
		this.m_DiffusePavement.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffusePavement.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffusePavement.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffusePavement.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffusePavement);
		this.m_DiffuseGravel = uIComponent.Find("Gravel").Find<UITextureSprite>("Texture");
		this.m_DiffuseGravel.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseGravel.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseGravel.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseGravel.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseGravel);
		this.m_DiffuseCliff = uIComponent.Find("Cliff").Find<UITextureSprite>("Texture");
		this.m_DiffuseCliff.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseCliff.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseCliff.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseCliff.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseCliff);
		this.m_DiffuseSand = uIComponent.Find("Sand").Find<UITextureSprite>("Texture");
		this.m_DiffuseSand.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseSand.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseSand.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseSand.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseSand);
		this.m_DiffuseOil = uIComponent.Find("Oil").Find<UITextureSprite>("Texture");
		this.m_DiffuseOil.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseOil.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseOil.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseOil.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseOil);
		this.m_DiffuseOre = uIComponent.Find("Ore").Find<UITextureSprite>("Texture");
		this.m_DiffuseOre.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
		this.m_DiffuseOre.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
		this.m_DiffuseOre.eventClick += new MouseEventHandler(this.OnTextureClicked);
		this.m_DiffuseOre.eventTextureChanged += new PropertyChangedEventHandler<Texture>(this.OnAssignDiffuseOre);

		// Normal texture section; the hover and click handlers are added through
		// ToggleNormalCliffSandEvents.
		UIComponent normalTexComp = base.Find("NormalTextures");
		this.m_ResetNormalTexButton = normalTexComp.Find<UIButton>("Reset");
		this.m_ResetNormalTexButton.eventClick += new MouseEventHandler(this.ResetNormalTextures);
		this.m_NormalCliff = normalTexComp.Find("Cliff").Find<UITextureSprite>("Texture");
		this.m_NormalSand = normalTexComp.Find("Sand").Find<UITextureSprite>("Texture");
		// Attaches the normal sprites and clears the tooltip left by UnBindActions.
		this.ToggleNormalCliffSandEvents(true);

		// Sliders respond on eventValueChanged, and text fields respond on eventTextSubmitted,
		// which is raised on submission.
		UIComponent second = base.Find("TilingDiffuse");
		this.m_ResetDiffuseTilingButton = second.Find<UIButton>("Reset");
		this.m_ResetDiffuseTilingButton.eventClick += new MouseEventHandler(this.ResetDiffuseTiling);
		this.m_DiffuseTilingGrass = second.Find("Grass").Find<UISlider>("Slider");
		this.m_DiffuseTilingGrass.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingGrass);
		this.m_DiffuseTilingRuined = second.Find("Ruined").Find<UISlider>("Slider");
		this.m_DiffuseTilingRuined.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingRuined);
		this.m_DiffuseTilingPavement = second.Find("Pavement").Find<UISlider>("Slider");
		this.m_DiffuseTilingPavement.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingPavement);
		this.m_DiffuseTilingGravel = second.Find("Gravel").Find<UISlider>("Slider");
		this.m_DiffuseTilingGravel.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingGravel);
		this.m_DiffuseTilingCliff = second.Find("Cliff").Find<UISlider>("Slider");
		this.m_DiffuseTilingCliff.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingCliff);
		this.m_DiffuseTilingSand = second.Find("Sand").Find<UISlider>("Slider");
		this.m_DiffuseTilingSand.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingSand);
		this.m_DiffuseTilingOil = second.Find("Oil").Find<UISlider>("Slider");
		this.m_DiffuseTilingOil.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingOil);
		this.m_DiffuseTilingOre = second.Find("Ore").Find<UISlider>("Slider");
		this.m_DiffuseTilingOre.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingOre);
		this.m_DiffuseTilingGrassValue = second.Find("Grass").Find<UITextField>("Value");
		this.m_DiffuseTilingGrassValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingGrassValue);
		this.m_DiffuseTilingRuinedValue = second.Find("Ruined").Find<UITextField>("Value");
		this.m_DiffuseTilingRuinedValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingRuinedValue);
		this.m_DiffuseTilingPavementValue = second.Find("Pavement").Find<UITextField>("Value");
		this.m_DiffuseTilingPavementValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingPavementValue);
		this.m_DiffuseTilingGravelValue = second.Find("Gravel").Find<UITextField>("Value");
		this.m_DiffuseTilingGravelValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingGravelValue);
		this.m_DiffuseTilingCliffValue = second.Find("Cliff").Find<UITextField>("Value");
		this.m_DiffuseTilingCliffValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingCliffValue);
		this.m_DiffuseTilingSandValue = second.Find("Sand").Find<UITextField>("Value");
		this.m_DiffuseTilingSandValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingSandValue);
		this.m_DiffuseTilingOilValue = second.Find("Oil").Find<UITextField>("Value");
		this.m_DiffuseTilingOilValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingOilValue);
		this.m_DiffuseTilingOreValue = second.Find("Ore").Find<UITextField>("Value");
		this.m_DiffuseTilingOreValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingOreValue);

		// Normal tiling section, paired like the diffuse rows.
		UIComponent normalComp = base.Find("TilingNormal");
		this.m_ResetNormalTilingButton = normalComp.Find<UIButton>("Reset");
		this.m_ResetNormalTilingButton.eventClick += new MouseEventHandler(this.ResetNormalTiling);
		this.m_NormalTilingCliffSandValue = normalComp.Find("CliffSand").Find<UITextField>("Value");
		this.m_NormalTilingCliffSandValue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnAssignTilingCliffSandNormalValue);
		this.m_NormalTilingCliffSand = base.Find("TilingNormal").Find("CliffSand").Find<UISlider>("Slider");
		this.m_NormalTilingCliffSand.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnAssignTilingCliffSandNormal);

		// Checkboxes respond on eventCheckChanged.
		UIComponent geomDetailComp = base.Find("GeometryDetail");
		this.m_ResetGeometryButton = geomDetailComp.Find<UIButton>("Reset");
		this.m_ResetGeometryButton.eventClick += new MouseEventHandler(this.ResetGeometry);
		this.m_GrassGeometryEnabled = geomDetailComp.Find("GrassDetail").Find<UICheckBox>("Value");
		this.m_GrassGeometryEnabled.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnGrassGeometryChanged);
		this.m_FertileGeometryEnabled = geomDetailComp.Find("FertileDetail").Find<UICheckBox>("Value");
		this.m_FertileGeometryEnabled.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnFertileGeometryChanged);
		this.m_RocksGeometryEnabled = geomDetailComp.Find("RockDetail").Find<UICheckBox>("Value");
		this.m_RocksGeometryEnabled.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnRocksGeometryChanged);

		// Offset fields respond on submission and always rewrite their own text afterwards.
		UIComponent offsComp = base.Find("Offsets");
		this.m_ResetOffsetsButton = offsComp.Find<UIButton>("Reset");
		this.m_ResetOffsetsButton.eventClick += new MouseEventHandler(this.ResetOffsets);
		this.m_GrassOffsetPollutionRed = offsComp.Find<UITextField>("GrassPollutionOffsetValueRed");
		this.m_GrassOffsetPollutionRed.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetPollutionRedChanged);
		this.m_GrassOffsetPollutionGreen = offsComp.Find<UITextField>("GrassPollutionOffsetValueGreen");
		this.m_GrassOffsetPollutionGreen.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetPollutionGreenChanged);
		this.m_GrassOffsetPollutionBlue = offsComp.Find<UITextField>("GrassPollutionOffsetValueBlue");
		this.m_GrassOffsetPollutionBlue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetPollutionBlueChanged);
		this.m_GrassOffsetFieldRed = offsComp.Find<UITextField>("GrassFieldOffsetValueRed");
		this.m_GrassOffsetFieldRed.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetFieldRedChanged);
		this.m_GrassOffsetFieldGreen = offsComp.Find<UITextField>("GrassFieldOffsetValueGreen");
		this.m_GrassOffsetFieldGreen.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetFieldGreenChanged);
		this.m_GrassOffsetFieldBlue = offsComp.Find<UITextField>("GrassFieldOffsetValueBlue");
		this.m_GrassOffsetFieldBlue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetFieldBlueChanged);
		this.m_GrassOffsetFertilityRed = offsComp.Find<UITextField>("GrassFertilityOffsetValueRed");
		this.m_GrassOffsetFertilityRed.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetFertilityRedChanged);
		this.m_GrassOffsetFertilityGreen = offsComp.Find<UITextField>("GrassFertilityOffsetValueGreen");
		this.m_GrassOffsetFertilityGreen.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetFertilityGreenChanged);
		this.m_GrassOffsetFertilityBlue = offsComp.Find<UITextField>("GrassFertilityOffsetValueBlue");
		this.m_GrassOffsetFertilityBlue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetFertilityBlueChanged);
		this.m_GrassOffsetForestRed = offsComp.Find<UITextField>("GrassForestOffsetValueRed");
		this.m_GrassOffsetForestRed.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetForestRedChanged);
		this.m_GrassOffsetForestGreen = offsComp.Find<UITextField>("GrassForestOffsetValueGreen");
		this.m_GrassOffsetForestGreen.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetForestGreenChanged);
		this.m_GrassOffsetForestBlue = offsComp.Find<UITextField>("GrassForestOffsetValueBlue");
		this.m_GrassOffsetForestBlue.eventTextSubmitted += new PropertyChangedEventHandler<string>(this.OnGrassOffsetForestBlueChanged);
	}

	/// <summary>
	/// Tints the row that holds the hovered sprite (the event source's parent), not the sprite
	/// itself.
	/// </summary>
	private void OnHoverTexture(UIComponent c, UIMouseEventParameter p) {
		p.source.parent.color = this.m_HoverColor;
	}

	/// <summary>
	/// Restores the row tint when the pointer leaves.
	/// </summary>
	private void OnUnhoverTexture(UIComponent c, UIMouseEventParameter p) {
		p.source.parent.color = this.m_NormalColor;
	}

	private void Awake() {

	}

	/// <summary>
	/// Single-sprite version of ToggleNormalCliffSandEvents for diffuse sprites, used around
	/// CompressThreaded. While detached, the sprite shows the "Compressing" tooltip.
	/// </summary>
	private void ToggleTextureEvents(UITextureSprite s, bool value) {
		if (value) {
			s.eventMouseEnter += new MouseEventHandler(this.OnHoverTexture);
			s.eventMouseLeave += new MouseEventHandler(this.OnUnhoverTexture);
			s.eventClick += new MouseEventHandler(this.OnTextureClicked);
			s.tooltip = null;
		} else {
			s.eventMouseEnter -= new MouseEventHandler(this.OnHoverTexture);
			s.eventMouseLeave -= new MouseEventHandler(this.OnUnhoverTexture);
			s.eventClick -= new MouseEventHandler(this.OnTextureClicked);
			s.tooltip = Locale.Get("LOADSTATUS", "Compressing");
		}
	}

	/// <summary>
	/// Opens the texture picker for a normal sprite. On confirm (ret 1), the picked texture
	/// replaces the cliff or the sand half of the combined normal map, and the current combined
	/// texture supplies the other half.
	/// </summary>
	private void OnNormalTextureClicked(UIComponent c, UIMouseEventParameter p) {
		// The source sprite is taken from the event parameter; a source that is not a
		// UITextureSprite is ignored.
		UITextureSprite uITextureSprite = ((UIComponentEventParameter)p).source as UITextureSprite;
		if ((UnityEngine.Object)uITextureSprite != (UnityEngine.Object)null) {
			TexturePicker tp = UIView.library.Get<TexturePicker>("TexturePicker");
			tp.ShowModal(uITextureSprite, TexturePicker.Type.ThemeTextures, delegate (UIComponent comp, int ret) {
				if (ret == 1) {
					// A pick for the cliff sprite keeps the current map's blue and alpha
					// (useSandBA true). A pick for the sand sprite moves the new texture's red and
					// green into blue and alpha.
					if (uITextureSprite == this.m_NormalCliff) {
						this.SetCliffSandNormalTextureAsync((tp.selectedTexture as Texture2D), Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal, true);
					} else {
						this.SetCliffSandNormalTextureAsync(Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal, (tp.selectedTexture as Texture2D), false);
					}
				}
			});
		}
	}

	/// <summary>
	/// Opens the picker for a diffuse sprite. On confirm, the uncompressed selection is shown and
	/// applied straight away; the sprite is then locked while a compressed copy is built and
	/// swapped in.
	/// </summary>
	private void OnTextureClicked(UIComponent c, UIMouseEventParameter p) {
		UITextureSprite uITextureSprite = ((UIComponentEventParameter)p).source as UITextureSprite;
		if ((UnityEngine.Object)uITextureSprite != (UnityEngine.Object)null) {
			TexturePicker tp = UIView.library.Get<TexturePicker>("TexturePicker");
			tp.ShowModal(uITextureSprite, TexturePicker.Type.ThemeTextures, delegate (UIComponent comp, int ret) {
				if (ret == 1) {
					// This assignment raises eventTextureChanged, so the terrain uses the
					// uncompressed pick until compression finishes.
					uITextureSprite.texture = tp.selectedTexture;
					// The sprite is detached before dispatch so it cannot be picked again
					// mid-compression.
					this.ToggleTextureEvents(uITextureSprite, false);
					this.CompressThreaded(uITextureSprite, tp.selectedImage);
				}
			});
		}
	}

	/// <summary>
	/// Compresses the image on a worker, then creates the texture on the main dispatcher and
	/// assigns it to the sprite. That assignment runs the sprite's OnAssignDiffuse handler again
	/// with the compressed texture. Registration with LoadSaveStatus follows the same rules as in
	/// SetCliffSandNormalTextureAsync.
	/// </summary>
	private void CompressThreaded(UITextureSprite s, Image im) {
		try {
			Task task = ThreadHelper.taskDistributor.Dispatch(delegate {
				im.Compress(true, true);
				// The worker waits for the main-thread step, so the task ends only once the
				// compressed texture is in place and the sprite is attached again.
				ThreadHelper.dispatcher.Dispatch(delegate {
					s.texture = (Texture)im.CreateTexture();
					this.ToggleTextureEvents(s, true);
				}).Wait();
			});
			if (LoadSaveStatus.activeTask != null) {
				AsyncTaskWrapper asyncTaskWrapper = (LoadSaveStatus.activeTask as AsyncTaskWrapper);
				if (asyncTaskWrapper != null) {
					asyncTaskWrapper.AddTask(task);
				}
			} else {
				AsyncTaskWrapper newTaskWrapper = new AsyncTaskWrapper("Compressing", task);
				LoadSaveStatus.activeTask = newTaskWrapper;
			}
		} catch (Exception ex) {
			// If dispatch fails, the sprite is unlocked at once and the uncompressed selection
			// stays in place.
			this.ToggleTextureEvents(s, true);
			Debug.LogError(ex.GetType().ToString() + " " + ex.Message + Environment.StackTrace);
		}
	}

	/// <summary>
	/// Starts hidden, because Show only animates when the panel is not visible.
	/// </summary>
	private void Start() {
		this.component.Hide();
	}

	/// <summary>
	/// Slides the panel in. startYPos is the parent's bottom edge, and the panel moves from
	/// m_SafeMargin below that edge to its own height above it. Example: parent at y 0 with height
	/// 1080, panel height 300, margin 20; y animates from 1100 to 780 over m_ShowHideTime seconds.
	/// Does nothing if the panel is already visible.
	/// </summary>
	public void Show() {
		if (!this.component.isVisible) {
			float startYPos = this.component.parent.relativePosition.y + this.component.parent.size.y;
			this.component.Show();
			// The animation is keyed by this type's name, and each frame changes only the y of
			// relativePosition, leaving x and z as they are.
			ValueAnimator.Animate(base.GetType().ToString(), delegate (float val) {
				Vector3 relativePosition = this.component.relativePosition;
				relativePosition.y = val;
				this.component.relativePosition = relativePosition;
			}, new AnimatedFloat(startYPos + this.m_SafeMargin, startYPos - this.component.size.y, this.m_ShowHideTime, this.m_ShowEasingType));
		}
	}

	/// <summary>
	/// Reverse of Show: y goes from the parent's bottom minus the panel's height to m_SafeMargin
	/// below the bottom. The component is hidden only in the completion callback, so it stays
	/// visible while it slides out.
	/// </summary>
	public void Hide() {
		if (this.component.isVisible) {
			float startYPos = this.component.parent.relativePosition.y + this.component.parent.size.y;
			ValueAnimator.Animate(base.GetType().ToString(), delegate (float val) {
				Vector3 relativePosition = this.component.relativePosition;
				relativePosition.y = val;
				this.component.relativePosition = relativePosition;
			}, new AnimatedFloat(startYPos - this.component.size.y, startYPos + this.m_SafeMargin, this.m_ShowHideTime, this.m_HideEasingType), delegate {
				this.component.Hide();
			});
		}
	}
}
