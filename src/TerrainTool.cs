/*
 * Sculpts the 1081 by 1081 terrain height grid with a 64 by 64 brush in four modes, and keeps an
 * editor undo history in a ring buffer. OnToolGUI turns mouse events into button flags and anchor
 * positions, and OnToolLateUpdate captures the camera ray. SimulationStep raycasts that ray and
 * calls ApplyBrush while exactly one button is held; ApplyBrush writes RawHeights and widens the
 * stroke's bounding box. Ending a stroke is queued through SimulationManager.AddAction. In game
 * mode it charges or refunds the stroke's cost; in the editor it copies the pre-stroke heights of
 * the box from BackupHeights into UndoBuffer and brings BackupHeights level with RawHeights. In
 * game mode BackupHeights keeps the snapshot taken in OnEnable, so cost measures distance from
 * that snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

public class TerrainTool : ToolBase {
	public enum Mode {
		[EnumPosition("Shift", 0)]
		Shift,
		[EnumPosition("Level", 1)]
		Level,
		[EnumPosition("Soften", 2)]
		Soften,
		[EnumPosition("Slope", 3)]
		Slope
	}

	/// <summary>
	/// Inclusive grid bounding box of one recorded stroke, plus the UndoBuffer index where its old
	/// heights start. Heights are stored row by row, z outer and x inner, so a 3 by 2 box takes 6
	/// consecutive slots, wrapping at the buffer end.
	/// </summary>
	public struct UndoStroke {
		public int xmin;

		public int xmax;

		public int zmin;

		public int zmax;

		public int pointer;
	}

	public Mode m_mode;

	public Texture2D m_brush;

	public CursorInfo m_shiftCursor;

	public CursorInfo m_levelCursor;

	public CursorInfo m_softenCursor;

	public CursorInfo m_slopeCursor;

	/// <summary>
	/// Brush diameter in world units; ApplyBrush uses half of it as the radius and stretches this
	/// span over the 64 brush texels.
	/// </summary>
	public float m_brushSize = 1f;

	/// <summary>
	/// Multiplies the sampled brush weight, which is the lerp factor from the old height toward the
	/// mode's target height.
	/// </summary>
	public float m_strength = 0.5f;

	private Vector3 m_mousePosition;

	/// <summary>
	/// Set by a right press in Level and Slope modes; its y is the Level target and the low-t end
	/// of the Slope ramp.
	/// </summary>
	internal Vector3 m_startPosition;

	/// <summary>
	/// Set on every left press and used as the far end of the Slope ramp.
	/// </summary>
	private Vector3 m_endPosition;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseLeftDown;

	private bool m_mouseRightDown;

	private bool m_mouseRayValid;

	private SavedInputKey m_UndoKey = new SavedInputKey(Settings.mapEditorTerrainUndo, Settings.inputSettingsFile, DefaultSettings.mapEditorTerrainUndo, true);

	/// <summary>
	/// Holds the new heights for the current brush box before dirt limiting; it is reallocated only
	/// when too small, never shrunk.
	/// </summary>
	private ushort[] m_tempBuffer;

	[NonSerialized]
	private ToolErrors m_toolErrors;

	/// <summary>
	/// Running cost of the stroke in game mode, positive for a charge and negative for a refund; it
	/// is zeroed when a stroke starts and after it is billed.
	/// </summary>
	private int m_currentCost;

	/// <summary>
	/// Inclusive box of cells changed in the current stroke; min 1080 with max 0 is the empty
	/// state, which gives EndStroke an area of zero.
	/// </summary>
	private int m_strokeXmin;

	private int m_strokeXmax;

	private int m_strokeZmin;

	private int m_strokeZmax;

	/// <summary>
	/// Next write index in UndoBuffer; the oldest kept stroke starts at m_undoList[0].pointer, and
	/// the free space lies between the two.
	/// </summary>
	private int m_undoBufferFreePointer;

	/// <summary>
	/// Recorded strokes, oldest first; EndStroke evicts from the front and ApplyUndo pops from the
	/// back.
	/// </summary>
	private List<UndoStroke> m_undoList;

	private bool m_strokeInProgress;

	public TerrainTool()
	{
	}

	public bool IsUndoAvailable()
	{
		return (this.m_undoList != null && this.m_undoList.Count > 0);
	}

	/// <summary>
	/// Drops all history and snapshots every raw height into BackupHeights. It runs on level load,
	/// so no stroke refers to heights of a previously loaded map.
	/// </summary>
	public void ResetUndoBuffer()
	{
		this.m_undoList.Clear();
		ushort[] backupHeights = Singleton<TerrainManager>.instance.BackupHeights;
		ushort[] rawHeights = Singleton<TerrainManager>.instance.RawHeights;
		for (int heightIndex = 0; heightIndex <= 1080; heightIndex++)
		{
			for (int i = 0; i <= 1080; i++)
			{
				// Row-major index: row times 1081 plus column.
				int index = heightIndex * 1081 + i;
				backupHeights[index] = rawHeights[index];
			}
		}
	}

	/// <summary>
	/// Queued rather than run directly; UndoRequest drops the request if a stroke is still open.
	/// </summary>
	public void Undo()
	{
		Singleton<SimulationManager>.instance.AddAction(this.UndoRequest());
	}

	protected override void Awake()
	{
		base.Awake();
		this.m_undoList = new List<UndoStroke>();
		// Subscribes only when a loading manager exists; OnDestroy mirrors this when it
		// unsubscribes.
		if (Singleton<LoadingManager>.exists)
		{
            LoadingManager l = Singleton<LoadingManager>.instance;
            l.m_levelLoaded += this.OnLevelLoaded;
		}
	}

	protected override void OnToolGUI(Event e)
	{
		if (!base.m_toolController.IsInsideUI && e.type == EventType.MouseDown)
		{
			if (e.button == 0)
			{
				this.m_mouseLeftDown = true;
				// Every left press re-anchors the Slope end point at the current hit position.
				this.m_endPosition = this.m_mousePosition;
			}
			else if (e.button == 1)
			{
				// A right press brushes in reverse in Shift and Soften, but in Level and Slope it
				// only picks the start point and sets no button flag.
				if (this.m_mode == Mode.Shift || this.m_mode == Mode.Soften)
				{
					this.m_mouseRightDown = true;
				}
				else if (this.m_mode == Mode.Level || this.m_mode == Mode.Slope)
				{
					this.m_startPosition = this.m_mousePosition;
				}
			}
		}
		else if (e.type == EventType.MouseUp)
		{
			if (e.button == 0)
			{
				this.m_mouseLeftDown = false;
				// The stroke is closed only when both buttons are up, so releasing one while the
				// other is held keeps the same stroke going.
				if (!this.m_mouseRightDown)
				{
					Singleton<SimulationManager>.instance.AddAction(this.StrokeEnded());
				}
			}
			else if (e.button == 1)
			{
				this.m_mouseRightDown = false;
				if (!this.m_mouseLeftDown)
				{
					Singleton<SimulationManager>.instance.AddAction(this.StrokeEnded());
				}
			}
		}
		// Undo is ignored while any brushing button is held.
		if (this.m_UndoKey.IsPressed(e) && !this.m_mouseLeftDown && !this.m_mouseRightDown && this.IsUndoAvailable())
		{
			this.Undo();
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		this.m_toolErrors = ToolErrors.Pending;
		base.m_toolController.SetBrush(this.m_brush, this.m_mousePosition, this.m_brushSize);
		// Starts with an empty stroke box and a fresh snapshot, so the first stroke's undo and
		// cost are measured from the heights at enable time.
		this.m_strokeXmin = 1080;
		this.m_strokeXmax = 0;
		this.m_strokeZmin = 1080;
		this.m_strokeZmax = 0;
		ushort[] backupHeights = Singleton<TerrainManager>.instance.BackupHeights;
		ushort[] rawHeights = Singleton<TerrainManager>.instance.RawHeights;
		for (int heightIndex = 0; heightIndex <= 1080; heightIndex++)
		{
			for (int i = 0; i <= 1080; i++)
			{
				int index = heightIndex * 1081 + i;
				backupHeights[index] = rawHeights[index];
			}
		}
		Singleton<TerrainManager>.instance.RenderTopography = true;
		Singleton<TransportManager>.instance.TunnelsVisible = true;
	}

	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		this.ResetUndoBuffer();
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		this.ToolCursor = null;
		Singleton<TransportManager>.instance.TunnelsVisible = false;
		Singleton<TerrainManager>.instance.RenderTopography = false;
		base.m_toolController.SetBrush(null, Vector3.zero, 1f);
		this.m_mouseRayValid = false;
		this.m_toolErrors = ToolErrors.Pending;
		// Closes any open stroke through the same queued path as a mouse release, so its cost or
		// undo record is not lost.
		Singleton<SimulationManager>.instance.AddAction(this.DisableTool());
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (Singleton<LoadingManager>.exists)
		{
            LoadingManager l = Singleton<LoadingManager>.instance;
            l.m_levelLoaded -= this.OnLevelLoaded;
		}
	}

	protected override void OnToolUpdate()
	{
		switch (this.m_mode)
		{
			case Mode.Shift:
				this.ToolCursor = this.m_shiftCursor;
				break;
			case Mode.Level:
				this.ToolCursor = this.m_levelCursor;
				break;
			case Mode.Soften:
				this.ToolCursor = this.m_softenCursor;
				break;
			case Mode.Slope:
				this.ToolCursor = this.m_slopeCursor;
				break;
		}
		// Cost text appears only after SimulationStep has run the brush, which is the point where
		// m_toolErrors stops being Pending.
		if (!base.m_toolController.IsInsideUI && Cursor.visible && this.m_toolErrors != ToolErrors.Pending)
		{
			int currentCost = this.m_currentCost;
			if (this.m_strokeInProgress)
			{
				string text = null;
				if (currentCost > 0)
				{
					// Integer division for display: a cost of 250 shows as 2, and 99 shows as 0.
					text = StringUtils.SafeFormat(Locale.Get("TOOL_LANDSCAPING_COST"), (object)(currentCost / 100));
				}
				else if (currentCost < 0)
				{
					text = StringUtils.SafeFormat(Locale.Get("TOOL_REFUND_AMOUNT"), (object)(-currentCost / 100));
				}
				ShowToolInfo(show: true, text, this.m_mousePosition);
			}
			else
			{
				ShowToolInfo(show: false, null, this.m_mousePosition);
			}
		}
		else
		{
			ShowToolInfo(show: false, null, this.m_mousePosition);
		}
	}

	protected override void OnToolLateUpdate()
	{
		Vector3 mousePosition = Input.mousePosition;
		// Captured here and consumed later by SimulationStep, which does the actual raycast.
		this.m_mouseRay = Camera.main.ScreenPointToRay(mousePosition);
		this.m_mouseRayLength = Camera.main.farClipPlane;
		// No raycast is attempted while the pointer is over the UI or the cursor is hidden.
		this.m_mouseRayValid = (!base.m_toolController.IsInsideUI && Cursor.visible);
		base.m_toolController.SetBrush(this.m_brush, this.m_mousePosition, this.m_brushSize);
		OverrideInfoMode = false;
	}

	private IEnumerator DisableTool()
	{
		this.m_mouseLeftDown = false;
		this.m_mouseRightDown = false;
		if (this.m_strokeInProgress)
		{
			this.EndStroke();
			this.m_strokeInProgress = false;
		}
		yield return 0;
	}

	private IEnumerator UndoRequest()
	{
		if (!this.m_strokeInProgress)
		{
			this.ApplyUndo();
		}
		yield return 0;
	}

	private IEnumerator StrokeEnded()
	{
		if (this.m_strokeInProgress)
		{
			this.EndStroke();
			this.m_strokeInProgress = false;
		}
		yield return 0;
	}

	public override void SimulationStep()
	{
		RaycastInput input = new RaycastInput(this.m_mouseRay, this.m_mouseRayLength);
		if (this.m_mouseRayValid && RayCast(input, out var output))
		{
			this.m_mousePosition = output.m_hitPos;
			// Brushing needs exactly one flag set; both held or none held leaves the terrain
			// untouched.
			if (this.m_mouseLeftDown != this.m_mouseRightDown)
			{
				if (!this.m_strokeInProgress)
				{
					// The first brushing step of a stroke starts its cost from zero.
					this.m_strokeInProgress = true;
					this.m_currentCost = 0;
				}
				this.ApplyBrush();
			}
			else
			{
				this.m_toolErrors = ToolErrors.Pending;
			}
		}
		else
		{
			this.m_toolErrors = ToolErrors.RaycastFailed;
		}
		GuideController properties = Singleton<GuideManager>.instance.m_properties;
		if ((object)properties != null)
		{
			Singleton<TerrainManager>.instance.m_terrainToolNotUsed.Activate(properties.m_terrainToolNotUsed);
		}
	}

	/// <summary>
	/// Free slots in the UndoBuffer ring, leaving one slot unused. Example: length 100, oldest
	/// stroke at 10 and free pointer at 30 give (100+10-30)%100-1 = 79.
	/// </summary>
	private int GetFreeUndoSpace()
	{
		int bufferLength = Singleton<TerrainManager>.instance.UndoBuffer.Length;
		if (this.m_undoList.Count > 0)
		{
			return (bufferLength + this.m_undoList[0].pointer - this.m_undoBufferFreePointer) % bufferLength - 1;
		}
		return bufferLength - 1;
	}

	private void EndStroke()
	{
		// In game mode a stroke is billed and never recorded for undo; the stroke box is still
		// reset below.
		if ((base.m_toolController.m_mode & ItemClass.Availability.Game) != 0)
		{
			if (this.m_currentCost > 0)
			{
				Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Landscaping, this.m_currentCost, ItemClass.Service.Beautification, ItemClass.SubService.None, ItemClass.Level.None);
			}
			else if (this.m_currentCost < 0)
			{
				Singleton<EconomyManager>.instance.AddResource(EconomyManager.Resource.RefundAmount, -this.m_currentCost, ItemClass.Service.Beautification, ItemClass.SubService.None, ItemClass.Level.None);
			}
			this.m_currentCost = 0;
		}
		else
		{
			int length = Singleton<TerrainManager>.instance.UndoBuffer.Length;
			// Inclusive box area; the empty sentinel (1 + 0 - 1080 is negative) clamps to 0, and
			// the method returns early.
			int strokeArea = Math.Max(0, 1 + this.m_strokeXmax - this.m_strokeXmin) * Math.Max(0, 1 + this.m_strokeZmax - this.m_strokeZmin);
			if (strokeArea < 1)
			{
				return;
			}
			int removed = 0;
			// Evicts the oldest strokes until this box fits, with a cap of 10000 removals so the
			// loop cannot run forever.
			while (this.GetFreeUndoSpace() < strokeArea && removed < 10000)
			{
				this.m_undoList.RemoveAt(0);
				removed++;
			}
			if (removed >= 10000)
			{
				Debug.Log((object)"TerrainTool:EndStroke: unexpectedly terminated freeing loop, might be a bug.");
				return;
			}
			UndoStroke stroke = default(UndoStroke);
			stroke.xmin = this.m_strokeXmin;
			stroke.xmax = this.m_strokeXmax;
			stroke.zmin = this.m_strokeZmin;
			stroke.zmax = this.m_strokeZmax;
			// The new stroke's data starts at the current free pointer, in the same z-then-x order
			// that ApplyUndo reads.
			stroke.pointer = this.m_undoBufferFreePointer;
			this.m_undoList.Add(stroke);
			ushort[] undoBuffer = Singleton<TerrainManager>.instance.UndoBuffer;
			ushort[] backupHeights = Singleton<TerrainManager>.instance.BackupHeights;
			ushort[] rawHeights = Singleton<TerrainManager>.instance.RawHeights;
			for (int i = this.m_strokeZmin; i <= this.m_strokeZmax; i++)
			{
				for (int j = this.m_strokeXmin; j <= this.m_strokeXmax; j++)
				{
					int index = i * 1081 + j;
					// Saves the pre-stroke height, then catches the backup up to the new height so
					// the next stroke's snapshot is current.
					undoBuffer[this.m_undoBufferFreePointer++] = backupHeights[index];
					backupHeights[index] = rawHeights[index];
					// Wraps the write index at the buffer end.
					this.m_undoBufferFreePointer %= length;
				}
			}
		}
		this.m_strokeXmin = 1080;
		this.m_strokeXmax = 0;
		this.m_strokeZmin = 1080;
		this.m_strokeZmax = 0;
	}

	/// <summary>
	/// Restores the newest recorded stroke from the ring buffer and refreshes the affected terrain.
	/// </summary>
	public void ApplyUndo()
	{
		if (this.m_undoList.Count < 1)
		{
			return;
		}
		UndoStroke stroke = this.m_undoList[this.m_undoList.Count - 1];
		this.m_undoList.RemoveAt(this.m_undoList.Count - 1);
		ushort[] undoBuffer = Singleton<TerrainManager>.instance.UndoBuffer;
		ushort[] backupHeights = Singleton<TerrainManager>.instance.BackupHeights;
		ushort[] rawHeights = Singleton<TerrainManager>.instance.RawHeights;
		int length = Singleton<TerrainManager>.instance.UndoBuffer.Length;
		int heightCount = Singleton<TerrainManager>.instance.RawHeights.Length;
		// Reads from the stroke's start index in the same order EndStroke wrote, wrapping
		// identically.
		int readPointer = stroke.pointer;
		for (int i = stroke.zmin; i <= stroke.zmax; i++)
		{
			for (int j = stroke.xmin; j <= stroke.xmax; j++)
			{
				int index = i * 1081 + j;
				rawHeights[index] = undoBuffer[readPointer];
				backupHeights[index] = undoBuffer[readPointer];
				readPointer++;
				readPointer %= length;
			}
		}
		// The popped stroke was the newest, so its slots become free again from its own start
		// index.
		this.m_undoBufferFreePointer = stroke.pointer;
		// Re-snapshots the whole grid so BackupHeights again equals RawHeights.
		for (int k = 0; k < heightCount; k++)
		{
			backupHeights[k] = rawHeights[k];
		}
		// Refreshes the box grown by 2 cells in blocks that start 129 cells apart. For example,
		// xmin 0 and xmax 300 give blocks at 0, 129 and 258.
		int blockSize = 128;
		stroke.xmin = Math.Max(0, stroke.xmin - 2);
		stroke.xmax = Math.Min(1080, stroke.xmax + 2);
		stroke.zmin = Math.Max(0, stroke.zmin - 2);
		stroke.zmax = Math.Min(1080, stroke.zmax + 2);
		int z = stroke.zmin;
		while (z <= stroke.zmax)
		{
			int x = stroke.xmin;
			while (x <= stroke.xmax)
			{
				TerrainModify.UpdateArea(x, z, x + blockSize, z + blockSize, heights: true, surface: false, zones: false);
				x += blockSize + 1;
			}
			z += blockSize + 1;
		}
		this.m_strokeXmin = 1080;
		this.m_strokeXmax = 0;
		this.m_strokeZmin = 1080;
		this.m_strokeZmax = 0;
	}

	/// <summary>
	/// Computes a new height for every cell under the brush into m_tempBuffer. In game mode it then
	/// limits the net fill or cut to the available dirt and checks money. Finally it writes the
	/// heights, grows the stroke box and refreshes the area.
	/// </summary>
	private void ApplyBrush()
	{
		TerrainManager terrainManager = Singleton<TerrainManager>.instance;
		GameAreaManager gameAreaManager = Singleton<GameAreaManager>.instance;
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		float[] brushData = base.m_toolController.BrushData;
		float brushRadius = m_brushSize * 0.5f;
		float cellSize = 16f;
		int resolution = 1080;
		ushort[] rawHeights = terrainManager.RawHeights;
		ushort[] finalHeights = terrainManager.FinalHeights;
		ushort[] backupHeights = terrainManager.BackupHeights;
		float strength = this.m_strength;
		int softenRadius = 3;
		// Raw heights are 1/64 of a world unit: raw 6400 is height 100.
		float heightScale = 0.015625f;
		float inverseHeightScale = 64f;
		Vector3 position = m_mousePosition;
		Vector3 slopeDirection = this.m_endPosition - this.m_startPosition;
		slopeDirection.y = 0f;
		// Holds 1 over the squared ramp length, or 0 when start equals end, which makes Slope's t
		// zero and the ramp flat at the start height.
		float inverseSlopeLength = slopeDirection.sqrMagnitude;
		if (inverseSlopeLength != 0f)
		{
			inverseSlopeLength = 1f / inverseSlopeLength;
		}
		float shiftAmount = 20f;
		bool isGameMode = (base.m_toolController.m_mode & ItemClass.Availability.Game) != 0;
		int dirtAdded = 0;
		int dirtRemoved = 0;
		int cost = this.m_currentCost;
		int dirtBuffer = terrainManager.DirtBuffer;
		int maxDirtBuffer = 524288;
		int dirtPrice = 0;
		if (isGameMode)
		{
			// The whole step is rejected when the brush centre is outside the owned area.
			if (gameAreaManager.PointOutOfArea(position))
			{
				this.m_toolErrors = ToolErrors.OutOfArea;
				return;
			}
            TerrainProperties properties = terrainManager.m_properties;
			if ((object)properties != null)
			{
				dirtPrice = properties.m_dirtPrice;
			}
		}
		// World to cell index: cells are 16 units and the grid is centred, so x = 0 maps to cell
		// 540. A 64-unit brush there covers cells 538 to 543, clamped to 0..1080.
		int minX = Mathf.Max((int)((position.x - brushRadius) / cellSize + (float)resolution * 0.5f), 0);
		int minZ = Mathf.Max((int)((position.z - brushRadius) / cellSize + (float)resolution * 0.5f), 0);
		int maxX = Mathf.Min((int)((position.x + brushRadius) / cellSize + (float)resolution * 0.5f) + 1, resolution);
		int maxZ = Mathf.Min((int)((position.z + brushRadius) / cellSize + (float)resolution * 0.5f) + 1, resolution);
		if (this.m_mode == Mode.Shift)
		{
			if (this.m_mouseRightDown)
			{
				shiftAmount = 0f - shiftAmount;
			}
		}
		else if (this.m_mode == Mode.Soften && this.m_mouseRightDown)
		{
			softenRadius = 10;
		}
		if (this.m_tempBuffer == null || this.m_tempBuffer.Length < (maxZ - minZ + 1) * (maxX - minX + 1))
		{
			this.m_tempBuffer = new ushort[(maxZ - minZ + 1) * (maxX - minX + 1)];
		}
		for (int i = minZ; i <= maxZ; i++)
		{
			float worldZ = ((float)i - (float)resolution * 0.5f) * cellSize;
			// Maps the brush footprint onto texel centres 0..63. At the footprint's lower edge
			// this gives -0.5, which floors and clamps to texel 0.
			float brushZ = (worldZ - position.z + brushRadius) / m_brushSize * 64f - 0.5f;
			int brushZ0 = Mathf.Clamp(Mathf.FloorToInt(brushZ), 0, 63);
			int brushZ1 = Mathf.Clamp(Mathf.CeilToInt(brushZ), 0, 63);
			for (int j = minX; j <= maxX; j++)
			{
				float worldX = ((float)j - (float)resolution * 0.5f) * cellSize;
				float brushX = (worldX - position.x + brushRadius) / m_brushSize * 64f - 0.5f;
				int brushX0 = Mathf.Clamp(Mathf.FloorToInt(brushX), 0, 63);
				int brushX1 = Mathf.Clamp(Mathf.CeilToInt(brushX), 0, 63);
				int oldHeight = rawHeights[i * (resolution + 1) + j];
				float oldHeightWorld = (float)oldHeight * heightScale;
				float targetHeight = 0f;
				// Cells outside the owned area keep their old height.
				if (isGameMode && gameAreaManager.PointOutOfArea(new Vector3(worldX, position.y, worldZ), cellSize * 0.5f))
				{
					this.m_tempBuffer[(i - minZ) * (maxX - minX + 1) + j - minX] = (ushort)oldHeight;
					continue;
				}
				float sample00 = brushData[brushZ0 * 64 + brushX0];
				float sample01 = brushData[brushZ0 * 64 + brushX1];
				float sample10 = brushData[brushZ1 * 64 + brushX0];
				float sample11 = brushData[brushZ1 * 64 + brushX1];
				// Bilinear sample of the four surrounding brush texels.
				float blendTop = sample00 + (sample01 - sample00) * (brushX - (float)brushX0);
				float blendBottom = sample10 + (sample11 - sample10) * (brushX - (float)brushX0);
				float weight = blendTop + (blendBottom - blendTop) * (brushZ - (float)brushZ0);
				weight *= strength;
				// Cells with no brush weight keep their height, so only the brush shape is
				// touched.
				if (weight <= 0f)
				{
					this.m_tempBuffer[(i - minZ) * (maxX - minX + 1) + j - minX] = (ushort)oldHeight;
					continue;
				}
				if (this.m_mode == Mode.Shift)
				{
					// Shift targets FinalHeights plus 20 world units, or minus 20 with the right
					// button.
					targetHeight = (float)(int)finalHeights[i * (resolution + 1) + j] * heightScale + shiftAmount;
				}
				else if (this.m_mode == Mode.Level)
				{
					targetHeight = this.m_startPosition.y;
				}
				else if (this.m_mode == Mode.Soften)
				{
					int softenMinX = Mathf.Max(j - softenRadius, 0);
					int softenMinZ = Mathf.Max(i - softenRadius, 0);
					int softenMaxX = Mathf.Min(j + softenRadius, resolution);
					int softenMaxZ = Mathf.Min(i + softenRadius, resolution);
					float weightSum = 0f;
					for (int k = softenMinZ; k <= softenMaxZ; k++)
					{
						for (int l = softenMinX; l <= softenMaxX; l++)
						{
							// Falloff is 1 - d²/r²; with r = 3, offset (2,2) weighs 1 - 8/9 ≈ 0.11
							// and offset (3,0) weighs 0, so it is skipped.
							float falloff = 1f - (float)((l - j) * (l - j) + (k - i) * (k - i)) / (float)(softenRadius * softenRadius);
							if (falloff > 0f)
							{
								targetHeight += (float)(int)finalHeights[k * (resolution + 1) + l] * (heightScale * falloff);
								weightSum += falloff;
							}
						}
					}
					if (weightSum > 0.001f)
					{
						targetHeight /= weightSum;
					}
					else
					{
						targetHeight = (float)(int)finalHeights[i * (resolution + 1) + j];
					}
				}
				else if (this.m_mode == Mode.Slope)
				{
					float slopeX = ((float)j - (float)resolution * 0.5f) * cellSize;
					float slopeZ = ((float)i - (float)resolution * 0.5f) * cellSize;
					// t is the cell's projection on the start-to-end line in units of its length;
					// Mathf.Lerp clamps t to 0..1, so cells past either end get that end's height.
					float t = ((slopeX - this.m_startPosition.x) * slopeDirection.x + (slopeZ - this.m_startPosition.z) * slopeDirection.z) * inverseSlopeLength;
					targetHeight = Mathf.Lerp(this.m_startPosition.y, this.m_endPosition.y, t);
				}
				float unblendedHeight = targetHeight;
				targetHeight = Mathf.Lerp(oldHeightWorld, targetHeight, weight);
				int newHeight = Mathf.Clamp(Mathf.RoundToInt(targetHeight * inverseHeightScale), 0, 65535);
				// Stochastic rounding: when the blended change rounds to nothing, the height moves
				// one raw unit with probability equal to the fractional change. A 0.3-unit pull
				// upward rises about 30% of the time, so weak brushes still move terrain over many
				// steps.
				if (newHeight == oldHeight)
				{
					int unblendedRaw = Mathf.Clamp(Mathf.RoundToInt(unblendedHeight * inverseHeightScale), 0, 65535);
					if (unblendedRaw > oldHeight)
					{
						if ((targetHeight - oldHeightWorld) * inverseHeightScale > (float)simulationManager.m_randomizer.Int32(0, 10000) * 0.0001f)
						{
							newHeight++;
						}
					}
					else if (unblendedRaw < oldHeight && (oldHeightWorld - targetHeight) * inverseHeightScale > (float)simulationManager.m_randomizer.Int32(0, 10000) * 0.0001f)
					{
						newHeight--;
					}
				}
				this.m_tempBuffer[(i - minZ) * (maxX - minX + 1) + j - minX] = (ushort)newHeight;
				if (!isGameMode)
				{
					continue;
				}
				// Totals the fill and cut of this step in raw units, before any dirt limits.
				if (newHeight > oldHeight)
				{
					dirtAdded += newHeight - oldHeight;
				}
				else if (newHeight < oldHeight)
				{
					dirtRemoved += oldHeight - newHeight;
				}
				int backupHeight = backupHeights[i * (resolution + 1) + j];
				// Cost counts the change in distance from the backup height. With backup 100, old
				// 110 and new 115 that is 15 - 10 = 5 units times dirtPrice; moving back toward
				// the backup gives a negative delta, a refund.
				int costDelta = Mathf.Abs(newHeight - backupHeight) - Mathf.Abs(oldHeight - backupHeight);
				cost += costDelta * dirtPrice;
			}
		}
		int allowedAdded = dirtAdded;
		int allowedRemoved = dirtRemoved;
		ToolErrors toolErrors = ToolErrors.None;
		if (isGameMode)
		{
			if (dirtAdded > dirtRemoved)
			{
				// A net fill may use at most the stored dirt plus what this step digs out.
				allowedAdded = Mathf.Min(dirtAdded, dirtBuffer + dirtRemoved);
				if (allowedAdded < dirtAdded)
				{
					toolErrors |= ToolErrors.NotEnoughDirt;
					GuideController guideProperties = Singleton<GuideManager>.instance.m_properties;
					if ((object)guideProperties != null)
					{
						Singleton<TerrainManager>.instance.m_notEnoughDirt.Activate(guideProperties.m_notEnoughDirt);
					}
				}
				GenericGuide tooMuchDirt = Singleton<TerrainManager>.instance.m_tooMuchDirt;
				if (tooMuchDirt != null)
				{
					tooMuchDirt.Deactivate();
				}
			}
			else if (dirtRemoved > dirtAdded)
			{
				// A net cut may store at most the remaining capacity below 524288 plus what this
				// step fills.
				allowedRemoved = Mathf.Min(dirtRemoved, maxDirtBuffer - dirtBuffer + dirtAdded);
				if (allowedRemoved < dirtRemoved)
				{
					toolErrors |= ToolErrors.TooMuchDirt;
					GuideController guideProperties = Singleton<GuideManager>.instance.m_properties;
					if ((object)guideProperties != null)
					{
						Singleton<TerrainManager>.instance.m_tooMuchDirt.Activate(guideProperties.m_tooMuchDirt);
					}
				}
				GenericGuide notEnoughDirt = Singleton<TerrainManager>.instance.m_notEnoughDirt;
				if (notEnoughDirt != null)
				{
					notEnoughDirt.Deactivate();
				}
			}
			// If the economy cannot cover the tentative cost, nothing is written and the error is
			// reported; otherwise the cost is recomputed below from the limited deltas.
			if (cost != Singleton<EconomyManager>.instance.PeekResource(EconomyManager.Resource.Landscaping, cost))
			{
				this.m_toolErrors = toolErrors | ToolErrors.NotEnoughMoney;
				return;
			}
			cost = this.m_currentCost;
		}
		this.m_toolErrors = toolErrors;
		if (allowedAdded != 0 || allowedRemoved != 0)
		{
			GenericGuide terrainToolNotUsed = Singleton<TerrainManager>.instance.m_terrainToolNotUsed;
			if (terrainToolNotUsed != null && !terrainToolNotUsed.m_disabled)
			{
				terrainToolNotUsed.Disable();
			}
		}
		for (int m = minZ; m <= maxZ; m++)
		{
			for (int n = minX; n <= maxX; n++)
			{
				int rawHeight = (int)rawHeights[m * (resolution + 1) + n];
				int newHeight = (int)this.m_tempBuffer[(m - minZ) * (maxX - minX + 1) + n - minX];
				if (isGameMode)
				{
					int delta = newHeight - rawHeight;
					if (delta > 0)
					{
						if (dirtAdded > allowedAdded)
						{
							// Scales each fill delta by allowed over remaining, rounding up. With
							// dirtAdded 10, allowedAdded 5 and delta 4 this gives (9+20)/10 = 2;
							// the remaining totals then drop to 6 and 3, so rounding spreads
							// evenly over later cells.
							delta = (dirtAdded - 1 + delta * allowedAdded) / dirtAdded;
						}
						dirtAdded -= newHeight - rawHeight;
						allowedAdded -= delta;
						newHeight = rawHeight + delta;
						// Fill takes dirt from the buffer and cut (a negative delta) puts dirt
						// back.
						dirtBuffer -= delta;
					}
					else if (delta < 0)
					{
						if (dirtRemoved > allowedRemoved)
						{
							// Same scaling for a cut: dirtRemoved 10, allowedRemoved 5 and delta
							// -3 give -((9+15)/10) = -2.
							delta = -((dirtRemoved - 1 - delta * allowedRemoved) / dirtRemoved);
						}
						dirtRemoved -= rawHeight - newHeight;
						allowedRemoved += delta;
						newHeight = rawHeight + delta;
						dirtBuffer -= delta;
					}
					int backupHeight = (int)backupHeights[m * (resolution + 1) + n];
					int costDelta = Mathf.Abs(newHeight - backupHeight) - Mathf.Abs(rawHeight - backupHeight);
					cost += costDelta * dirtPrice;
				}
				// Only cells that actually change widen the stroke box, which bounds what
				// EndStroke copies into the undo buffer.
				if (newHeight != rawHeight)
				{
					rawHeights[m * (resolution + 1) + n] = (ushort)newHeight;
					this.m_strokeXmin = Math.Min(this.m_strokeXmin, n);
					this.m_strokeXmax = Math.Max(this.m_strokeXmax, n);
					this.m_strokeZmin = Math.Min(this.m_strokeZmin, m);
					this.m_strokeZmax = Math.Max(this.m_strokeZmax, m);
				}
			}
		}
		if (isGameMode)
		{
			terrainManager.DirtBuffer = dirtBuffer;
			this.m_currentCost = cost;
		}
		// Refreshes heights in the brush box plus a 2-cell margin.
		TerrainModify.UpdateArea(minX - 2, minZ - 2, maxX + 2, maxZ + 2, heights: true, surface: false, zones: false);
	}

	public override ToolErrors GetErrors()
	{
		return this.m_toolErrors;
	}
}
