/*
 * Builds the UI thumbnail sprites for an imported asset's prefab: a base image, plus focused,
 * hovered, pressed and disabled variants. CreateThumbnails drives the flow. LoadThumbnail looks
 * for image files, and GenerateThumbnail renders the base through the preview camera when no file
 * is found. GenerateMissingThumbnailVariants tints the base for each variant that has no file, and
 * CreateThumbnailAtlas packs the five textures into a new atlas that is assigned to the prefab.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Importers;
using ColossalFramework.UI;
using ColossalFramework.PlatformServices;
using UnityEngine;

public class AssetImporterThumbnails
{
	/// <summary>
	/// Size of every thumbnail in pixels. Loaded and rendered images are resized to it, and the
	/// variant buffer is allocated from it.
	/// </summary>
	public static readonly int thumbWidth = 109;

	public static readonly int thumbHeight = 100;

	/// <summary>
	/// File extensions that LoadThumbnail tries, in this order, for each thumbnail file.
	/// </summary>
	protected readonly static string[] SourceTextureExtensions = Image.GetExtensions((Image.SupportedFileFormat)94);

	public static bool NeedThumbnails(PrefabInfo info)
	{
		return true;
	}

	/// <summary>
	/// The atlas texture starts at 0 by 0 and is left for AddTextures to fill. Both the texture and
	/// the material are hidden from the hierarchy.
	/// </summary>
	public static UITextureAtlas CreateThumbnailAtlas(Texture2D[] textures, string name)
	{
		UITextureAtlas atlas = ScriptableObject.CreateInstance<UITextureAtlas>();
		atlas.name = "Generated Atlas (" + name + ")";
		Texture2D texture = new Texture2D(0, 0, TextureFormat.ARGB32, false, false);
		texture.name = "Texture";
		texture.hideFlags = HideFlags.HideInHierarchy;
		Material material = new Material(Shader.Find("UI/Default UI Shader"));
		material.name = "Material";
		material.hideFlags = HideFlags.HideInHierarchy;
		material.mainTexture = texture;
		atlas.material = material;
		atlas.AddTextures(textures);
		return atlas;
	}

	/// <summary>
	/// Does nothing when asset or camera is null, or when the asset has no PrefabInfo. A base file
	/// found next to fileName is used instead of rendering. The base texture's name (prefab name
	/// plus "Thumb") is also stored in m_Thumbnail.
	/// </summary>
	public static void CreateThumbnails(GameObject asset, string fileName, PreviewCamera camera)
	{
		if (asset != null && camera != null)
		{
			PrefabInfo componentInChildren = asset.GetComponent<PrefabInfo>();
			if (componentInChildren != null)
			{
				string name = componentInChildren.name + "Thumb";
				Color32[] colors = null;
				Texture2D texture2D = LoadThumbnail(string.Empty, fileName);
				if (texture2D != null)
				{
					texture2D.name = name;
					colors = texture2D.GetPixels32();
				}
				else
				{
					colors = GenerateThumbnail(camera);
					texture2D = new Texture2D(AssetImporterThumbnails.thumbWidth, AssetImporterThumbnails.thumbHeight, TextureFormat.ARGB32, false, false);
					texture2D.name = name;
					texture2D.SetPixels32(colors);
					texture2D.Apply(false);
				}
				// Variants without a file come back null here and are then generated from the
				// base.
				Texture2D texture2D2 = LoadThumbnail("focused", fileName);
				Texture2D texture2D3 = LoadThumbnail("hovered", fileName);
				Texture2D texture2D4 = LoadThumbnail("pressed", fileName);
				Texture2D texture2D5 = LoadThumbnail("disabled", fileName);
				Texture2D[] array = new Texture2D[]
				{
					texture2D,
					texture2D2,
					texture2D3,
					texture2D4,
					texture2D5
				};
				AssetImporterThumbnails.GenerateMissingThumbnailVariants(ref array);
				UITextureAtlas thumbnailAtlas = AssetImporterThumbnails.CreateThumbnailAtlas(array, componentInChildren.name);
				componentInChildren.m_Thumbnail = name;
				componentInChildren.m_Atlas = thumbnailAtlas;
			}
		}
	}

	/// <summary>
	/// Fills null entries in slots 1 to 4 from slot 0, and renames all four after slot 0. Returns
	/// at once if slot 0 is null. The buffer size matches slot 0 when slot 0 was built by
	/// CreateThumbnails, and it is refilled for each variant.
	/// </summary>
	public static void GenerateMissingThumbnailVariants(ref Texture2D[] thumbs)
	{
		if (thumbs[0] == null)
		{
			return;
		}
		Texture2D texture2D = thumbs[0];
		Texture2D texture2D2 = thumbs[1];
		Texture2D texture2D3 = thumbs[2];
		Texture2D texture2D4 = thumbs[3];
		Texture2D texture2D5 = thumbs[4];
		Color32[] array = new Color32[AssetImporterThumbnails.thumbWidth * AssetImporterThumbnails.thumbHeight];
		Color32[] pixels = thumbs[0].GetPixels32();
		if (texture2D2 == null)
		{
			// Focused keeps only blue, set from brightness: white gives 128 + 765/6 = 255, and
			// black gives 128. Alpha is kept.
			AssetImporterThumbnails.ApplyFilter(pixels, array, (Color32 c) => new Color32(0, 0, (byte)(128 + (c.r + c.g + c.b) / 6), c.a));
			texture2D2 = new Texture2D(texture2D.width, texture2D.height, TextureFormat.ARGB32, false, false);
			texture2D2.SetPixels32(array);
			texture2D2.Apply(false);
		}
		texture2D2.name = texture2D.name + "Focused";
		if (texture2D3 == null)
		{
			// Hovered lightens toward white: a channel of 0 becomes 128, 200 becomes 228, and 255
			// stays 255.
			AssetImporterThumbnails.ApplyFilter(pixels, array, (Color32 c) => new Color32((byte)(128 + c.r / 2), (byte)(128 + c.g / 2), (byte)(128 + c.b / 2), c.a));
			texture2D3 = new Texture2D(texture2D.width, texture2D.height, TextureFormat.ARGB32, false, false);
			texture2D3.SetPixels32(array);
			texture2D3.Apply(false);
		}
		texture2D3.name = texture2D.name + "Hovered";
		if (texture2D4 == null)
		{
			// Pressed lightens further: 0 becomes 192, 100 becomes 217, and 255 stays 255.
			AssetImporterThumbnails.ApplyFilter(pixels, array, (Color32 c) => new Color32((byte)(192 + c.r / 4), (byte)(192 + c.g / 4), (byte)(192 + c.b / 4), c.a));
			texture2D4 = new Texture2D(texture2D.width, texture2D.height, TextureFormat.ARGB32, false, false);
			texture2D4.SetPixels32(array);
			texture2D4.Apply(false);
		}
		texture2D4.name = texture2D.name + "Pressed";
		if (texture2D5 == null)
		{
			// Disabled is a black silhouette that keeps the base alpha.
			AssetImporterThumbnails.ApplyFilter(pixels, array, (Color32 c) => new Color32(0, 0, 0, c.a));
			texture2D5 = new Texture2D(texture2D.width, texture2D.height, TextureFormat.ARGB32, false, false);
			texture2D5.SetPixels32(array);
			texture2D5.Apply(false);
		}
		texture2D5.name = texture2D.name + "Disabled";
		thumbs[1] = texture2D2;
		thumbs[2] = texture2D3;
		thumbs[3] = texture2D4;
		thumbs[4] = texture2D5;
	}

	private static void ApplyFilter(Color32[] src, Color32[] dst, Func<Color32, Color32> filter)
	{
		for (int i = 0; i < src.Length; i++)
		{
			dst[i] = filter(src[i]);
		}
	}

	/// <summary>
	/// Renders into the camera's target texture, copies the pixels out, restores the previously
	/// active render target, then scales the result to thumbWidth by thumbHeight.
	/// </summary>
	private static Color32[] GenerateThumbnail(PreviewCamera camera)
	{
		Texture2D texture2D = new Texture2D(camera.targetTexture.width, camera.targetTexture.height, TextureFormat.ARGB32, false, false);
		RenderTexture active = RenderTexture.active;
		RenderTexture.active = camera.targetTexture;
		camera.m_InfoRenderer.Render();
		texture2D.ReadPixels(new Rect(0f, 0f, (float)camera.targetTexture.width, (float)camera.targetTexture.height), 0, 0, false);
		texture2D.Apply(false);
		RenderTexture.active = active;
		Image image = new Image(texture2D.width, texture2D.height, TextureFormat.RGBA32, texture2D.GetPixels32());
		image.Resize(AssetImporterThumbnails.thumbWidth, AssetImporterThumbnails.thumbHeight);
		return image.GetColors32(0, 1);
	}

	/// <summary>
	/// Tries filename + "_thumb" + ("_" + variant, when variant is not empty) + each extension in
	/// turn. For example, "Tower" with "hovered" gives "Tower_thumb_hovered" plus an extension. The
	/// first existing image with a non-zero size is resized and returned. A null filename, or no
	/// match, returns null.
	/// </summary>
	public static Texture2D LoadThumbnail(string variant, string filename)
	{
		if (filename == null)
		{
			return null;
		}
		string str = "_thumb" + (variant.Equals(string.Empty) ? string.Empty : "_");
		for (int i = 0; i < AssetImporterThumbnails.SourceTextureExtensions.Length; i++)
		{
			string str1 = string.Concat(new string[] { filename, str, variant, AssetImporterThumbnails.SourceTextureExtensions[i] });
			if (FileUtils.Exists(str1))
			{
				Image image = new Image(str1);
				if (image != null && image.width != 0 && image.height != 0)
				{
					image.Resize(AssetImporterThumbnails.thumbWidth, AssetImporterThumbnails.thumbHeight);
					return image.CreateTexture();
				}
			}
		}
		return null;
	}
}
