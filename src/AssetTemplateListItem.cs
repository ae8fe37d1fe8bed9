/*
 * Drives a list item button whose image and label take per-state colors and sprites. Its label
 * shortens text that is too wide, ending it with "..." and moving the full text to a tooltip.
 * Awake wires button state changes to UpdateState, label text changes to CutoffText, and label
 * clicks to the parent. Start applies the initial state, and in edit mode Update reapplies it
 * every frame.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;
[ExecuteInEditMode]
public class AssetTemplateListItem : UICustomControl
{
	public UISlicedSprite m_Image;

	public UILabel m_Text;

	/// <summary>
	/// Atlas in which each sprite name field below is looked up. A name missing from it leaves the
	/// current sprite in place.
	/// </summary>
	public UITextureAtlas m_Atlas;

	public Color32 m_NormalImageColor;

	public Color32 m_FocusedImageColor;

	public Color32 m_HoveredImageColor;

	public Color32 m_PressedImageColor;

	public Color32 m_DisabledImageColor;

	[UISprite("m_Atlas")]
	public string m_NormalImage;

	[UISprite("m_Atlas")]
	public string m_FocusedImage;

	[UISprite("m_Atlas")]
	public string m_HoveredImage;

	[UISprite("m_Atlas")]
	public string m_PressedImage;

	[UISprite("m_Atlas")]
	public string m_DisabledImage;

	public Color32 m_NormalTextColor;

	public Color32 m_FocusedTextColor;

	public Color32 m_HoveredTextColor;

	public Color32 m_PressedTextColor;

	public Color32 m_DisabledTextColor;

	[UISprite("m_Atlas")]
	public string m_NormalText;

	[UISprite("m_Atlas")]
	public string m_FocusedText;

	[UISprite("m_Atlas")]
	public string m_HoveredText;

	[UISprite("m_Atlas")]
	public string m_PressedText;

	[UISprite("m_Atlas")]
	public string m_DisabledText;

	public AssetTemplateListItem()
	{
	}

	private void Awake()
	{
		(base.component as UIButton).eventButtonStateChanged += delegate (UIComponent c, UIButton.ButtonState s)
		{
			this.UpdateState(s);
		};
		this.m_Text.eventTextChanged += new PropertyChangedEventHandler<string>(this.CutoffText);
		// A click on the label is forwarded to its parent, so clicking the text acts like clicking
		// the button.
		this.m_Text.eventClick += (c, e) => c.parent.SimulateClick();
	}

	/// <summary>
	/// Unsubscribes itself while it sets the label text, so its own assignment does not re-enter
	/// this handler. It subscribes again at the end.
	/// </summary>
	private void CutoffText(UIComponent c, string s)
	{
		this.m_Text.eventTextChanged -= new PropertyChangedEventHandler<string>(this.CutoffText);
		string str = s;
		bool flag = false;
		using (UIFontRenderer uIFontRenderer = this.m_Text.ObtainRenderer())
		{
			// Each character width is divided by this value and added to a running total. The
			// total is compared with the label width less its horizontal padding.
			float single = this.m_Text.GetUIView().PixelsToUnits();
			float[] characterWidths = uIFontRenderer.GetCharacterWidths(str);
			float single1 = 0f;
			int num = 0;
			while (num < characterWidths.Length)
			{
				single1 += characterWidths[num] / single;
				if (single1 <= this.m_Text.width - this.m_Text.padding.horizontal)
				{
					num++;
				}
				else
				{
					flag = true;
					// At the first character that overflows, the text keeps three fewer characters
					// and gets "..." added. For example, an overflow at index 12 keeps 9
					// characters, giving a 12-character result.
					str = str.Substring(0, num - 3) + "...";
					break;
				}
			}
		}
		this.m_Text.text = str;
		// Only truncated text gets the full string as its tooltip, and only then does the label
		// become interactive.
		if (flag)
		{
			this.m_Text.tooltip = s;
			this.m_Text.isInteractive = true;
		}
		this.m_Text.eventTextChanged += new PropertyChangedEventHandler<string>(this.CutoffText);
	}

	private void Start()
	{
		UIButton uIButton = base.component as UIButton;
		this.UpdateState(uIButton.state);
	}

	private void Update()
	{
		// Under ExecuteInEditMode this keeps the editor view in step with the button state. In
		// play mode, state changes arrive through the event wired in Awake.
		if (!Application.isPlaying)
		{
			UIButton uIButton = base.component as UIButton;
			this.UpdateState(uIButton.state);
		}
	}

	/// <summary>
	/// Colors are always applied for the state. Each sprite name is applied only when the atlas has
	/// a sprite by that name. Normal, and any state not listed, use the default branch.
	/// </summary>
	private void UpdateState(UIButton.ButtonState s)
	{
		UITextureAtlas.SpriteInfo item;
		switch (s)
		{
			case UIButton.ButtonState.Pressed:
				{
					this.m_Image.color = this.m_PressedImageColor;
					this.m_Text.color = this.m_PressedTextColor;
					item = this.m_Atlas[this.m_PressedImage];
					if (item != null)
					{
						this.m_Image.spriteName = this.m_PressedImage;
					}
					item = this.m_Atlas[this.m_PressedText];
					if (item != null)
					{
						this.m_Text.backgroundSprite = this.m_PressedText;
						break;
					}
					else
					{
						break;
					}
				}
			case UIButton.ButtonState.Hovered:
				{
					this.m_Image.color = this.m_HoveredImageColor;
					this.m_Text.color = this.m_HoveredTextColor;
					item = this.m_Atlas[this.m_HoveredImage];
					if (item != null)
					{
						this.m_Image.spriteName = this.m_HoveredImage;
					}
					item = this.m_Atlas[this.m_HoveredText];
					if (item != null)
					{
						this.m_Text.backgroundSprite = this.m_HoveredText;
						break;
					}
					else
					{
						break;
					}
				}
			case UIButton.ButtonState.Focused:
				{
					this.m_Image.color = this.m_FocusedImageColor;
					this.m_Text.color = this.m_FocusedTextColor;
					item = this.m_Atlas[this.m_FocusedImage];
					if (item != null)
					{
						this.m_Image.spriteName = this.m_FocusedImage;
					}
					item = this.m_Atlas[this.m_FocusedText];
					if (item != null)
					{
						this.m_Text.backgroundSprite = this.m_FocusedText;
						break;
					}
					else
					{
						break;
					}
				}
			case UIButton.ButtonState.Disabled:
				{
					this.m_Image.color = this.m_DisabledImageColor;
					this.m_Text.color = this.m_DisabledTextColor;
					item = this.m_Atlas[this.m_DisabledImage];
					if (item != null)
					{
						this.m_Image.spriteName = this.m_DisabledImage;
					}
					item = this.m_Atlas[this.m_DisabledText];
					if (item != null)
					{
						this.m_Text.backgroundSprite = this.m_DisabledText;
						break;
					}
					else
					{
						break;
					}
				}
			default:
				{
					this.m_Image.color = this.m_NormalImageColor;
					this.m_Text.color = this.m_NormalTextColor;
					item = this.m_Atlas[this.m_NormalImage];
					if (item != null)
					{
						this.m_Image.spriteName = this.m_NormalImage;
					}
					item = this.m_Atlas[this.m_NormalText];
					if (item != null)
					{
						this.m_Text.backgroundSprite = this.m_NormalText;
						break;
					}
					else
					{
						break;
					}
				}
		}
	}
}
