/*
 * Drives a collapsible editor panel that grows out of a 37-pixel-high strip. Awake records the
 * designed size and collapses the component to zero width, and the show and hide methods animate
 * its width and height back and forth with ValueAnimator. A header strip appears whenever the tree
 * or prop tool is active and shows a combined tree and prop count. The full panel holds checkboxes
 * that, while it is open, mirror whether the map has water at one tile, outside connections by
 * transport type and unlockable natural resources. Update drives everything each frame: a one-time
 * auto-show after loading in the map editor, the header check, the checkbox refresh and the
 * auto-hide countdown.
 */
using ICities;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;

public class AssetEditorChirpPanel : ToolsModifierControl {
	private UIPanel m_ClipRegion;
	private UILabel m_Header;
	public AudioClip m_NotificationSound;
	private UICheckBox m_WaterTile0;
	private UICheckBox m_ShipConnections;
	private UICheckBox m_TrainConnections;
	private UICheckBox m_PlaneConnections;
	private UICheckBox m_RoadInConnections;
	private UICheckBox m_RoadOutConnections;
	private UICheckBox m_ResourceOil;
	private UICheckBox m_ResourceOre;
	private UICheckBox m_ResourceForest;
	private UICheckBox m_ResourceFertility;
	public float m_MessageTimeout = 6f;
	public float m_ShowHideTime = 0.3f;
	public EasingType m_ShowEasingType = EasingType.QuartEaseOut;
	public EasingType m_HideEasingType = EasingType.QuartEaseOut;
	/// <summary>
	/// Seconds after loading, in the map editor only, before the panel opens by itself;
	/// m_ShowTimeAfterLoadTime is the timeout it then receives.
	/// </summary>
	public float m_ShowAfterLoadTime = 2f;
	public float m_ShowTimeAfterLoadTime = 4f;
	/// <summary>
	/// Size the component had in the layout, captured in Awake before collapsing; every expand
	/// animation targets it and every collapse starts from it.
	/// </summary>
	private Vector2 m_DefaultSize;
	/// <summary>
	/// Set at the start of Show and cleared only when a hide animation completes, so it stays true
	/// while the panel is still shrinking.
	/// </summary>
	private bool m_Showing;
	/// <summary>
	/// Seconds left before auto-hide; zero or less means the panel stays open until it is hidden
	/// explicitly.
	/// </summary>
	private float m_Timeout;
	/// <summary>
	/// Counts up from zero after load, and is set to -1 once the auto-show has fired so that it
	/// never fires again.
	/// </summary>
	private float m_TimeSinceLoaded;

	public void Expand() {
		// A zero timeout never passes the positive check in Update's countdown, so the panel stays
		// open until Collapse or Hide.
		this.Expand(0f);
	}

	public void Expand(float timeout) {
		this.Show(timeout);
	}

	public void Collapse() {
		this.Hide();
	}

	private void Awake() {
		this.m_Header = this.Find<UILabel>("Header");
		this.m_ClipRegion = this.Find<UIPanel>("ClipRegion");
		// The designed size must be read first, because the next line overwrites it with the
		// collapsed strip of zero width and 37 high.
		this.m_DefaultSize = base.component.size;
		base.component.size = new Vector2(0f, 37f);
		this.m_ClipRegion.Hide();
		this.m_Header.Hide();
		this.m_WaterTile0 = this.Find<UICheckBox>("WaterTile0");
		this.m_ShipConnections = this.Find<UICheckBox>("ShipConnections");
		this.m_TrainConnections = this.Find<UICheckBox>("TrainConnections");
		this.m_PlaneConnections = this.Find<UICheckBox>("PlaneConnections");
		this.m_RoadInConnections = this.Find<UICheckBox>("RoadInConnections");
		this.m_RoadOutConnections = this.Find<UICheckBox>("RoadOutConnections");
		this.m_ResourceOil = this.Find<UICheckBox>("ResourceOil");
		this.m_ResourceOre = this.Find<UICheckBox>("ResourceOre");
		this.m_ResourceForest = this.Find<UICheckBox>("ResourceForest");
		this.m_ResourceFertility = this.Find<UICheckBox>("ResourceFertility");
	}

	private void OnEnable() {
	}

	private void OnDisable() {
	}

