using System;
using System.IO;
using ColossalFramework;
using ColossalFramework.Importers;
using ColossalFramework.Threading;
using UnityEngine;

// Textures of an imported model: the source images lie beside the model file, named after it
// with a suffix per kind (model_d.png for the diffuse colour, model_n.png for the normal map...).
// They are combined into the maps the game's shaders read and put on the model's material.
public static class AssetImporterTextureLoader
{
	// The maps made for the material: colour; normal X/Y and specular; alpha, colour mask and
	// illumination; normal X/Y, colour mask and alpha (trees).
	public enum ResultType
	{
		RGB,
		XYS,
		ACI,
		XYCA
	}

	public enum SourceType
	{
		DIFFUSE,
		NORMAL,
		SPECULAR,
		ALPHA,
		COLOR,
		ILLUMINATION
	}

	private static readonly string[] kSuffixes = { "_d", "_n", "_s", "_a", "_c", "_i" };

	private static readonly string[] kExtensions = Image.GetExtensions(Image.SupportedFileFormat.Any);

	// The file of the given kind beside the model (path and name without extension), or null.
	public static string FindTexture(string pathSignature, SourceType type)
	{
		foreach (string extension in kExtensions)
		{
			string file = pathSignature + kSuffixes[(int)type] + extension;
			if (File.Exists(file))
			{
				return file;
			}
		}
		return null;
	}

	// Reads the sources on a worker thread and puts the combined maps on the model's material on
	// the main thread. The model comes either finished or from its load task.
	public static Task LoadTextures(Task<GameObject> modelLoad, GameObject model, ResultType[] results, string path, string modelName, bool lod, int anisoLevel, bool flipX, bool flipY)
	{
		string signature = Path.Combine(path, Path.GetFileNameWithoutExtension(modelName));
		if (lod && !signature.EndsWith("_lod", StringComparison.OrdinalIgnoreCase))
		{
			signature += "_lod";
		}
		Task task = Task.Create(delegate
		{
			Image[] sources = new Image[kSuffixes.Length];
			for (int i = 0; i < sources.Length; i++)
			{
				string file = FindTexture(signature, (SourceType)i);
				if (file != null)
				{
					sources[i] = new Image(file);
					sources[i].Convert(TextureFormat.RGBA32);
				}
			}
			Image[] maps = new Image[results.Length];
			for (int r = 0; r < results.Length; r++)
			{
				maps[r] = Combine(results[r], sources, flipX, flipY);
			}
			GameObject target = (modelLoad != null) ? modelLoad.result : model;
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				if (target == null)
				{
					return;
				}
				for (int r = 0; r < results.Length; r++)
				{
					if (maps[r] == null)
					{
						continue;
					}
					Texture2D texture = maps[r].CreateTexture(results[r] != ResultType.RGB);
					texture.anisoLevel = anisoLevel;
					texture.name = target.name + " (" + results[r] + ")";
					ApplyTexture(target, PropertyName(results[r]), texture);
				}
			});
		});
		return task.Run();
	}

	private static string PropertyName(ResultType type)
	{
		switch (type)
		{
		case ResultType.XYS:
			return "_XYSMap";
		case ResultType.ACI:
			return "_ACIMap";
		case ResultType.XYCA:
			return "_XYCAMap";
		default:
			return "_MainTex";
		}
	}

	// Builds one map from the channels of the sources; a missing source gives its neutral value
	// (flat normal, no specular, opaque, no colour mask, no light). Null when no source at all.
	private static Image Combine(ResultType type, Image[] sources, bool flipX, bool flipY)
	{
		int width = 0;
		int height = 0;
		foreach (Image source in sources)
		{
			if (source != null)
			{
				width = Mathf.Max(width, source.width);
				height = Mathf.Max(height, source.height);
			}
		}
		if (width == 0 || height == 0)
		{
			return null;
		}
		Color32[][] pixels = new Color32[sources.Length][];
		for (int i = 0; i < sources.Length; i++)
		{
			if (sources[i] != null)
			{
				if (sources[i].width != width || sources[i].height != height)
				{
					sources[i].Resize(width, height);
				}
				pixels[i] = sources[i].GetColors32();
			}
		}
		Color32[] result = new Color32[width * height];
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				int sx = flipX ? width - 1 - x : x;
				int sy = flipY ? height - 1 - y : y;
				int s = sy * width + sx;
				Color32 diffuse = Pick(pixels[(int)SourceType.DIFFUSE], s, new Color32(255, 255, 255, 255));
				Color32 normal = Pick(pixels[(int)SourceType.NORMAL], s, new Color32(128, 128, 255, 255));
				byte specular = Pick(pixels[(int)SourceType.SPECULAR], s, new Color32(0, 0, 0, 255)).r;
				byte alpha = (pixels[(int)SourceType.ALPHA] != null) ? pixels[(int)SourceType.ALPHA][s].r : diffuse.a;
				byte color = Pick(pixels[(int)SourceType.COLOR], s, new Color32(0, 0, 0, 255)).r;
				byte illumination = Pick(pixels[(int)SourceType.ILLUMINATION], s, new Color32(0, 0, 0, 255)).r;
				Color32 value;
				switch (type)
				{
				case ResultType.XYS:
					value = new Color32(normal.r, normal.g, specular, 255);
					break;
				case ResultType.ACI:
					// Stored inverted, so a missing map means fully opaque and unlit.
					value = new Color32((byte)(255 - alpha), color, illumination, 255);
					break;
				case ResultType.XYCA:
					value = new Color32(normal.r, normal.g, color, alpha);
					break;
				default:
					value = new Color32(diffuse.r, diffuse.g, diffuse.b, 255);
					break;
				}
				result[y * width + x] = value;
			}
		}
		return new Image(width, height, TextureFormat.RGBA32, result);
	}

	private static Color32 Pick(Color32[] pixels, int index, Color32 fallback)
	{
		return (pixels != null) ? pixels[index] : fallback;
	}

	// Sets the texture on the material of the object's renderer (its own instance of it).
	public static void ApplyTexture(GameObject target, string propertyName, Texture2D texture)
	{
		Renderer renderer = target.GetComponent<Renderer>();
		if ((object)renderer == null)
		{
			return;
		}
		Material material = renderer.sharedMaterial;
		if ((object)material == null)
		{
			return;
		}
		material.SetTexture(propertyName, texture);
	}

	// Compresses a material texture in the background and puts the compressed one back on the
	// main thread; null when the material has none.
	public static Task CompressTexture(Material material, string propertyName, bool linear)
	{
		if ((object)material == null || !material.HasProperty(propertyName))
		{
			return null;
		}
		Texture2D texture = material.GetTexture(propertyName) as Texture2D;
		if ((object)texture == null)
		{
			return null;
		}
		Image image = new Image(texture);
		string name = texture.name;
		Task task = Task.Create(delegate
		{
			image.Compress(true, true);
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				Texture2D compressed = image.CreateTexture(linear);
				compressed.name = name;
				compressed.anisoLevel = texture.anisoLevel;
				material.SetTexture(propertyName, compressed);
			});
		});
		return task.Run();
	}
}
