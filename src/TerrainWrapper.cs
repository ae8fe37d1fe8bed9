/*
 * Exposes the terrain height map to mod extensions that implement ITerrainExtension and forwards
 * height-change notifications to them. The extension lifecycle follows the plugin manager: the
 * extensions are collected at construction, recreated on plugin events and released by Release.
 * Heights live in a 1081 by 1081 grid of raw ushort samples (indices 0 to 1080), spaced 16 units
 * apart, centred on the world origin, with one raw step worth 1/64 of a height unit. Reads come
 * from FinalHeights, while writes go to RawHeights and then ask TerrainModify to refresh the area
 * written.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainWrapper : ITerrain
{
	private TerrainManager m_terrainManager;

	private List<ITerrainExtension> m_TerrainExtensions = new List<ITerrainExtension>();

	public TerrainWrapper(TerrainManager terrainManager)
	{
		m_terrainManager = terrainManager;
		GetImplementations();
		Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;
	}

	private void GetImplementations()
	{
		OnTerrainExtensionsReleased();
		m_TerrainExtensions = Singleton<PluginManager>.instance.GetImplementations<ITerrainExtension>();
		OnTerrainExtensionsCreated();
	}

	public void Release()
	{
		Singleton<PluginManager>.instance.eventPluginsChanged -= GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged -= GetImplementations;
		OnTerrainExtensionsReleased();
	}

	public IManagers managers => Singleton<SimulationManager>.instance.m_ManagersWrapper;

	private void OnTerrainExtensionsCreated()
	{
		for (int i = 0; i < m_TerrainExtensions.Count; i++)
		{
			try
			{
				m_TerrainExtensions[i].OnCreated(this);
			}
			catch (Exception ex)
			{
				Type type = m_TerrainExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	private void OnTerrainExtensionsReleased()
	{
		for (int i = 0; i < m_TerrainExtensions.Count; i++)
		{
			try
			{
				m_TerrainExtensions[i].OnReleased();
			}
			catch (Exception ex)
			{
				Type type = m_TerrainExtensions[i].GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException ex2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", ex);
					UIView.ForwardException(ex2);
					Debug.LogException(ex2);
				}
				else
				{
					Debug.LogException(ex);
					UIView.ForwardException(new ModException("A Mod caused an error", ex));
				}
			}
		}
	}

	/// <summary>
	/// There is no try/catch here, so an exception from one extension skips the rest and propagates
	/// to the caller.
	/// </summary>
	public void OnAfterHeightsModified(float minX, float minZ, float maxX, float maxZ)
	{
		for (int i = 0; i < m_TerrainExtensions.Count; i++)
		{
			m_TerrainExtensions[i].OnAfterHeightsModified(minX, minZ, maxX, maxZ);
		}
	}

	public int heightMapResolution => 1080;

	public float cellSize => 16f;

	/// <summary>
	/// Example: raw 6400 gives 6400 / 64 = 100.
	/// </summary>
	public float RawToHeight(ushort rawHeight)
	{
		return 0.015625f * (float)(int)rawHeight;
	}

	public ushort HeightToRaw(float height)
	{
		// Example: 100.3 × 64 = 6419.2 rounds to 6419; negative heights become 0, and anything
		// above 65535 / 64 (about 1023.98) becomes 65535.
		return (ushort)Mathf.Clamp(Mathf.RoundToInt(height * 64f), 0, 65535);
	}

	public void PositionToHeightMapCoord(float x, float z, out int heightX, out int heightZ)
	{
		// Example: x = 0 maps to index 540 (the centre), x = 8640 maps to 1080, and positions
		// beyond the edges clamp to 0 or 1080.
		heightX = Mathf.Clamp(Mathf.RoundToInt(x / 16f + 540f), 0, 1080);
		heightZ = Mathf.Clamp(Mathf.RoundToInt(z / 16f + 540f), 0, 1080);
	}

	public void HeightMapCoordToPosition(int heightX, int heightZ, out float x, out float z)
	{
		// The inverse of PositionToHeightMapCoord, without clamping: index 1080 gives 8640.
		x = ((float)heightX - 540f) * 16f;
		z = ((float)heightZ - 540f) * 16f;
	}

	/// <summary>
	/// Copies a heightWidth by heightLength block whose corner is (heightX, heightZ) into
	/// rawHeights row by row; nothing is bounds-checked, so the block must stay within 0..1080 and
	/// the buffer must hold at least width × length values.
	/// </summary>
	public void GetHeights(int heightX, int heightZ, int heightWidth, int heightLength, ushort[] rawHeights)
	{
		ushort[] finalHeights = m_terrainManager.FinalHeights;
		for (int i = 0; i < heightLength; i++)
		{
			for (int j = 0; j < heightWidth; j++)
			{
				// Each grid row holds 1081 samples, so the row index is multiplied by 1081.
				ushort num = finalHeights[(i + heightZ) * 1081 + (j + heightX)];
				rawHeights[i * heightWidth + j] = num;
			}
		}
	}

	public void SetHeights(int heightX, int heightZ, int heightWidth, int heightLength, ushort[] rawHeights)
	{
		ushort[] rawHeights2 = m_terrainManager.RawHeights;
		for (int i = 0; i < heightLength; i++)
		{
			for (int j = 0; j < heightWidth; j++)
			{
				ushort num = rawHeights[i * heightWidth + j];
				rawHeights2[(i + heightZ) * 1081 + (j + heightX)] = num;
			}
		}
		// The refresh area is widened to run from two samples before the written block to one
		// sample past its end on each axis.
		heightX -= 2;
		heightZ -= 2;
		heightWidth += 3;
		heightLength += 3;
		// Areas over 120 × 120 are split into ceil(size / 120) tiles per axis, with
		// ceiling-division boundaries so the tiles meet without gaps. Example: a width of 250
		// gives 3 columns with boundaries at 0, 84, 167 and 250.
		int num2 = 120;
		if (heightWidth * heightLength > num2 * num2)
		{
			int num3 = (heightWidth + num2 - 1) / num2;
			int num4 = (heightLength + num2 - 1) / num2;
			for (int k = 0; k < num4; k++)
			{
				for (int l = 0; l < num3; l++)
				{
					TerrainModify.UpdateArea(heightX + (l * heightWidth + num3 - 1) / num3, heightZ + (k * heightLength + num4 - 1) / num4, heightX + ((l + 1) * heightWidth + num3 - 1) / num3, heightZ + ((k + 1) * heightLength + num4 - 1) / num4, heights: true, surface: false, zones: false);
				}
			}
		}
		else
		{
			// A small enough area is refreshed in a single call.
			TerrainModify.UpdateArea(heightX, heightZ, heightX + heightWidth, heightZ + heightLength, heights: true, surface: false, zones: false);
		}
	}

	public float SampleTerrainHeight(float x, float z)
	{
		// Samples at height 0 in world space; only x and z select the point.
		return m_terrainManager.SampleDetailHeight(new Vector3(x, 0f, z));
	}

	public float SampleWaterHeight(float x, float z)
	{
		return m_terrainManager.WaterLevel(new Vector2(x, z));
	}
}
