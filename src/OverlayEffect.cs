using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// The main camera's overlay pass: the shapes the tools and info views ask for in a frame
// (circles, quads, material effects over bounds) are collected and drawn over the image after
// the camera rendered, then cleared.
public class OverlayEffect : MonoBehaviour
{
	private enum ShapeType
	{
		Circle,
		Quad,
		Effect
	}

	private struct Shape
	{
		public ShapeType m_type;

		public Color m_color;

		public Texture2D m_texture;

		public Material m_material;

		public int m_pass;

		public Quad3 m_quad;

		public Vector3 m_center;

		public float m_size;

		public float m_minY;

		public float m_maxY;

		public bool m_renderLimits;

		public bool m_alphaBlend;

		public Bounds m_bounds;
	}

	public Material m_shapeMaterial;

	// While a thumbnail is taken no overlay is drawn; a tooltip picture keeps only the effects.
	[NonSerialized]
	public bool m_thumbnailRendering;

	[NonSerialized]
	public bool m_tooltipMode;

	// When the player last took a screenshot (SnapshotTool); the image flashes white and
	// fades back over the following half second.
	[NonSerialized]
	public DateTime m_lastScreenshotTimestamp = DateTime.MinValue;

	private const float kScreenshotFlashSeconds = 0.5f;

	private readonly FastList<Shape> m_shapes = new FastList<Shape>();

	public void DrawCircle(RenderManager.CameraInfo cameraInfo, Color color, Vector3 center, float size, float minY, float maxY, bool renderLimits, bool alphaBlend)
	{
		Shape shape = default(Shape);
		shape.m_type = ShapeType.Circle;
		shape.m_color = color;
		shape.m_center = center;
		shape.m_size = size;
		shape.m_minY = minY;
		shape.m_maxY = maxY;
		shape.m_renderLimits = renderLimits;
		shape.m_alphaBlend = alphaBlend;
		m_shapes.Add(shape);
	}

	public void DrawQuad(RenderManager.CameraInfo cameraInfo, Color color, Quad3 quad, float minY, float maxY, bool renderLimits, bool alphaBlend)
	{
		DrawQuad(cameraInfo, null, color, quad, minY, maxY, renderLimits, alphaBlend);
	}

	public void DrawQuad(RenderManager.CameraInfo cameraInfo, Texture2D texture, Color color, Quad3 quad, float minY, float maxY, bool renderLimits, bool alphaBlend)
	{
		Shape shape = default(Shape);
		shape.m_type = ShapeType.Quad;
		shape.m_texture = texture;
		shape.m_color = color;
		shape.m_quad = quad;
		shape.m_minY = minY;
		shape.m_maxY = maxY;
		shape.m_renderLimits = renderLimits;
		shape.m_alphaBlend = alphaBlend;
		m_shapes.Add(shape);
	}

	// A full-screen material pass, limited to the screen area of the bounds.
	public void DrawEffect(RenderManager.CameraInfo cameraInfo, Material material, int pass, Bounds bounds)
	{
		Shape shape = default(Shape);
		shape.m_type = ShapeType.Effect;
		shape.m_material = material;
		shape.m_pass = pass;
		shape.m_bounds = bounds;
		m_shapes.Add(shape);
	}

	private void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		Graphics.Blit(source, destination);
		if (!m_thumbnailRendering)
		{
			for (int i = 0; i < m_shapes.m_size; i++)
			{
				Shape shape = m_shapes.m_buffer[i];
				if (shape.m_type == ShapeType.Effect)
				{
					if ((object)shape.m_material != null)
					{
						Graphics.Blit(source, destination, shape.m_material, shape.m_pass);
					}
				}
				else if (!m_tooltipMode && (object)m_shapeMaterial != null)
				{
					m_shapeMaterial.color = shape.m_color;
					m_shapeMaterial.mainTexture = shape.m_texture;
					Graphics.Blit(source, destination, m_shapeMaterial, shape.m_alphaBlend ? 1 : 0);
				}
			}
		}
		m_shapes.Clear();
		float since = (float)(DateTime.Now - m_lastScreenshotTimestamp).TotalSeconds;
		if (since >= 0f && since < kScreenshotFlashSeconds && (object)m_shapeMaterial != null)
		{
			m_shapeMaterial.color = new Color(1f, 1f, 1f, 1f - since / kScreenshotFlashSeconds);
			m_shapeMaterial.mainTexture = null;
			Graphics.Blit(source, destination, m_shapeMaterial, 1);
		}
	}
}
