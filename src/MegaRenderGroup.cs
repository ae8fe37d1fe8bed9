using System;
using UnityEngine;

// A cell of the 9 x 9 mega grid, 5 x 5 render groups. During a frame its visible groups report
// their layers into it; Render then decides which layers the groups draw as combined meshes
// (m_groupMask) and starts the next frame's tally.
public class MegaRenderGroup
{
	// A layer of the mega cell that changed since it was last drawn.
	public class MeshLayer
	{
		public int m_layer;

		public bool m_dirty;
	}

	public int m_x;

	public int m_z;

	// This frame: layers seen in at least one member group, layers seen in two or more, and layers
	// some member draws instance by instance.
	public int m_layersRendered1;

	public int m_layersRendered2;

	public int m_instanceMask;

	// The layers the member groups draw as combined meshes this frame.
	public int m_groupMask;

	private MeshLayer[] m_layers = new MeshLayer[32];

	public MegaRenderGroup(int x, int z)
	{
		m_x = x;
		m_z = z;
	}

	public void SetLayerDirty(int layer)
	{
		if (m_layers[layer] == null)
		{
			m_layers[layer] = new MeshLayer { m_layer = layer };
		}
		m_layers[layer].m_dirty = true;
	}

	public void SetLayersDirty(int layers)
	{
		for (int i = 0; i < m_layers.Length; i++)
		{
			if ((layers & (1 << i)) != 0)
			{
				SetLayerDirty(i);
			}
		}
	}

	// The member groups draw every reported layer that is not drawn instance by instance; the
	// layers are up to date once drawn.
	public void Render()
	{
		m_groupMask = m_layersRendered1 & ~m_instanceMask;
		for (int i = 0; i < m_layers.Length; i++)
		{
			if (m_layers[i] != null && (m_groupMask & (1 << i)) != 0)
			{
				m_layers[i].m_dirty = false;
			}
		}
		m_layersRendered1 = 0;
		m_layersRendered2 = 0;
		m_instanceMask = 0;
	}

	public void ReleaseGroup()
	{
		for (int i = 0; i < m_layers.Length; i++)
		{
			m_layers[i] = null;
		}
		m_groupMask = 0;
	}
}
