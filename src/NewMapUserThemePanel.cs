/*
 * Lists user map themes as a strip of thumbnails and starts a new map in the map editor using the
 * chosen theme with the built-in terrain map of the same environment. Selection, scrolling and
 * input follow the same scheme as the built-in theme panel, under their own animation names.
 * Refresh lists only published themes, adds the package author to the name, and uses
 * m_DefaultTexture when a theme has no image. A theme whose loading throws is logged and skipped.
 * OnCreate asks for confirmation before using a theme that is not from the workshop, and
 * CreateRoutine builds the simulation metadata and loads the level.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class NewMapUserThemePanel : LoadSavePanelBase<MapThemeMetaData>
{
	public UITextureSprite m_BuiltinSnapshotTemplate;

	/// <summary>
	/// Shown for themes that have no image of their own.
	/// </summary>
	public Texture m_DefaultTexture;

	[SerializeField]
	private NewMapPanel m_Owner;

	private UIButton m_Create;

	private UILabel m_ThemeName;

	private UIScrollablePanel m_Container;

	private UIButton m_Previous;

	private UIButton m_Next;

	/// <summary>
	/// Index shared by the listing and the container's children, which Refresh builds in the same
	/// order.
	/// </summary>
	private int m_SelectedIndex;

	public float m_InterpSpeed = 0.18f;

	public Vector2 m_MinSize = new Vector2(157f, 114f);

	public Vector2 m_MaxSize = new Vector2(368f, 267f);

	private float m_AccumulatedMouseWheelDelta = 0f;

	public int selectedIndex
	{
		get
		{
			return this.m_SelectedIndex;
		}
		set
		{
			if (this.m_SelectedIndex != value)
			{
				UIComponent currentComponent = (this.m_SelectedIndex >= 0 && this.m_SelectedIndex < this.m_Container.childCount) ? this.m_Container.components [this.m_SelectedIndex] : null;
				if (currentComponent != null)
				{
					// These names differ from the built-in panel's "NewMap" and "Select", so the
					// two panels never share an animation name. The index suffix keeps the
					// shrinking and growing thumbnails apart.
					ValueAnimator.Animate("NewMapUser" + this.m_SelectedIndex, delegate(float val)
					{
						if (currentComponent != null)
						{
							currentComponent.size = Vector2.Lerp(this.m_MinSize, this.m_MaxSize, val);
						}
					}, new AnimatedFloat(1f, 0f, this.m_InterpSpeed));
				}
				UIComponent nextComponent = (value >= 0 && value < this.m_Container.childCount) ? this.m_Container.components [value] : null;
				if (nextComponent != null)
				{
					this.m_SelectedIndex = value;
					this.m_ThemeName.text = this.GetListingItem(this.m_SelectedIndex);
					this.m_Previous.isEnabled = (this.m_SelectedIndex > 0);
					this.m_Next.isEnabled = (this.m_SelectedIndex < this.m_Container.childCount - 1);
					ValueAnimator.Animate("NewMapUser" + this.m_SelectedIndex, delegate(float val)
					{
						if (nextComponent != null)
						{
							nextComponent.size = Vector2.Lerp(this.m_MinSize, this.m_MaxSize, val);
						}
					}, new AnimatedFloat(0f, 1f, this.m_InterpSpeed));
					// The target scroll centres the selected thumbnail: CalculatePosition minus
					// half the container width.
					ValueAnimator.Animate("SelectUser", delegate(float val)
					{
						this.m_Container.scrollPosition = new Vector2(val, 0f);
					}, new AnimatedFloat(this.m_Container.scrollPosition.x, this.CalculatePosition(this.m_SelectedIndex) - this.m_Container.size.x * 0.5f, this.m_InterpSpeed));
				}
			}
		}
	}

	/// <summary>
	/// Immediate form of the setter, used after a rebuild. It runs no animation, and the new
	/// thumbnail is set to full size even if the index is unchanged.
	/// </summary>
	public void ForceSelectedIndex(int index)
	{
		if (this.m_SelectedIndex != index)
		{
			UIComponent currentComponent = (this.m_SelectedIndex >= 0 && this.m_SelectedIndex < this.m_Container.childCount) ? this.m_Container.components[this.m_SelectedIndex] : null;
			if (currentComponent != null)
			{
				currentComponent.size = this.m_MinSize;
			}
		}
		UIComponent nextComponent = (index >= 0 && index < this.m_Container.childCount) ? this.m_Container.components[index] : null;
		if (nextComponent != null)
		{
			this.m_SelectedIndex = index;
			this.m_ThemeName.text = this.GetListingItem(this.m_SelectedIndex);
			this.m_Previous.isEnabled = (this.m_SelectedIndex > 0);
			this.m_Next.isEnabled = (this.m_SelectedIndex < this.m_Container.childCount - 1);
			nextComponent.size = this.m_MaxSize;
			this.m_Container.scrollPosition = new Vector2(this.CalculatePosition(this.m_SelectedIndex) - this.m_Container.size.x * 0.5f, 0f);
		}
	}

	/// <summary>
	/// Every item before index is at minimum width. With the default sizes and zero padding, index
	/// 1 gives 157 + 184 = 341.
	/// </summary>
	private float CalculatePosition(int index)
	{
		return (this.m_MinSize.x + this.m_Container.autoLayoutPadding.horizontal) * index + (this.m_MaxSize.x + this.m_Container.autoLayoutPadding.horizontal) * 0.5f;
	}

	protected override void Awake()
	{
		base.Awake();
		this.m_Create = base.Find<UIButton>("Create");
		this.m_ThemeName = base.Find<UILabel>("ThemeName");
		this.m_Container = base.Find<UIScrollablePanel>("Container");
		this.m_Container.eventMouseWheel += new MouseEventHandler(this.OnContainerMouseWheel);
		this.m_Previous = base.Find<UIButton>("Prev");
		this.m_Previous.eventClick += new MouseEventHandler(this.OnSelectPrevious);
		this.m_Previous.eventDoubleClick += new MouseEventHandler(this.OnSelectPrevious);
		this.m_Next = base.Find<UIButton>("Next");
		this.m_Next.eventClick += new MouseEventHandler(this.OnSelectNext);
		this.m_Next.eventDoubleClick += new MouseEventHandler(this.OnSelectNext);
		this.Refresh();
	}

	public void OnContainerMouseWheel(UIComponent c, UIMouseEventParameter p)
	{
		this.m_AccumulatedMouseWheelDelta += p.wheelDelta;
		// A negative total steps right and a positive one steps left. The total resets after each
		// step, so every step needs a full unit of wheel movement.
		if (this.m_AccumulatedMouseWheelDelta <= -1f)
		{
			this.SelectNext();
			this.m_AccumulatedMouseWheelDelta = 0f;
		}
		else if (this.m_AccumulatedMouseWheelDelta >= 1f)
		{
			this.SelectPrevious();
			this.m_AccumulatedMouseWheelDelta = 0f;
		}
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			this.Refresh();
			base.component.Focus();
		}
	}

	public void OnSelectNext(UIComponent comp, UIMouseEventParameter p)
	{
		if (!p.used)
		{
			this.SelectNext();
			p.Use();
		}
	}

	public void OnSelectPrevious(UIComponent comp, UIMouseEventParameter p)
	{
		if (!p.used)
		{
			this.SelectPrevious();
			p.Use();
		}
	}

	private void SelectPrevious()
	{
		if (this.selectedIndex > 0)
		{
			this.selectedIndex--;
		}
	}

	private void SelectNext()
	{
		if (this.selectedIndex < this.m_Container.childCount - 1)
		{
			this.selectedIndex++;
		}
	}

	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used)
		{
			if (p.keycode == KeyCode.RightArrow)
			{
				this.SelectNext();
				p.Use();
			}
			else if (p.keycode == KeyCode.LeftArrow)
			{
				this.SelectPrevious();
				p.Use();
			}
			else if (p.keycode == KeyCode.Return)
			{
				// Return goes straight to OnCreate, which returns at once when nothing is listed.
				this.OnCreate();
				p.Use();
			}
		}
	}

	protected override void Refresh()
	{
		using (AutoProfile.Start("NewMapUserPanel.Refresh()"))
		{
			UITemplateManager.ClearInstances(this.m_BuiltinSnapshotTemplate.name);
			this.ClearListing();
			bool snowFallOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
			Package.Asset[] assets = PackageManager.FilterAssets(new Package.AssetType[]
			{
				UserAssetType.MapThemeMetaData
			});
			foreach (Package.Asset asset in assets)
			{
				if (asset != null && asset.isEnabled)
				{
					// The per-asset try keeps one broken theme from stopping the rest of the
					// rebuild.
					try
					{
						MapThemeMetaData metaData = asset.Instantiate<MapThemeMetaData>();
						metaData.SetSelfRef(asset);
						if (metaData.environment != "Winter" || snowFallOwned)
						{
							// Only themes marked published are listed; the rest are skipped
							// without a message.
							if (metaData.isPublished)
							{
								string name = metaData.name;
								// The author is added as a localized "PACKAGEAUTHOR" suffix in
								// parentheses, and only when the package names one.
								if (!string.IsNullOrEmpty(asset.package.packageAuthor))
								{
									name = name + " (" + LocaleFormatter.FormatGeneric("PACKAGEAUTHOR", new object[]
									{
										ResolveName(asset.package.packageAuthor)
									}) + ")";
								}
								this.AddToListing(name, asset, metaData);
								GameObject asGameObject = UITemplateManager.GetAsGameObject(this.m_BuiltinSnapshotTemplate.name);
								UITextureSprite component = this.m_Container.AttachUIComponent(asGameObject) as UITextureSprite;
								component.eventClick += ((UIComponent c, UIMouseEventParameter p) =>
								{
									// zOrder equals the listing index because each thumbnail is
									// attached right after its listing entry.
									this.selectedIndex = p.source.zOrder;
								});
								component.size = this.m_MinSize;
								if (metaData.imageRef != null)
								{
									component.texture = metaData.imageRef.Instantiate<Texture>();
									component.texture.wrapMode = TextureWrapMode.Clamp;
								}
								else
								{
									component.texture = this.m_DefaultTexture;
								}
							}
						}
					}
					catch (Exception e)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + e);
					}
				}
			}
			if (this.GetListingCount() == 0)
			{
				this.m_ThemeName.text = Locale.Get("NEWMAP_NOTHEME");
				this.m_Create.isEnabled = false;
			}
			else
			{
				this.m_Create.isEnabled = true;
			}
			this.m_Previous.isEnabled = false;
			this.m_Next.isEnabled = false;
			// Selects the first theme. With an empty listing there is no child at index 0, so the
			// label keeps the no-theme text and Prev/Next stay disabled.
			this.ForceSelectedIndex(0);
		}
	}

	public void OnCreate()
	{
		// Covers Return on an empty list, since OnKeyDown does not check the Create button.
		if (this.GetListingCount() == 0)
		{
			return;
		}
		MapThemeMetaData selectedMetaData = this.GetListingMetaData(this.selectedIndex);
		// A theme that is not from the workshop needs the user to confirm, and only a result of 1
		// goes on to create.
		if (selectedMetaData != null && !this.IsListingItemFromWorkshop(this.selectedIndex))
		{
			ConfirmPanel.ShowModal("NEWMAP_UNPUBLISHED_THEME", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					this.CreateRoutine();
				}
			});
		}
		else
		{
			this.CreateRoutine();
		}
	}

	private void CreateRoutine()
	{
		this.CloseEverything();
		// Read again here because CreateRoutine is also reached from the confirm callback.
		MapThemeMetaData selectedMetaData = this.GetListingMetaData(this.selectedIndex);
		SimulationMetaData ss = new SimulationMetaData();
		ss.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
		ss.m_WorkshopPublishedFileId = PublishedFileId.invalid;
		ss.m_newMapAppVersion = 180610064u;
		ss.m_updateMode = SimulationManager.UpdateMode.NewMap;
		// The theme travels in the metadata, while the terrain comes from the built-in map for the
		// theme's environment.
		ss.m_MapThemeMetaData = selectedMetaData;
		ss.m_invertTraffic = ((!m_Owner.InvertTraffic) ? SimulationMetaData.MetaBool.False : SimulationMetaData.MetaBool.True);
		// For environment "Winter" the asset looked up is "System.BuiltinTerrainMap-Winter".
		string name = "System.BuiltinTerrainMap-" + selectedMetaData.environment;
		Package.Asset asset = PackageManager.FindAssetByName(name);
		SystemMapMetaData systemMapMetaData = asset.Instantiate<SystemMapMetaData>();
		// Loads the built-in map's asset reference into the MapEditor scene, then hides the whole
		// new-map panel.
		LoadingManager.instance.LoadLevel(systemMapMetaData.assetRef, "MapEditor", "InMapEditor", ss, false);
		UIView.library.Hide("NewMapPanel", 1);
	}
}
