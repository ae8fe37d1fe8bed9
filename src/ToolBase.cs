using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.UI;
using UnityEngine;

// Base of the tools on the tool controller's object. Only the controller's current tool is
// enabled; while it is, the engine's frame calls are passed on as OnToolUpdate/OnToolLateUpdate/
// OnToolGUI, and the tool manager calls the render, audio and simulation hooks.
public class ToolBase : MonoBehaviour
{
	[Flags]
	public enum ToolErrors
	{
		None = 0x0,
		Pending = 0x1,
		RaycastFailed = 0x2,
		ObjectCollision = 0x4,
		OutOfArea = 0x8,
		CannotBuildOnWater = 0x10,
		NotEnoughMoney = 0x20,
		TooManyObjects = 0x40,
		HeightTooHigh = 0x80,
		InvalidShape = 0x100,
		CannotConnect = 0x200,
		CannotUpgrade = 0x400,
		CannotCrossTrack = 0x800,
		TooManyConnections = 0x1000,
		ShoreNotFound = 0x2000,
		NotEnoughDirt = 0x4000,
		TooMuchDirt = 0x8000,
		Cooldown = 0x10000,
		ParkInaccessible = 0x20000,
		CampusInaccessible = 0x40000,
		// Errors worth telling the player; Pending and RaycastFailed only mean "no result yet".
		VisibleErrors = ~(Pending | RaycastFailed),
		All = -1
	}

	// What a ray cast looks for: nets of one service/sub-service on the given layers.
	public struct RaycastService
	{
		public ItemClass.Service m_service;

		public ItemClass.SubService m_subService;

		public ItemClass.Layer m_itemLayers;

		public RaycastService(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Layer itemLayers)
		{
			m_service = service;
			m_subService = subService;
			m_itemLayers = itemLayers;
		}
	}

	public struct RaycastInput
	{
		public Segment3 m_ray;

		public float m_length;

		// Nets are hit only when a service is set here.
		public RaycastService m_netService;

		public NetNode.Flags m_ignoreNodeFlags;

		public NetSegment.Flags m_ignoreSegmentFlags;

		// The object edited in the asset editor can be hit too.
		public bool m_currentEditObject;

		public RaycastInput(Ray ray, float rayLength)
		{
			m_ray = new Segment3(ray.origin, ray.origin + ray.direction * rayLength);
			m_length = rayLength;
			m_netService = new RaycastService(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Layer.None);
			m_ignoreNodeFlags = NetNode.Flags.None;
			m_ignoreSegmentFlags = NetSegment.Flags.None;
			m_currentEditObject = false;
		}
	}

	public struct RaycastOutput
	{
		public Vector3 m_hitPos;

		public ushort m_netNode;

		public ushort m_netSegment;

		public bool m_currentEditObject;
	}

	[NonSerialized]
	protected ToolController m_toolController;

	private static bool s_overrideInfoMode;

	private static UILabel s_cursorInfoLabel;

	// Set while the player picked an info view that the current tool must not replace.
	public static bool OverrideInfoMode
	{
		get { return s_overrideInfoMode; }
		set { s_overrideInfoMode = value; }
	}

	// The mouse cursor shown while this tool is the current one.
	protected CursorInfo ToolCursor
	{
		get { return ((object)m_toolController != null) ? m_toolController.ToolCursor : null; }
		set
		{
			if ((object)m_toolController != null)
			{
				m_toolController.ToolCursor = value;
			}
		}
	}

	// Switches the info view the tool needs on, unless the player chose one himself.
	public static void ForceInfoMode(InfoManager.InfoMode mode, InfoManager.SubInfoMode subMode)
	{
		if (!OverrideInfoMode && Singleton<InfoManager>.exists)
		{
			Singleton<InfoManager>.instance.SetCurrentMode(mode, subMode);
		}
	}

	protected virtual void Awake()
	{
		m_toolController = GetComponent<ToolController>();
		// Only the controller's current tool runs; the controller enables the one it picks.
		if ((object)m_toolController != null && m_toolController.CurrentTool != this)
		{
			enabled = false;
		}
	}

	protected virtual void OnDestroy()
	{
	}

	protected virtual void OnEnable()
	{
	}

