using ColossalFramework.Importers;
using UnityEngine;

// Holds a 3D texture as an asset: the colour correction lookup tables.
public class Texture3DWrapper : ScriptableObject
{
	public Texture3D m_texture;

	public Texture3D texture
	{
		get
		{
			return m_texture;
		}
		set
		{
			m_texture = value;
		}
	}

	// A lookup table image is a strip of size slices, each size x size, side by side: (size *
	// size) x size pixels. Null for an image of another shape.
	public static Texture3D Convert(Image image)
	{
		int size = image.height;
		if (size == 0 || image.width != size * size)
		{
			return null;
		}
		Color32[] source = image.GetColors32();
		Color32[] colors = new Color32[size * size * size];
		for (int z = 0; z < size; z++)
		{
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					colors[x + y * size + z * size * size] = source[z * size + x + y * image.width];
				}
			}
		}
		Texture3D texture = new Texture3D(size, size, size, TextureFormat.RGBA32, false);
		texture.SetPixels32(colors);
		texture.Apply();
		return texture;
	}
}
