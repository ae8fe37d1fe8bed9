// Replacement for the framework's UI: sprites, texture sprites, texture atlases and the sprite attribute.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ColossalFramework.UI
{
	// A sprite of an atlas, by name.
	public class UISprite : UIComponent
	{
		[SerializeField]
		private string m_SpriteName;

		public UITextureAtlas atlas;
		public UISpriteFlip flip;
		public float fillAmount = 1f;

		public event PropertyChangedEventHandler<string> eventSpriteNameChanged;

		public string spriteName
		{
			get { return m_SpriteName; }
			set
			{
				if (m_SpriteName != value)
				{
					m_SpriteName = value;
					eventSpriteNameChanged?.Invoke(this, value);
				}
			}
		}

		public UITextureAtlas.SpriteInfo spriteInfo
		{
			get { return atlas != null ? atlas[m_SpriteName] : null; }
		}
	}

	public class UISlicedSprite : UISprite
	{
	}

	// A sprite showing a texture; setting the texture raises eventTextureChanged.
	public class UITextureSprite : UIComponent
	{
		[SerializeField]
		private Texture m_Texture;
		[SerializeField]
		private Material m_Material;
		[SerializeField]
		private Material m_RenderMaterial;

		public event PropertyChangedEventHandler<Texture> eventTextureChanged;

		public Texture texture
		{
			get { return m_Texture; }
			set
			{
				if (m_Texture != value)
				{
					m_Texture = value;
					eventTextureChanged?.Invoke(this, value);
				}
			}
		}

		public Material material
		{
			get { return m_Material; }
			set
			{
				m_Material = value;
				m_RenderMaterial = null;
			}
		}

		// This sprite's own copy of its material (null when it has none).
		public Material renderMaterial
		{
			get
			{
				if (m_RenderMaterial == null && m_Material != null)
				{
					m_RenderMaterial = new Material(m_Material);
				}
				return m_RenderMaterial;
			}
		}
	}

	// A texture sprite whose image comes from an address; the address is kept (nothing is fetched over the network).
	public class UIUriSprite : UITextureSprite
	{
		public string url;
	}

	// Named sprites: each a texture and its place in the atlas.
	public class UITextureAtlas : ScriptableObject
	{
		[Serializable]
		public class SpriteInfo
		{
			public string name;
			public Rect region;
			public Texture2D texture;

			public Vector2 pixelSize
			{
				get { return texture != null ? new Vector2(texture.width, texture.height) : Vector2.zero; }
			}

			public float width
			{
				get { return pixelSize.x; }
			}

			public float height
			{
				get { return pixelSize.y; }
			}
		}

		public Material material;
		[SerializeField]
		private List<SpriteInfo> m_Sprites = new List<SpriteInfo>();

		public SpriteInfo this[string spriteName]
		{
			get
			{
				if (string.IsNullOrEmpty(spriteName))
				{
					return null;
				}
				foreach (SpriteInfo sprite in m_Sprites)
				{
					if (sprite.name == spriteName)
					{
						return sprite;
					}
				}
				return null;
			}
		}

		// Adds (or replaces) a sprite per texture, named after it, laid side by side in the atlas.
		public void AddTextures(Texture2D[] textures)
		{
			foreach (Texture2D texture in textures)
			{
				if (texture == null)
				{
					continue;
				}
				m_Sprites.RemoveAll(s => s.name == texture.name);
				m_Sprites.Add(new SpriteInfo { name = texture.name, texture = texture });
			}
			float total = 0f;
			float height = 1f;
			foreach (SpriteInfo sprite in m_Sprites)
			{
				total += sprite.pixelSize.x;
				height = Mathf.Max(height, sprite.pixelSize.y);
			}
			float x = 0f;
			foreach (SpriteInfo sprite in m_Sprites)
			{
				Vector2 size = sprite.pixelSize;
				sprite.region = total > 0f ? new Rect(x / total, 0f, size.x / total, size.y / height) : new Rect(0f, 0f, 0f, 0f);
				x += size.x;
			}
		}
	}

	// Marks a string field as a sprite name of the atlas in the named field.
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class UISpriteAttribute : PropertyAttribute
	{
		public string atlas;

		public UISpriteAttribute(string atlas)
		{
			this.atlas = atlas;
		}
	}
}