	public void ShowHeader() {
		if (!this.m_Header.isVisible) {
			this.m_Header.Show();
			// With the full panel closed, the strip itself has to grow from zero width, so the
			// clip region is shown and the width is animated to the default while the height is
			// pinned at 37.
			if (!this.m_Showing) {
				this.m_ClipRegion.Show();
				ValueAnimator.Animate("EditorChirpPanelX", delegate(float val) {
					// Animation callbacks run on later frames, so each one checks that the
					// component still exists before resizing it.
					if (base.component != null) {
						Vector2 size = base.component.size;
						size.x = val;
						size.y = 37f;
						base.component.size = size;
					}
				}, new AnimatedFloat(0f, this.m_DefaultSize.x, this.m_ShowHideTime, this.m_ShowEasingType));
			}
			// The header fades in over the same duration as the strip widens.
			ValueAnimator.Animate("EditorChirpPanelHeader", delegate(float val) {
				if (this.m_Header != null) {
					this.m_Header.opacity = val;
				}
			}, new AnimatedFloat(0f, 1f, this.m_ShowHideTime, this.m_ShowEasingType));
		}
	}

	public void HideHeader() {
		if (this.m_Header.isVisible) {
			// An open full panel keeps its width, so only the header fades; otherwise the strip
			// also shrinks back to zero width and the clip region is hidden when that finishes.
			if (!this.m_Showing) {
				ValueAnimator.Animate("EditorChirpPanelX", delegate(float val) {
					if (base.component != null) {
						Vector2 size = base.component.size;
						size.x = val;
						size.y = 37f;
						base.component.size = size;
					}
				}, new AnimatedFloat(this.m_DefaultSize.x, 0f, this.m_ShowHideTime, this.m_ShowEasingType), delegate {
					this.m_ClipRegion.Hide();
				});
			}
			ValueAnimator.Animate("EditorChirpPanelHeader", delegate(float val) {
				if (this.m_Header != null) {
					this.m_Header.opacity = val;
				}
			}, new AnimatedFloat(1f, 0f, this.m_ShowHideTime, this.m_ShowEasingType), delegate {
				// The label is hidden only once the fade has reached zero opacity.
				this.m_Header.Hide();
			});
		}
	}

	public void Show(float timeout) {
		// The timeout is taken only when opening; calling Show on an open panel leaves the running
		// countdown as it is.
		if (!this.m_Showing) {
			this.m_Timeout = timeout;
		}
		if (!this.m_Showing) {
			this.m_Showing = true;
			this.m_ClipRegion.Show();
			// With the header strip already at full width, only the height grows from 37 to the
			// default. From a collapsed strip the width grows first and the height follows in the
			// completion callback, so opening takes twice m_ShowHideTime, e.g. 0.6 s with the
			// default 0.3.
			if (this.m_Header.isVisible) {
				ValueAnimator.Animate("EditorChirpPanelY", delegate(float val) {
					if (base.component != null) {
						Vector2 size = base.component.size;
						size.y = val;
						base.component.size = size;
					}
				}, new AnimatedFloat(37f, this.m_DefaultSize.y, this.m_ShowHideTime, this.m_ShowEasingType));
			} else {
				ValueAnimator.Animate("EditorChirpPanelX", delegate(float val) {
					if (base.component != null) {
						Vector2 size = base.component.size;
						size.x = val;
						base.component.size = size;
					}
				}, new AnimatedFloat(0f, this.m_DefaultSize.x, this.m_ShowHideTime, this.m_ShowEasingType), delegate {
					ValueAnimator.Animate("EditorChirpPanelY", delegate(float val) {
						if (base.component != null) {
							Vector2 size = base.component.size;
							size.y = val;
							base.component.size = size;
						}
					}, new AnimatedFloat(37f, this.m_DefaultSize.y, this.m_ShowHideTime, this.m_ShowEasingType));
				});
			}
		}
	}

	public void Hide() {
		// Reverses Show: the height always shrinks to the 37-pixel strip first. If the header is
		// still visible, the strip keeps its full width for it; otherwise the width then shrinks
		// to zero and the clip region is hidden. Because m_Showing is cleared only in the last
		// callback, Show calls are ignored while the panel is closing.
		if (this.m_Showing) {
			if (this.m_Header.isVisible) {
				ValueAnimator.Animate("EditorChirpPanelY", delegate(float val) {
					if (base.component != null) {
						Vector2 size = base.component.size;
						size.y = val;
						base.component.size = size;
					}
				}, new AnimatedFloat(this.m_DefaultSize.y, 37f, this.m_ShowHideTime, this.m_ShowEasingType), delegate {
					this.m_Showing = false;
				});
			} else {
				ValueAnimator.Animate("EditorChirpPanelY", delegate(float val) {
					if (base.component != null) {
						Vector2 size = base.component.size;
						size.y = val;
						base.component.size = size;
					}
				}, new AnimatedFloat(this.m_DefaultSize.y, 37f, this.m_ShowHideTime, this.m_ShowEasingType), delegate {
					ValueAnimator.Animate("EditorChirpPanelX", delegate(float val) {
						if (base.component != null) {
							Vector2 size = base.component.size;
							size.x = val;
							base.component.size = size;
						}
					}, new AnimatedFloat(this.m_DefaultSize.x, 0f, this.m_ShowHideTime, this.m_ShowEasingType), delegate {
						this.m_ClipRegion.Hide();
						this.m_Showing = false;
					});
				});
			}
		}
	}

