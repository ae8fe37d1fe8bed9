using System;
using UnityEngine;

// The lookup textures of improved gradient noise, for noise computed in a shader: a permutation of
// 0..255 drawn from the seed, its second-level table, and the 32 gradients of 4D noise.
public class ImprovedPerlinNoise
{
	private const int kSize = 256;

	// The 32 gradients of 4D noise: every vector with one zero component and the other three +-1.
	private static readonly float[,] kGradients4D = BuildGradients4D();

	private int[] m_perm;

	private Texture2D m_permTable1D;

	private Texture2D m_permTable2D;

	private Texture2D m_gradient4D;

	public ImprovedPerlinNoise(int seed)
	{
		System.Random random = new System.Random(seed);
		m_perm = new int[kSize];
		for (int i = 0; i < kSize; i++)
		{
			m_perm[i] = i;
		}
		for (int i = kSize - 1; i > 0; i--)
		{
			int j = random.Next(i + 1);
			int t = m_perm[i];
			m_perm[i] = m_perm[j];
			m_perm[j] = t;
		}
	}

	private static float[,] BuildGradients4D()
	{
		float[,] gradients = new float[32, 4];
		int n = 0;
		for (int zero = 0; zero < 4; zero++)
		{
			for (int signs = 0; signs < 8; signs++)
			{
				int bit = 0;
				for (int c = 0; c < 4; c++)
				{
					if (c == zero)
					{
						gradients[n, c] = 0f;
					}
					else
					{
						gradients[n, c] = ((signs >> bit++) & 1) != 0 ? -1f : 1f;
					}
				}
				n++;
			}
		}
		return gradients;
	}

	private int Perm(int i)
	{
		return m_perm[i & (kSize - 1)];
	}

	private static Texture2D CreateTable(int width, int height)
	{
		Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false, true);
		texture.filterMode = FilterMode.Point;
		texture.wrapMode = TextureWrapMode.Repeat;
		return texture;
	}

	public void LoadResourcesFor4DNoise()
	{
		m_permTable1D = CreateTable(kSize, 1);
		for (int x = 0; x < kSize; x++)
		{
			m_permTable1D.SetPixel(x, 0, new Color(0f, 0f, 0f, Perm(x) / 255f));
		}
		m_permTable1D.Apply();
		// Texel (x, y) holds the hashes of the four corners: AA, AB, BA and BB.
		m_permTable2D = CreateTable(kSize, kSize);
		for (int y = 0; y < kSize; y++)
		{
			for (int x = 0; x < kSize; x++)
			{
				int a = Perm(x) + y;
				int b = Perm(x + 1) + y;
				m_permTable2D.SetPixel(x, y, new Color(Perm(a) / 255f, Perm(a + 1) / 255f, Perm(b) / 255f, Perm(b + 1) / 255f));
			}
		}
		m_permTable2D.Apply();
		// The gradient components are moved from -1..1 to 0..1.
		m_gradient4D = CreateTable(kSize, 1);
		for (int x = 0; x < kSize; x++)
		{
			int g = Perm(x) & 31;
			m_gradient4D.SetPixel(x, 0, new Color(kGradients4D[g, 0] * 0.5f + 0.5f, kGradients4D[g, 1] * 0.5f + 0.5f, kGradients4D[g, 2] * 0.5f + 0.5f, kGradients4D[g, 3] * 0.5f + 0.5f));
		}
		m_gradient4D.Apply();
	}

	public Texture2D GetPermutationTable1D()
	{
		return m_permTable1D;
	}

	public Texture2D GetPermutationTable2D()
	{
		return m_permTable2D;
	}

	public Texture2D GetGradient4D()
	{
		return m_gradient4D;
	}
}