	protected virtual void OnDisable()
	{
		ShowToolInfo(false, null, Vector3.zero);
	}

	private void Update()
	{
		OnToolUpdate();
	}

	private void LateUpdate()
	{
		OnToolLateUpdate();
	}

	private void OnGUI()
	{
		OnToolGUI(Event.current);
	}

	protected virtual void OnToolUpdate()
	{
	}

	protected virtual void OnToolLateUpdate()
	{
	}

	protected virtual void OnToolGUI(Event e)
	{
	}

	public virtual void RenderGeometry(RenderManager.CameraInfo cameraInfo)
	{
	}

	public virtual void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
	}

	public virtual void PlayAudio(AudioManager.ListenerInfo listenerInfo)
	{
	}

	// Runs on the simulation thread for the current tool, once per simulation step.
	public virtual void SimulationStep()
	{
	}

	public virtual ToolErrors GetErrors()
	{
		return ToolErrors.None;
	}

	// The message for the lowest visible error bit.
	protected virtual string GetErrorString(ToolErrors e)
	{
		return Locale.Get("TOOL_ERROR", e.ToString());
	}

	protected virtual Color GetToolColor(bool warning, bool error)
	{
		bool infoView = Singleton<InfoManager>.exists && Singleton<InfoManager>.instance.CurrentMode != InfoManager.InfoMode.None;
		if (error)
		{
			return infoView ? m_toolController.m_errorColorInfo : m_toolController.m_errorColor;
		}
		if (warning)
		{
			return infoView ? m_toolController.m_warningColorInfo : m_toolController.m_warningColor;
		}
		return infoView ? m_toolController.m_validColorInfo : m_toolController.m_validColor;
	}

	// The text next to the cursor: what the tool says, followed by its first error, placed at the
	// world position on screen.
	protected void ShowToolInfo(bool show, string text, Vector3 worldPos)
	{
		if ((object)s_cursorInfoLabel == null)
		{
			s_cursorInfoLabel = UIView.Find<UILabel>("CursorInfo");
			if ((object)s_cursorInfoLabel == null)
			{
				return;
			}
		}
		if (!show)
		{
			s_cursorInfoLabel.isVisible = false;
			return;
		}
		ToolErrors errors = GetErrors() & ToolErrors.VisibleErrors;
		if (errors != ToolErrors.None)
		{
			ToolErrors first = (ToolErrors)((int)errors & -(int)errors);
			string error = GetErrorString(first);
			text = string.IsNullOrEmpty(text) ? error : text + "\n" + error;
		}
		if (string.IsNullOrEmpty(text))
		{
			s_cursorInfoLabel.isVisible = false;
			return;
		}
		s_cursorInfoLabel.text = text;
		s_cursorInfoLabel.isVisible = true;
		Camera camera = Camera.main;
		UIView view = s_cursorInfoLabel.GetUIView();
		if ((object)camera != null && (object)view != null)
		{
			Vector2 gui = view.WorldPointToGUI(camera, worldPos);
			s_cursorInfoLabel.relativePosition = new Vector3(gui.x + 20f, gui.y + 20f);
		}
	}

	// Hits the terrain along the ray, then the edited object and the nets asked for near the hit.
	protected static bool RayCast(RaycastInput input, out RaycastOutput output)
	{
		output = default(RaycastOutput);
		Vector3 hit;
		bool hitTerrain = RayCastTerrain(input.m_ray, out hit);
		if (input.m_currentEditObject && Singleton<ToolManager>.exists)
		{
			Vector3 editHit;
			ToolController controller = Singleton<ToolManager>.instance.m_properties;
			if ((object)controller != null && controller.RaycastEditObject(input.m_ray, out editHit) && (!hitTerrain || Vector3.SqrMagnitude(editHit - input.m_ray.a) < Vector3.SqrMagnitude(hit - input.m_ray.a)))
			{
				output.m_hitPos = editHit;
				output.m_currentEditObject = true;
				return true;
			}
		}
		if (!hitTerrain)
		{
			return false;
		}
		output.m_hitPos = hit;
		if (input.m_netService.m_service != ItemClass.Service.None)
		{
			FindNet(input, hit, ref output);
		}
		return true;
	}

	// Steps along the ray until it passes below the ground, then narrows the crossing down.
	private static bool RayCastTerrain(Segment3 ray, out Vector3 hit)
	{
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		float length = Vector3.Distance(ray.a, ray.b);
		int steps = Mathf.Clamp(Mathf.CeilToInt(length / 16f), 1, 4096);
		float prevT = 0f;
		for (int i = 1; i <= steps; i++)
		{
			float t = (float)i / steps;
			Vector3 position = ray.Position(t);
			if (Mathf.Abs(position.x) > 8640f || Mathf.Abs(position.z) > 8640f)
			{
				prevT = t;
				continue;
			}
			if (position.y <= terrain.SampleRawHeightSmooth(position))
			{
				float lo = prevT;
				float hi = t;
				for (int j = 0; j < 12; j++)
				{
					float mid = (lo + hi) * 0.5f;
					Vector3 p = ray.Position(mid);
					if (p.y <= terrain.SampleRawHeightSmooth(p))
					{
						hi = mid;
					}
					else
					{
						lo = mid;
					}
				}
				hit = ray.Position(hi);
				hit.y = terrain.SampleRawHeightSmooth(hit);
				return true;
			}
			prevT = t;
		}
		hit = Vector3.zero;
		return false;
	}

	// The node, or else the segment, of the asked-for service closest to the hit point; the cells searched reach as
	// far as the widest segment's middle can lie from the point.
	private static void FindNet(RaycastInput input, Vector3 hit, ref RaycastOutput output)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		float reach = Mathf.Max(32f, netManager.m_segmentGridReach);
		int minX = Mathf.Max((int)((hit.x - reach) / 64f + 135f), 0);
		int minZ = Mathf.Max((int)((hit.z - reach) / 64f + 135f), 0);
		int maxX = Mathf.Min((int)((hit.x + reach) / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)((hit.z + reach) / 64f + 135f), 269);
		float bestNode = float.MaxValue;
		float bestSegment = float.MaxValue;
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort node = netManager.m_nodeGrid[z * 270 + x];
				int guard = 0;
				while (node != 0)
				{
					NetInfo info = netManager.m_nodes.m_buffer[node].Info;
					if ((object)info != null && (netManager.m_nodes.m_buffer[node].m_flags & input.m_ignoreNodeFlags) == NetNode.Flags.None && MatchesService(info, input.m_netService))
					{
						float distance = VectorUtils.LengthSqrXZ(netManager.m_nodes.m_buffer[node].m_position - hit);
						float radius = Mathf.Max(8f, info.m_halfWidth);
						if (distance < radius * radius && distance < bestNode)
						{
							bestNode = distance;
							output.m_netNode = node;
						}
					}
					node = netManager.m_nodes.m_buffer[node].m_nextGridNode;
					if (++guard >= 32768)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
				ushort segment = netManager.m_segmentGrid[z * 270 + x];
				guard = 0;
				while (segment != 0)
				{
					NetInfo info = netManager.m_segments.m_buffer[segment].Info;
					if ((object)info != null && (netManager.m_segments.m_buffer[segment].m_flags & input.m_ignoreSegmentFlags) == NetSegment.Flags.None && MatchesService(info, input.m_netService))
					{
						Vector3 closest = netManager.m_segments.m_buffer[segment].GetClosestPosition(hit);
						float distance = VectorUtils.LengthSqrXZ(closest - hit);
						if (distance < info.m_halfWidth * info.m_halfWidth && distance < bestSegment)
						{
							bestSegment = distance;
							output.m_netSegment = segment;
						}
					}
					segment = netManager.m_segments.m_buffer[segment].m_nextGridSegment;
					if (++guard >= 36864)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		if (output.m_netNode != 0)
		{
			output.m_netSegment = 0;
		}
	}

	private static bool MatchesService(NetInfo info, RaycastService service)
	{
		return info.m_class.m_service == service.m_service && (service.m_subService == ItemClass.SubService.None || info.m_class.m_subService == service.m_subService) && (service.m_itemLayers == ItemClass.Layer.None || (info.m_class.m_layer & service.m_itemLayers) != ItemClass.Layer.None);
	}
}
