using System;
using ColossalFramework;
using UnityEngine;

// A bare model import (mesh, material and LOD) for an editor that only needs the mesh, such as
// the road editor; the model gets the given shader and no prefab info.
public class ImportAssetModel : ImportAssetLodded
{
	private readonly Shader m_Shader;

	public ImportAssetModel(GameObject template, PreviewCamera camera, Shader shader) : base(template, camera)
	{
		m_Shader = shader;
	}

	protected override void InitializeObject()
	{
		Renderer renderer = GetRenderer(m_Object);
		if ((object)renderer != null && (object)renderer.sharedMaterial != null && (object)m_Shader != null)
		{
			renderer.sharedMaterial.shader = m_Shader;
		}
	}

	protected override void CreateInfo()
	{
	}

	protected override Shader GetShader(GameObject go)
	{
		return ((object)m_Shader != null) ? m_Shader : base.GetShader(go);
	}
}