	public void OnMouseDown(UIComponent component, UIMouseEventParameter p) {
		// Any click on the panel cancels auto-hide and keeps it open until Collapse or Hide.
		this.m_Timeout = 0f;
	}

	private void Update() {
		// Example with the defaults: the timer adds each frame's time, and on the first frame it
		// exceeds 2 seconds it is set to -1 and the panel opens with a 4-second timeout. After
		// that, neither branch runs again.
		if (Singleton<ToolManager>.exists && Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.MapEditor) {
			if (this.m_TimeSinceLoaded > this.m_ShowAfterLoadTime) {
				this.m_TimeSinceLoaded = -1f;
				this.Show(this.m_ShowTimeAfterLoadTime);
			} else if (this.m_TimeSinceLoaded >= 0f) {
				this.m_TimeSinceLoaded += Time.deltaTime;
			}
		}
		this.UpdateHeader();
		this.UpdateRequirements();
		// Hide is called once, on the frame the timeout crosses zero; after that the positive
		// check fails.
		if (this.m_Showing && this.m_Timeout > 0f) {
			this.m_Timeout -= Time.deltaTime;
			if (this.m_Timeout <= 0f) {
				this.Hide();
			}
		}
	}

	public void Toggle() {
	}

	private void UpdateRequirements() {
		// Skipped while the panel is collapsed.
		if (this.m_Showing) {
			// Only the resources of tile (2, 2) are read, and only the water amount from this call
			// is used.
			var tile = 2;
			uint ore;
			uint oil;
			uint forest;
			uint fertility;
			uint water;
			Singleton<NaturalResourceManager>.instance.GetTileResources(tile, tile, out ore, out oil, out forest, out fertility, out water);
			this.m_WaterTile0.isChecked = (water != 0u);
			int incoming;
			int outgoing;
			// Transport connections are judged by their incoming count only; roads check incoming
			// and outgoing separately.
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out incoming, out outgoing);
			this.m_ShipConnections.isChecked = (incoming != 0);
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out incoming, out outgoing);
			this.m_TrainConnections.isChecked = (incoming != 0);
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out incoming, out outgoing);
			this.m_PlaneConnections.isChecked = (incoming != 0);
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out incoming, out outgoing);
			this.m_RoadInConnections.isChecked = (incoming != 0);
			this.m_RoadOutConnections.isChecked = (outgoing != 0);
			// The same out variables are reused for the map-wide unlockable resource totals, and
			// any nonzero amount ticks its box.
			Singleton<NaturalResourceManager>.instance.CalculateUnlockableResources(out ore, out oil, out forest, out fertility, out water);
			this.m_ResourceOil.isChecked = (oil != 0u);
			this.m_ResourceOre.isChecked = (ore != 0u);
			this.m_ResourceFertility.isChecked = (fertility != 0u);
			this.m_ResourceForest.isChecked = (forest != 0u);
		}
	}

	private void UpdateHeader() {
		// Runs every frame. With the tree or the prop tool active, the header shows trees plus
		// props formatted into the localized text, with 64 passed as the second argument; with any
		// other tool, the header is hidden.
		if (GetCurrentTool<TreeTool>() != null) {
			if (!this.m_Header.isVisible)
				this.ShowHeader();
			if (Singleton<TreeManager>.exists) {
				this.m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_TREESNPROPS"), new object[] { Singleton<TreeManager>.instance.m_treeCount + Singleton<PropManager>.instance.m_propCount, 64.ToString() });
			}
		} else if (GetCurrentTool<PropTool>() != null) {
			if (!this.m_Header.isVisible)
				this.ShowHeader();
			if (Singleton<PropManager>.exists) {
				this.m_Header.text = StringUtils.SafeFormat(Locale.Get("CHIRPHEADER_TREESNPROPS"), new object[] { Singleton<PropManager>.instance.m_propCount + Singleton<TreeManager>.instance.m_treeCount, 64.ToString() });
			}
		} else
			this.HideHeader();
	}
}
