/*
 * Shows the built-in map themes as a horizontal strip of thumbnails and starts a new map in the
 * map editor from the chosen one. Refresh rebuilds the listing entries and the thumbnails
 * together, so a listing index and a container child index name the same theme, and then selects
 * the first entry. Arrow keys, the Prev/Next buttons, the mouse wheel and clicks on a thumbnail
 * all go through selectedIndex. That setter animates the old thumbnail down and the new one up,
 * and scrolls the new one to the centre. OnCreate passes the selection and the owner's traffic
 * option to the loading manager.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class NewMapBuiltinThemePanel : LoadSavePanelBase<SystemMapMetaData>
{
	public UITextureSprite m_BuiltinSnapshotTemplate;

	[SerializeField]
	private NewMapPanel m_Owner;

	private UIButton m_Create;

	private UILabel m_ThemeName;

	private UIScrollablePanel m_Container;

	private UIButton m_Previous;

	private UIButton m_Next;

	/// <summary>
	/// Index into both the listing and the container's children, which Refresh builds in the same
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
					// The animation name carries the index, so the old thumbnail's shrink and the
					// new thumbnail's grow run under different names.
					ValueAnimator.Animate("NewMap" + this.m_SelectedIndex, delegate(float val)
					{
						if (currentComponent != null)
						{
							currentComponent.size = Vector2.Lerp(this.m_MinSize, this.m_MaxSize, val);
						}
					}, new AnimatedFloat(1f, 0f, this.m_InterpSpeed));
				}
				// The label and the Prev/Next buttons change only when the new index names an
				// existing child: Prev is off at index 0, and Next is off at the last child.
				UIComponent nextComponent = (value >= 0 && value < this.m_Container.childCount) ? this.m_Container.components [value] : null;
				if (nextComponent != null)
				{
					this.m_SelectedIndex = value;
					this.m_ThemeName.text = this.GetListingItem(this.m_SelectedIndex);
					this.m_Previous.isEnabled = (this.m_SelectedIndex > 0);
					this.m_Next.isEnabled = (this.m_SelectedIndex < this.m_Container.childCount - 1);
					ValueAnimator.Animate("NewMap" + this.m_SelectedIndex, delegate(float val)
					{
						if (nextComponent != null)
						{
							nextComponent.size = Vector2.Lerp(this.m_MinSize, this.m_MaxSize, val);
						}
					}, new AnimatedFloat(0f, 1f, this.m_InterpSpeed));
					// Scrolls from the current offset to the one that puts the selected
					// thumbnail's centre in the middle of the container.
					ValueAnimator.Animate("Select", delegate(float val)
					{
						this.m_Container.scrollPosition = new Vector2(val, 0f);
					}, new AnimatedFloat(this.m_Container.scrollPosition.x, this.CalculatePosition(this.m_SelectedIndex) - this.m_Container.size.x * 0.5f, this.m_InterpSpeed));
				}
			}
		}
	}

	/// <summary>
	/// Has the same effect as the selectedIndex setter but applies it at once, setting sizes and
	/// scroll directly with no animation. The new thumbnail is set to full size even when the index
	/// does not change.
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
	/// Horizontal centre of the item at index: index unselected items of width m_MinSize.x plus
	/// padding, then half of the enlarged item. With the default sizes and a horizontal padding of
	/// 10, index 2 gives (157+10)*2 + (368+10)*0.5 = 334 + 189 = 523.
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
		// A negative total moves to the next theme and a positive one to the previous, and the
		// total is reset after each step. Deltas of 0.4, 0.4 and 0.4 sum to 1.2 and select the
		// previous theme on the third event.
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
				// Return creates only when Create is enabled, which means the listing is not
				// empty, but the key is consumed either way.
				if (this.m_Create.isEnabled)
				{
					this.OnCreate();
				}
				p.Use();
			}
		}
	}

	protected override void Refresh()
	{
		using (AutoProfile.Start("NewMapPanel.Refresh()"))
		{
			// Old thumbnails and listing entries are cleared together, so the rebuilt children and
			// entries both start again from index 0.
			UITemplateManager.ClearInstances(this.m_BuiltinSnapshotTemplate.name);
			this.ClearListing();
			bool snowFallOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
			Package.Asset[] assets = PackageManager.FilterAssets(new Package.AssetType[]
			{
				UserAssetType.SystemMapMetaData
			});
			foreach (Package.Asset asset in assets)
			{
				if (asset != null && asset.isEnabled)
				{
					SystemMapMetaData metaData = asset.Instantiate<SystemMapMetaData>();
					// Winter environments are listed only when SteamHelper reports SnowFallDLC as
					// owned; every other environment is always listed.
					if (metaData.environment != "Winter" || snowFallOwned)
					{
						string name = metaData.environment;
						if (Locale.Exists("THEME_NAME", name))
						{
							name = Locale.Get("THEME_NAME", name);
						}
						this.AddToListing(name, asset, metaData);
						GameObject asGameObject = UITemplateManager.GetAsGameObject(this.m_BuiltinSnapshotTemplate.name);
						UITextureSprite component = this.m_Container.AttachUIComponent(asGameObject) as UITextureSprite;
						component.eventClick += ((UIComponent c, UIMouseEventParameter p) =>
						{
							// The clicked thumbnail's zOrder serves as the listing index, because
							// each thumbnail is attached in listing order.
							this.selectedIndex = p.source.zOrder;
						});
						component.size = this.m_MinSize;
						if (metaData.imageRef != null)
						{
							component.texture = metaData.imageRef.Instantiate<Texture>();
							component.texture.wrapMode = TextureWrapMode.Clamp;
						}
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
			// Both buttons start disabled. ForceSelectedIndex(0) re-enables Next when there is
			// more than one thumbnail and leaves both off when the list is empty.
			this.m_Previous.isEnabled = false;
			this.m_Next.isEnabled = false;
			this.ForceSelectedIndex(0);
		}
	}

	public void OnCreate()
	{
		this.CloseEverything();
		SimulationMetaData ss = new SimulationMetaData();
		ss.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
		ss.m_WorkshopPublishedFileId = PublishedFileId.invalid;
		ss.m_newMapAppVersion = 180610064u;
		ss.m_updateMode = SimulationManager.UpdateMode.NewMap;
		ss.m_invertTraffic = ((!m_Owner.InvertTraffic) ? SimulationMetaData.MetaBool.False : SimulationMetaData.MetaBool.True);
		LoadingManager.instance.LoadLevel(this.GetListingData(this.selectedIndex), "MapEditor", "InMapEditor", ss, false);
		UIView.library.Hide("NewMapPanel", 1);
	}
}
