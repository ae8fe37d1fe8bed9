using ColossalFramework;
using UnityEngine;
using UnityEngine.Rendering;

// Draws the lights of the city (street lamps, windows, vehicle lights): effects add their draw
// commands to m_lightBuffer during the frame and EndRendering runs them. Lights show on their own
// render layers, which the camera culls in the info views.
public class LightSystem : MonoBehaviour
{
	public CommandBuffer m_lightBuffer;

	[System.NonSerialized]
	public int m_lightLayer;

	[System.NonSerialized]
	public int m_lightLayerFloating;

	private Camera m_camera;

	private float m_lightIntensity;

	private void Awake()
	{
		m_lightBuffer = new CommandBuffer();
		m_lightBuffer.name = "Lights";
	}

	public void InitializeProperties(RenderProperties properties, Camera camera)
	{
		m_camera = camera;
		m_lightLayer = LayerMask.NameToLayer("Lights");
		m_lightLayerFloating = LayerMask.NameToLayer("LightsFloating");
	}

	public void DestroyProperties(RenderProperties properties, Camera camera)
	{
		if (m_camera == camera)
		{
			m_camera = null;
		}
	}

	// hours: from 6:00 in the morning or to 18:00 in the evening, negative at night. The lights
	// fade in during the hour before dusk ends and out during the hour after dawn.
	public void SetDaylightIntensity(float hours)
	{
		m_lightIntensity = Mathf.Clamp01(1f - hours);
		Shader.SetGlobalVector("_LightIntensity", new Vector4(m_lightIntensity, m_lightIntensity, m_lightIntensity, m_lightIntensity));
	}

	public void EndRendering(RenderManager.CameraInfo cameraInfo)
	{
		if (m_camera != null && m_lightIntensity > 0f)
		{
			Graphics.ExecuteCommandBuffer(m_lightBuffer);
		}
	}
}
