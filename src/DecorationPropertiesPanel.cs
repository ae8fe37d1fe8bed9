/*
 * Drives the asset editor's property panel. Whenever the edited prefab changes, it tears down
 * every generated row and rebuilds rows for that prefab's type (building, vehicle, prop, tree or
 * citizen). It then adds reflected fields marked with CustomizablePropertyAttribute on the prefab
 * and on its AI, followed by material uniform rows. Each row keeps its write target in the UI
 * component's user data, and change handlers write edits back through reflection or material
 * setters. Many handlers then call ProcessIndirectFields, which pushes panel-held state (milestone
 * choice, trailers, variations, live sub-buildings, preview animation) into the prefab.
 * Sub-buildings exist as real scene buildings tracked by building id, and building tool events
 * keep them in step with the prefab.
 */
using ICities;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;
using ColossalFramework.Serialization;
using ColossalFramework.Threading;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

/// <summary>
/// Unity calls Awake, Start, OnEnable and OnDisable on this component; toolController, null-checked
/// in several of them, supplies the edited prefab and the template prefab.
/// </summary>
public class DecorationPropertiesPanel : ToolsModifierControl
{
	/// <summary>
	/// Names of the UITemplateManager templates that every row here is built from; Clear releases
	/// the instances of all ten, so each rebuild starts from an empty container.
	/// </summary>
	private static readonly string kPropertyTemplate = "PropertySet";
	private static readonly string kPropertyVector3Template = "PropertyVector3Set";
	private static readonly string kGroupPropertyTemplate = "GroupPropertySet";
	private static readonly string kColorPropertyTemplate = "PropertyColorSet";
	private static readonly string kPropertyEnumTemplate = "PropertyEnumSet";
	private static readonly string kPropertyBoolTemplate = "PropertyBoolSet";
	private static readonly string kPropertyReferenceTemplate = "PropertyReferenceSet";
	private static readonly string kPropertyBitmaskTemplate = "PropertyBitmaskSet";
	private static readonly string kPropertyButtonTemplate = "PropertyButton";
	private static readonly string kPropertySeparatorTemplate = "PropertySeparator";

	/// <summary>
	/// Sentinel entries of the milestone dropdown; ProcessIndirectFields and
	/// GetDefaultMilestoneIndex recognise them by comparing strings, not by looking up a milestone.
	/// </summary>
	private static readonly string kUseTemplateMilestone = "Use template milestone";
	private static readonly string kAlwaysUnlocked = "Always unlocked";
	/// <summary>
	/// Upper bound on the trailer count; ProcessIndirectFields clamps a larger entry down to this
	/// value and colours the count field red. For example, entering 30 stores 25.
	/// </summary>
	private static readonly int m_MaxTrailers = 25;

	/// <summary>
	/// Hover cursor that AddField assigns to every label or axis handle it wires to the drag
	/// handlers.
	/// </summary>
	public CursorInfo m_DragCursorInfo;
	/// <summary>
	/// Fold state of one collapsible group, keyed by group name in m_GroupStates. Because this is a
	/// struct, a changed copy has no effect until it is stored back into the dictionary, as
	/// OnGroupClicked does.
	/// </summary>
	public struct GroupInfo
	{
		public bool m_Folded;
		/// <summary>
		/// Whole group component, header included, whose height is animated when folding and
		/// unfolding.
		/// </summary>
		public UIComponent m_Container;
		/// <summary>
		/// Inner panel holding the group's rows; it is hidden and has zero height while the group
		/// is folded.
		/// </summary>
		public UIPanel m_PropertyContainer;
	}

    /// <summary>
    /// Preview choices for citizens with ResidentAI; ProcessIndirectFields maps each one to
    /// Animator speed and state values.
    /// </summary>
    public enum PreviewAnimation
    {
    	Idle1,
    	Idle2,
    	Walk,
    	Panic,
    	Sit,
    	Bike1,
    	Bike2,
    }

    /// <summary>
    /// Preview choices for citizens whose AI is not ResidentAI; only Move produces a nonzero speed.
    /// </summary>
    public enum SpecialPreviewAnimation
    {
    	Idle,
    	Move,
    }

	/// <summary>
	/// Panel-side editable copy of one prop or tree variation. AddPropVariationFields fills
	/// m_Variations with these, and ProcessIndirectFields copies them back into the prefab's
	/// m_variations by index.
	/// </summary>
	public class VariationField
	{
		public PrefabInfo m_object;
		public int m_probability;
	}

	/// <summary>
	/// Write target for a text field: the object and the field name looked up by reflection, and
	/// nestedInfo naming the Vector3 component (x, y or z) that the field edits.
	/// </summary>
	private class ReflectionInfo
	{
		public object targetObject;
		public string fieldName;
		public ReflectionInfo nestedInfo;
		/// <summary>
		/// -1 means the field itself is written; any other value is the index of the array element
		/// to write.
		/// </summary>
		public int elementIndex = -1;
	}

	private UIScrollablePanel m_Container;
	private UIPanel m_SizePanel;
	private UIDropDown m_CellWidth;
	private UIDropDown m_CellLength;
	/// <summary>
	/// Maps group name to fold state. Groups are created lazily by FindGroup or AddMaterialFields,
	/// and Clear forgets all of them.
	/// </summary>
	private Dictionary<string, GroupInfo> m_GroupStates = new Dictionary<string, GroupInfo>();
	/// <summary>
	/// m_TrailerCount and m_TrailerAsset are written by reflection through the Trailers rows, which
	/// name them as strings, so renaming these fields detaches those rows.
	/// </summary>
	private int m_TrailerCount;
	private VehicleInfo m_TrailerAsset;
	/// <summary>
	/// Trailer offset row and its text field; ProcessIndirectFields retargets the text field's
	/// ReflectionInfo whenever the trailer asset in use changes.
	/// </summary>
	private UIComponent m_TrailerOffsetComponent;
	private UITextField m_TrailerOffsetField;
	private UITextField m_TrailerCountField;
	/// <summary>
	/// Editable copies of the current prop or tree variations, indexed like the prefab's
	/// m_variations array.
	/// </summary>
	private VariationField[] m_Variations;
	private PreviewAnimation m_PreviewAnimation;
	private SpecialPreviewAnimation m_SpecialPreviewAnimation;
	
	/// <summary>
	/// Live scene buildings that stand for the prefab's sub-buildings, keyed by building id;
	/// SaveSubBuildings writes their SubInfo values into m_subBuildings.
	/// </summary>
	private Dictionary<ushort, BuildingInfo.SubInfo> m_SubBuildings = new Dictionary<ushort, BuildingInfo.SubInfo>();
	/// <summary>
	/// Milestone dropdown entries in display order; AddBuildingFields rebuilds the list on every
	/// building refresh.
	/// </summary>
	private List<string> m_Milestones;

	/// <summary>
	/// Text of the selected milestone entry. OnConfirmListSelection writes it by reflection and
	/// ProcessIndirectFields resolves it to a milestone.
	/// </summary>
	private string m_SelectedMilestone;
	private bool m_UseColorVariations;

	/// <summary>
	/// Reference selector panel plus the pending request: the button that opened the selector, and
	/// the object and field name that the chosen prefab will be written to.
	/// </summary>
	private UIPanel m_SelectRef;
	private UIComponent m_CurrentRefComponent;
	private object m_CurrentRefObject;
	private string m_CurrentRefName;

	/// <summary>
	/// Height of a folded group (header only); Start reads it from the group template, and it is
	/// the start or end height of the fold animation.
	/// </summary>
	private float m_DefaultGroupHeight;

	/// <summary>
	/// Destination of the next imported sub-mesh: -1 appends a new entry, and any other value
	/// replaces the m_subMeshes entry at that index.
	/// </summary>
	private int m_SubMeshImportIndex;

	private UILabel m_DecoLengthLabel;
		
	/// <summary>
	/// One material row: its display label, the shader uniform it edits, and its kind ("Color",
	/// "Float" or "Bool"). Float uniforms have the form name.component and address one component of
	/// a vector uniform.
	/// </summary>
	private class MatInfo
	{
		public string name;
		public string uniform;
		public string type;
	}

	/// <summary>
	/// Colour variation rows offered for every non-tree prefab whose children include a renderer.
	/// </summary>
	private static readonly MatInfo[] matPropsCommon = new MatInfo[]
	{
		new MatInfo { type = "Color", name = "Color Variation #0", uniform = "_ColorV0" },
		new MatInfo { type = "Color", name = "Color Variation #1", uniform = "_ColorV1" },
		new MatInfo { type = "Color", name = "Color Variation #2", uniform = "_ColorV2" },
		new MatInfo { type = "Color", name = "Color Variation #3", uniform = "_ColorV3" }
	};

	/// <summary>
	/// Building-only rows, each editing one component of the _FloorParams vector uniform.
	/// </summary>
	private static readonly MatInfo[] matPropsBuildings = new MatInfo[]
	{
		new MatInfo { type = "Float", name = "Ground Offset", uniform = "_FloorParams.x" },
		new MatInfo { type = "Float", name = "First Height", uniform = "_FloorParams.y" },
		new MatInfo { type = "Float", name = "Other Height", uniform = "_FloorParams.z" },
		new MatInfo { type = "Float", name = "Floor Count", uniform = "_FloorParams.w" }
	};

	/// <summary>
	/// The only material row offered for trees.
	/// </summary>
	private static readonly MatInfo[] matPropsTrees = new MatInfo[]
	{
		new MatInfo { type = "Bool", name = "Disable snow", uniform = "_DisableSnow" }
	};

	/// <summary>
	/// Parallel arrays built once in Start: effect names for lookup and display labels carrying a
	/// type suffix. Index i in one array matches index i in the other.
	/// </summary>
	private string[] m_PropEffectItems;
	private string[] m_PropEffectLabels;

	/// <summary>
	/// Resolves child controls by name. The reference selector is found globally and starts hidden,
	/// and OnSelectReference relies on that to tell whether a selection is in progress.
	/// </summary>
	private void Awake()
	{
		m_CellWidth = Find<UIDropDown>("CellWidth");
		m_CellLength = Find<UIDropDown>("CellLength");
		m_DecoLengthLabel = Find<UILabel>("LengthLabel");
		m_Container = Find<UIScrollablePanel>("Container");
		m_SizePanel = Find<UIPanel>("Size");
		m_SelectRef = GameObject.Find("SelectReference").GetComponent<UIPanel>();
		m_SelectRef.isVisible = false;
	}

	private void Start()
	{
		// The panel stays hidden until Refresh finds a supported prefab.
		component.Hide();

		// Folded group height is taken from the template itself, so it matches the header size
		// that FindGroup creates.
		m_DefaultGroupHeight = UITemplateManager.Peek(kGroupPropertyTemplate).size.y;

	    // The effect lists must exist before Refresh runs, because AddPropFields builds its effect
	    // dropdowns from them.
	    PopulatePropEffectItems();

		if (toolController != null)
		{
			Refresh(toolController.m_editPrefabInfo);
		}
	}

	/// <summary>
	/// Every subscription made here is removed again in OnDisable, so disabling and re-enabling
	/// does not double any handler.
	/// </summary>
	private void OnEnable()
	{
		if (toolController != null)
		{
			toolController.eventEditPrefabChanged += OnEditPrefabChanged;
		}
		m_CellWidth.eventSelectedIndexChanged += RefreshSize;
		m_CellLength.eventSelectedIndexChanged += RefreshSize;

		BindBuildingEvents();
	}

	private void OnDisable()
	{
		if (toolController != null)
		{
			toolController.eventEditPrefabChanged -= OnEditPrefabChanged;
		}
		m_CellWidth.eventSelectedIndexChanged -= RefreshSize;
		m_CellLength.eventSelectedIndexChanged -= RefreshSize;

		UnBindBuildingEvents();
	}

	/// <summary>
	/// Order matters here. Previews are reset and existing buildings released before the new
	/// prefab's sub-buildings are spawned, and the sub-buildings must exist before Refresh so that
	/// AddBuildingFields can list them.
	/// </summary>
	private void OnEditPrefabChanged(PrefabInfo info)
	{
		BuildingDecoration.ResetSubMeshPreviews();

		ClearBuildings();
		if (info != null && info is BuildingInfo)
		{
			CreateSubBuildings(info as BuildingInfo);
		}
		Refresh(info);
	}

	/// <summary>
	/// Unsubscribing first makes repeated calls harmless: in C#, removing a handler that is not
	/// attached does nothing, while adding one twice would make it fire twice. Each tool may be
	/// absent, and is then skipped.
	/// </summary>
	private void BindBuildingEvents()
	{
		UnBindBuildingEvents();

		BuildingTool tool = ToolsModifierControl.GetTool<BuildingTool>();
		if (tool != null)
		{
			tool.m_placementCompleted += OnBuildingCreated;
		}

		BulldozeTool bulldozeTool = ToolsModifierControl.GetTool<BulldozeTool>();
		if (bulldozeTool != null)
		{
			bulldozeTool.m_BuildingDeleted += OnBuildingReleased;
		}

		DefaultTool defaultTool = ToolsModifierControl.GetTool<DefaultTool>();
		if (defaultTool != null)
		{
			defaultTool.m_BuildingRelocated += OnBuildingRelocated;
		}
	}

	private void UnBindBuildingEvents()
	{
		BuildingTool tool = ToolsModifierControl.GetTool<BuildingTool>();
		if (tool != null)
		{
			tool.m_placementCompleted -= OnBuildingCreated;
		}

		BulldozeTool bulldozeTool = ToolsModifierControl.GetTool<BulldozeTool>();
		if (bulldozeTool != null)
		{
			bulldozeTool.m_BuildingDeleted -= OnBuildingReleased;
		}

		DefaultTool defaultTool = ToolsModifierControl.GetTool<DefaultTool>();
		if (defaultTool != null)
		{
			defaultTool.m_BuildingRelocated -= OnBuildingRelocated;
		}
	}

	/// <summary>
	/// Resets all generated rows and per-prefab state before a rebuild. Building events are unbound
	/// here and rebound only by AddBuildingFields, so they stay off while a non-building prefab is
	/// edited.
	/// </summary>
	private void Clear()
	{
		UITemplateManager.ClearInstances(kPropertyTemplate);
		UITemplateManager.ClearInstances(kPropertyVector3Template);
        UITemplateManager.ClearInstances(kGroupPropertyTemplate);
		UITemplateManager.ClearInstances(kColorPropertyTemplate);
        UITemplateManager.ClearInstances(kPropertyEnumTemplate);
        UITemplateManager.ClearInstances(kPropertyBoolTemplate);
        UITemplateManager.ClearInstances(kPropertyReferenceTemplate);
        UITemplateManager.ClearInstances(kPropertyBitmaskTemplate);
        UITemplateManager.ClearInstances(kPropertyButtonTemplate);
        UITemplateManager.ClearInstances(kPropertySeparatorTemplate);
		m_GroupStates.Clear();
		m_TrailerCount = 0;
		m_TrailerAsset = null;
		m_TrailerOffsetComponent = null;
		m_TrailerOffsetField = null;
		UnBindBuildingEvents();
	}

	/// <summary>
	/// Fills both size dropdowns with the prefab's allowed ranges in descending order; a width
	/// range of 1 to 4 gives the items 4, 3, 2, 1. The callers reselect a value after calling this.
	/// </summary>
	private void RebuildSizes(PrefabInfo info)
	{
		int min;
		int max;

		info.GetWidthRange(out min, out max);
		var widthItems = new string[max - min + 1];
		for (var i = 0; i < widthItems.Length; i++)
		{
			widthItems[i] = (max - i).ToString();
		}
		m_CellWidth.items = widthItems;

		info.GetLengthRange(out min, out max);
		var lengthItems = new string[max - min + 1];
		for (var i = 0; i < lengthItems.Length; i++)
		{
			lengthItems[i] = (max - i).ToString();
		}
		m_CellLength.items = lengthItems;
	}

	/// <summary>
	/// Applies a width or length dropdown change to the prefab, then asks TerrainModify to update
	/// the union of the old and new decoration areas.
	/// </summary>
	private void RefreshSize(UIComponent comp, int id)
	{
		var info = toolController.m_editPrefabInfo;
		if (info != null)
		{
			int checkMinX;
			int checkMaxX;
			float checkOffset;
			info.GetDecorationArea(out checkMinX, out checkMaxX, out checkOffset);

			// The other dropdown's handler is detached while its items are rebuilt and its
			// previous value reselected; otherwise that reselection would re-enter this method and
			// apply the other dimension.
			if (comp == m_CellWidth)
			{
				m_CellLength.eventSelectedIndexChanged -= RefreshSize;
				var length = m_CellLength.selectedValue;
				info.SetWidth(int.Parse(m_CellWidth.selectedValue));
				RebuildSizes(info);
				m_CellLength.selectedValue = length;
				m_CellLength.eventSelectedIndexChanged += RefreshSize;
			}
			else if (comp == m_CellLength)
			{
				m_CellWidth.eventSelectedIndexChanged -= RefreshSize;
				var width = m_CellWidth.selectedValue;
				info.SetLength(int.Parse(m_CellLength.selectedValue));
				RebuildSizes(info);
				m_CellWidth.selectedValue = width;
				m_CellWidth.eventSelectedIndexChanged += RefreshSize;
			}

			// The prefab's cell surface is brought in line with the new size before the area is
			// read again for comparison.
			info.EnsureCellSurface();

			int checkNewMinX;
			int checkNewMaxX;
			float checkNewOffset;
			info.GetDecorationArea(out checkNewMinX, out checkNewMaxX, out checkNewOffset);

			// Both bounds come from old and new areas: x spans plus or minus the first value times
			// 4, and y spans plus or minus the second value times 4, shifted by the offset. For
			// example, old (2, 3, 0) and new (4, 3, 0) give x from -16 to 16 and y from -12 to 12.
			const float tmp = 4f;
			var minX = Math.Min(-checkMinX, -checkNewMinX) * tmp;
			var maxX = Math.Max(checkMinX, checkNewMinX) * tmp;
			var minY = Math.Min(-checkMaxX * tmp + checkOffset, -checkNewMaxX * tmp + checkNewOffset);
			var maxY = Math.Max(checkMaxX * tmp + checkOffset, checkNewMaxX * tmp + checkNewOffset);
			TerrainModify.UpdateArea(minX, minY, maxX, maxY, false, true, false);
		}
	}

	/// <summary>
	/// Loads the prefab's current width and length into the dropdowns with both handlers detached,
	/// so that filling them does not call SetWidth or SetLength.
	/// </summary>
	private void RefreshSize(PrefabInfo info)
	{
		m_CellLength.eventSelectedIndexChanged -= RefreshSize;
		m_CellWidth.eventSelectedIndexChanged -= RefreshSize;
		// Private-building AI with straight zoning labels the second dropdown Offset; every other
		// prefab labels it Length.
		if (info is BuildingInfo && info.GetAI() is PrivateBuildingAI && ((BuildingInfo)info).m_zoningMode == BuildingInfo.ZoningMode.Straight)
		{
			m_DecoLengthLabel.text = "Offset";
		}
		else
		{
			m_DecoLengthLabel.text = "Length";
		}
		RebuildSizes(info);
		m_CellWidth.selectedValue = info.GetWidth().ToString();
		m_CellLength.selectedValue = info.GetLength().ToString();
		m_CellWidth.eventSelectedIndexChanged += RefreshSize;
		m_CellLength.eventSelectedIndexChanged += RefreshSize;
	}

	/// <summary>
	/// Comparison used by AddAutomaticFields: grouped fields come before ungrouped ones, then
	/// groups sort by name, then by ascending priority, then by label. For example, ("A", priority
	/// 2) sorts after ("A", 1) and before ("B", 0). Fields without the attribute compare equal to
	/// everything.
	/// </summary>
	private int PropertySort(FieldInfo a, FieldInfo b)
	{
		var aa = a.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true) as CustomizablePropertyAttribute[];
		var bb = b.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true) as CustomizablePropertyAttribute[];

		if (aa.Length > 0 && bb.Length > 0)
		{
			if (string.IsNullOrEmpty(aa[0].group) && !string.IsNullOrEmpty(bb[0].group))
				return 1;
			if (!string.IsNullOrEmpty(aa[0].group) && string.IsNullOrEmpty(bb[0].group))
				return -1;

			int comparison = string.Compare(aa[0].group, bb[0].group);
			if (comparison == 0)
			{
				if (aa[0].priority > bb[0].priority)
					return 1;
				if (aa[0].priority < bb[0].priority)
					return -1;
				return string.Compare(aa[0].name, bb[0].name);
			}
			return comparison;
		}
		return 0;
	}

	/// <summary>
	/// Pushes state that the panel holds outside the prefab into the edited prefab, branching on
	/// the prefab's type. It runs after many separate edits, so each branch rewrites its values
	/// from the panel state every time.
	/// </summary>
	public void ProcessIndirectFields()
	{
		var buildingInfo = toolController.m_editPrefabInfo as BuildingInfo;
		var vehicleInfo = toolController.m_editPrefabInfo as VehicleInfo;
		var propInfo = toolController.m_editPrefabInfo as PropInfo;
		var treeInfo = toolController.m_editPrefabInfo as TreeInfo;
		var citizenInfo = toolController.m_editPrefabInfo as CitizenInfo;

		if (buildingInfo != null)
		{
			// The template option copies the template's milestone, and Always unlocked clears the
			// milestone. Any other entry is looked up by name among all milestones, and a name
			// that is not found also clears it.
			if (m_SelectedMilestone == kUseTemplateMilestone && toolController.m_templatePrefabInfo != null)
            {
                buildingInfo.m_UnlockMilestone = ((BuildingInfo)toolController.m_templatePrefabInfo).m_UnlockMilestone;
            }
            else if (m_SelectedMilestone == kAlwaysUnlocked)
            {
                buildingInfo.m_UnlockMilestone = null;
            }
            else
            {
                MilestoneInfo milestone;
                if (UnlockManager.instance.m_allMilestones.TryGetValue(m_SelectedMilestone, out milestone))
                {
                        buildingInfo.m_UnlockMilestone = milestone;
                }
                else
                {
                        buildingInfo.m_UnlockMilestone = null;
                }
            }

			buildingInfo.m_useColorVariations = m_UseColorVariations;

			// Sub-building sync. Building events are unbound for the duration of the sync and
			// rebound afterwards, which keeps the tool handlers out of these programmatic updates
			// and moves.
			if (buildingInfo.m_subBuildings.Length > 0)
			{
				UnBindBuildingEvents();

				var manager = BuildingManager.instance;

				foreach (KeyValuePair<ushort, BuildingInfo.SubInfo> keyValue in m_SubBuildings)
				{
					var id = keyValue.Key;
					var info = keyValue.Value.m_buildingInfo;
					// Stored positions sit 60 units below the live building, so 60 is added back
					// here. Angles are stored in degrees and converted to radians for the
					// building.
					var position = new Vector3(keyValue.Value.m_position.x, keyValue.Value.m_position.y + 60, keyValue.Value.m_position.z);
					var angle = keyValue.Value.m_angle * Mathf.Deg2Rad;
					var building = manager.m_buildings.m_buffer[id];
					
					// heightChanged is true when the live FixedHeight flag disagrees with the
					// stored one. The flag is updated first, and heightChanged then forces a
					// relocate even if position and angle match.
					var heightChanged = ((BuildingManager.instance.m_buildings.m_buffer[id].m_flags & Building.Flags.FixedHeight) != Building.Flags.None) != keyValue.Value.m_fixedHeight;
					if (keyValue.Value.m_fixedHeight)
					{
						BuildingManager.instance.m_buildings.m_buffer[id].m_flags |= Building.Flags.FixedHeight;
					}
					else
					{
						BuildingManager.instance.m_buildings.m_buffer[id].m_flags &= ~Building.Flags.FixedHeight;
					}
					
					// A building reference changed through the selector (OnConfirmReference writes
					// m_buildingInfo) is applied by swapping the live building's info.
					if (info != building.Info)
					{
						manager.UpdateBuildingInfo(id, info);
					}

					if (position != building.m_position || angle != building.m_angle || heightChanged)
					{
						manager.RelocateBuilding(id, position, angle);
					}
				}

				// The map is written back into m_subBuildings before InitializePrefab runs on the
				// prefab.
				SaveSubBuildings();

				BindBuildingEvents();
			}

			buildingInfo.InitializePrefab();
		}

		if (vehicleInfo != null)
		{
			var asset = m_TrailerAsset;
			if (asset != null)
			{
				// The offset row was first created against the loaded trailer prefab. Once
				// m_TrailerAsset differs, the row's ReflectionInfo is pointed at that asset and
				// its text refreshed, so later offset edits reach the asset the trailers actually
				// use.
				if (m_TrailerOffsetComponent != null)
				{
					var reflection = m_TrailerOffsetField.objectUserData as ReflectionInfo;
					if (reflection != null && (VehicleInfo)reflection.targetObject != asset)
					{
						reflection.targetObject = asset;
						m_TrailerOffsetField.objectUserData = reflection;
						m_TrailerOffsetField.text = asset.m_attachOffsetFront.ToString();
						m_TrailerOffsetComponent.isVisible = asset != null;
					}
				}

				if (m_TrailerCount > m_MaxTrailers)
				{
					m_TrailerCount = m_MaxTrailers;
					if (m_TrailerCountField != null)
					{
						m_TrailerCountField.color = Color.red;
					}
				}

				// The trailer array is rebuilt on every call, and every entry references the same
				// asset with probability 100 and invert probability 0. A count of 0 gives an empty
				// array rather than null.
				vehicleInfo.m_trailers = new VehicleInfo.VehicleTrailer[m_TrailerCount];
				for (int i = 0; i < m_TrailerCount; i++)
				{
					vehicleInfo.m_trailers[i].m_info = asset;
					vehicleInfo.m_trailers[i].m_invertProbability = 0;
					vehicleInfo.m_trailers[i].m_probability = 100;
				}

				// All trailers share one asset, so colouring that asset covers every trailer.
				CopyTrailerColorFromMain();
			}
			else
			{
				// With no trailer asset chosen, the prefab gets no trailer array and the offset
				// row is hidden.
				vehicleInfo.m_trailers = null;
				if (m_TrailerOffsetComponent != null)
				{
					m_TrailerOffsetComponent.isVisible = false;
				}
			}
			vehicleInfo.InitializePrefab();
		}

		if (propInfo != null)
		{
			// m_Variations was sized from this same array in AddPropVariationFields, so the
			// indices line up one to one.
			for (int i = 0, count = m_Variations.Length; i < count; i++)
			{
			    var m_Var = new PropInfo.Variation();
			    m_Var.m_prop = m_Variations[i].m_object as PropInfo;
			    m_Var.m_probability = m_Variations[i].m_probability;
			    propInfo.m_variations[i] = m_Var;
			}
		}

		if (treeInfo != null)
		{
			for (int i = 0, count = m_Variations.Length; i < count; i++)
			{
				var m_Var = new TreeInfo.Variation();
				m_Var.m_tree = m_Variations[i].m_object as TreeInfo;
				m_Var.m_probability = m_Variations[i].m_probability;
				treeInfo.m_variations[i] = m_Var;
			}
		}

		// Maps the chosen preview to Animator parameters, starting from speed 0 and state 0
		// (Idle1). Idle2 sets state 4, Walk sets speed 1, Panic sets state 1, Sit sets state 2,
		// Bike1 sets state 3 with speed 1, and Bike2 sets state 3. For non-resident citizens, only
		// Move sets speed 1.
		if (citizenInfo != null)
		{
			float speed = 0f;
			int state = 0;
			if (citizenInfo.GetAI() is ResidentAI)
			{
				if (m_PreviewAnimation == PreviewAnimation.Idle2)
				{
					state = 4;
				}
				else if (m_PreviewAnimation == PreviewAnimation.Walk)
				{
					speed = 1f;
				}
				else if (m_PreviewAnimation == PreviewAnimation.Panic)
				{
					state = 1;
				}
				else if (m_PreviewAnimation == PreviewAnimation.Sit)
				{
					state = 2;
				}
				else if (m_PreviewAnimation == PreviewAnimation.Bike1)
				{
					state = 3;
					speed = 1f;
				}
				else if (m_PreviewAnimation == PreviewAnimation.Bike2)
				{
					state = 3;
				}
			}
			else
			{
				if (m_SpecialPreviewAnimation == SpecialPreviewAnimation.Move)
				{
					speed = 1f;
				}
			}
			// Parameters are set through the ids exposed by CitizenManager, which needs an
			// Animator component on the citizen prefab.
			Animator animator = citizenInfo.GetComponent<Animator>();
			animator.SetFloat(CitizenManager.instance.ID_Speed, speed);
			animator.SetInteger(CitizenManager.instance.ID_State, state);
		}
	}

	/// <summary>
	/// Builds the Trailers group, which is skipped for procedural placement and for bicycle AI, and
	/// then the Sub-meshes group with its Add New button.
	/// </summary>
	private void AddVehicleFields(VehicleInfo info)
	{
		if (info.m_placementStyle != ItemClass.Placement.Procedural && info.GetComponent<PrefabAI>() as BicycleAI == null)
		{
			var trailerCount = 0;
			string trailerAssetName = null;
			if (info.m_trailers != null && info.m_trailers.Length > 0)
			{
				trailerCount = info.m_trailers.Length;
				trailerAssetName = info.m_trailers[0].m_info.name;
			}

			float width;
			var group = FindGroup("Trailers", out width);
			// The count and asset rows write by name into this panel's own fields;
			// ProcessIndirectFields later turns those fields into the prefab's trailers.
			var countComponent = AddField(group, "Trailer count", width, typeof(int), "m_TrailerCount", this, trailerCount);
			m_TrailerCountField = countComponent.Find<UITextField>("Value");
			AddField(group, "Trailer asset", width, typeof(VehicleInfo), "m_TrailerAsset", this, trailerAssetName);

			// The offset row first edits m_attachOffsetFront on the loaded trailer prefab, and is
			// hidden when there is none.
			var loaded = trailerAssetName != null ? PrefabCollection<VehicleInfo>.FindLoaded(trailerAssetName) : null;
			float offset = 0f;
			if (loaded != null)
			{
				offset = loaded.m_attachOffsetFront;
			}
			m_TrailerOffsetComponent = AddField(group, "Trailer offset", width, typeof(float), "m_attachOffsetFront", loaded, offset);
			if (m_TrailerOffsetComponent != null)
			{
				m_TrailerOffsetField = m_TrailerOffsetComponent.Find<UITextField>("Value");
			}

			if (loaded == null)
			{
				m_TrailerOffsetComponent.isVisible = false;
			}

			// The panel keeps a clone made by InstantiateReference rather than the loaded trailer,
			// and ProcessIndirectFields assigns that clone to the trailers and retargets the
			// offset row to it.
			m_TrailerCount = trailerCount;
			if (trailerAssetName != null)
			{
				var template = (PrefabCollection<VehicleInfo>.FindLoaded(trailerAssetName) as Component).gameObject;
				m_TrailerAsset = InstantiateReference(template) as VehicleInfo;
			}
			else
			{
				m_TrailerAsset = null;
			}
		}

		// A null sub-mesh array is replaced by an empty one, so the loops and array copies below
		// can assume it is non-null.
		if (info.m_subMeshes == null)
		{
			info.m_subMeshes = new VehicleInfo.MeshInfo[0];
		}

		float width2;
		var container = FindGroup("Sub-meshes", out width2);
		var count = info.m_subMeshes.Length;

		// The first sub-mesh entry without a sub-mesh (created if none exists) backs the Hide Main
		// Mesh row, which edits that entry's forbidden vehicle flags. The loop below skips entries
		// like it, so it is not listed as a sub-mesh.
		var emptyMesh = FindEmptyVehicleSubMesh(info);
		AddField(container, "Hide Main Mesh Cond.", width2, typeof(Vehicle.Flags), "m_vehicleFlagsForbidden", emptyMesh, emptyMesh.m_vehicleFlagsForbidden);
		container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertySeparatorTemplate));
		for (var i = 0; i < count; i++)
		{
			var subMesh = info.m_subMeshes[i];
			if (subMesh.m_subInfo != null)
			{
				// Rows pass the true index i, so their preview, delete and replace buttons address
				// the right m_subMeshes slot even when empty entries are skipped.
				AddField(container, string.Empty, width2, typeof(VehicleInfo.MeshInfo), string.Empty, i, subMesh, subMesh);
				container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertySeparatorTemplate));
			}
		}

		var buttonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
		var button = buttonComp.Find<UIButton>("Button");
		button.text = "Add New";
		// -1 tells OnAddSubMesh and OnSubMeshImported to append a new entry rather than replace
		// one.
		button.objectUserData = -1;
		button.eventClick += OnAddSubMesh;
	}

	/// <summary>
	/// Returns the first entry whose m_subInfo is null. If there is none, it grows m_subMeshes by
	/// one and returns the new entry, so building the panel can change the prefab.
	/// </summary>
	private VehicleInfo.MeshInfo FindEmptyVehicleSubMesh(VehicleInfo info)
	{
		foreach (var m in info.m_subMeshes)
		{
			if (m.m_subInfo == null)
				return m;
		}

		var origin = info.m_subMeshes;
		info.m_subMeshes = new VehicleInfo.MeshInfo[origin.Length + 1];
		origin.CopyTo(info.m_subMeshes, 0);
		var mi = new VehicleInfo.MeshInfo();
		info.m_subMeshes[info.m_subMeshes.Length - 1] = mi;
		return mi;
	}

    /// <summary>
    /// Clones a referenced prefab's GameObject so that edits made through this panel land on the
    /// copy. The clone keeps the template's name and is deactivated. Vehicles and props also get
    /// regenerated info and a cloned LOD object. Renderers get their own material instances, and
    /// the clone is then initialised and marked as initialised.
    /// </summary>
    private PrefabInfo InstantiateReference(GameObject template)
    {
	    var gameObj = GameObject.Instantiate(template);
		var info = gameObj.GetComponent<PrefabInfo>();
		info.gameObject.name = template.name;
		info.gameObject.SetActive(false);

		var veh = info as VehicleInfo;
		if (veh != null)
		{
			// LOD colours are set on the clone before its generated info is created and
			// calculated.
			ImportAssetLodded.SetLODColors(info.gameObject);
			veh.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
			veh.m_generatedInfo.name = info.gameObject.name + " (GeneratedInfo)";
			veh.CalculateGeneratedInfo();

			var ogVeh = template.GetComponent<VehicleInfo>();
			if (ogVeh.m_lodObject != null)
			{
				veh.m_lodObject = GameObject.Instantiate(ogVeh.m_lodObject);

				if (veh.m_lodObject != null)
				{
					veh.m_lodObject.SetActive(false);
					var meshRenderer = veh.m_lodObject.GetComponent<Renderer>();
					// Assigning renderer.material back to sharedMaterial swaps in Unity's
					// per-renderer material copy, so later colour edits do not reach the
					// template's material.
					if (meshRenderer != null && meshRenderer.sharedMaterial != null)
					{
						meshRenderer.sharedMaterial = meshRenderer.material;
					}
				}
			}
		}

		var prop = info as PropInfo;
		if (prop != null)
		{
			// Set meaningful values that are not included in custom content
			prop.m_isCustomContent = true;
			prop.m_availableIn = ItemClass.Availability.Game;
			// The clone's own variations are emptied.
			prop.m_variations = new PropInfo.Variation[0];

			prop.m_generatedInfo = ScriptableObject.CreateInstance<PropInfoGen>();
			prop.m_generatedInfo.name = info.gameObject.name + " (GeneratedInfo)";
			prop.CalculateGeneratedInfo();

			var ogProp = template.GetComponent<PropInfo>();
			if (ogProp.m_lodObject != null)
			{
				prop.m_lodObject = GameObject.Instantiate(ogProp.m_lodObject);
				
				if (prop.m_lodObject != null)
				{
					prop.gameObject.name = ogProp.m_lodObject.name;
					prop.m_lodObject.SetActive(false);
					var meshRenderer = prop.m_lodObject.GetComponent<Renderer>();
					if (meshRenderer != null && meshRenderer.sharedMaterial != null)
					{
						meshRenderer.sharedMaterial = meshRenderer.material;
					}
				}
			}
		}

		var tree = info as TreeInfo;
		if (tree != null)
		{
			// Set meaningful values that are not included in custom content
			tree.m_isCustomContent = true;
			tree.m_availableIn = ItemClass.Availability.Game;
			tree.m_variations = new TreeInfo.Variation[0];
		}

		// The main renderer gets a per-renderer material copy too, for the same reason as the LOD
		// renderers.
		var renderer = info.GetComponent<Renderer>();
		if (renderer != null && renderer.sharedMaterial != null)
		{
			renderer.sharedMaterial = renderer.material;
		}
		info.InitializePrefab();
		info.CheckReferences();
		info.m_prefabInitialized = true;
		return info;
    }

	/// <summary>
	/// Builds the building-specific rows: the milestone dropdown in the main container, then the
	/// Building general, Sub buildings and Sub-meshes groups.
	/// </summary>
	private void AddBuildingFields(BuildingInfo info)
	{
		var width = m_Container.size.x - m_Container.autoLayoutPadding.horizontal;

		// Milestone entries are the template option (only when the template has a milestone), then
		// Always unlocked, then every known milestone key. For example, a template with a
		// milestone plus milestones M1 and M2 gives [Use template milestone, Always unlocked, M1,
		// M2].
		m_Milestones = new List<string>();
        if (toolController.m_templatePrefabInfo != null && ((BuildingInfo)toolController.m_templatePrefabInfo).m_UnlockMilestone != null)
        {
            m_Milestones.Add(kUseTemplateMilestone);
        }
		m_Milestones.Add(kAlwaysUnlocked);
        foreach (var milestone in UnlockManager.instance.m_allMilestones.Keys)
        {
                m_Milestones.Add(milestone);
        }

		// The dropdown gets this index and m_SelectedMilestone is set to the same entry, so
		// ProcessIndirectFields sees the current choice even before any edit.
		var milestoneIndex = GetDefaultMilestoneIndex();
		m_SelectedMilestone = m_Milestones[milestoneIndex];

        var milestoneField = AddField(m_Container, "Milestone", width, typeof(List<string>), "m_SelectedMilestone", milestoneIndex, this, m_Milestones);

		var box = milestoneField.Find<UIDropDown>("Value");
		// The dropdown is widened by 130 and shifted left by 130, so its right edge stays in place
		// while longer names fit.
		box.size = new Vector2(box.size.x + 130, box.size.y);
		box.position = new Vector3(box.position.x - 130, box.position.y, box.position.z);
		box.autoListWidth = true;

		// The colour variation toggle appears only when the building has a mesh. The panel copy is
		// seeded from the prefab, so ProcessIndirectFields writes back the same value until the
		// user changes it.
		if (info.m_mesh != null)
		{
			float width2;
			var container = FindGroup("Building general", out width2);
			AddField(container, "Use color variations", width2, typeof(bool), "m_UseColorVariations", this, info.m_useColorVariations);
			m_UseColorVariations = info.m_useColorVariations;
		}

		// Rebinding here restores the building events that Clear unbound.
		BindBuildingEvents();
		if (m_SubBuildings.Count > 0)
		{
			float width2;
			var container = FindGroup("Sub buildings", out width2);
			var count = 0;
			foreach (var subBuilding in m_SubBuildings.Values)
			{
				// Rows are numbered in the order the dictionary yields its values, starting at 0.
				AddField(container, string.Empty, width2, typeof(BuildingInfo.SubInfo), string.Empty, count, subBuilding, subBuilding);
				count++;
			}
		}

		if (info.m_subMeshes == null)
		{
			info.m_subMeshes = new BuildingInfo.MeshInfo[0];
		}

		float width3;
		var container3 = FindGroup("Sub-meshes", out width3);
		var count3 = info.m_subMeshes.Length;
		for (var i = 0; i < count3; i++)
		{
			var subMesh = info.m_subMeshes[i];
			// Every sub-mesh entry is listed here, including empty ones, each with its own index.
			AddField(container3, string.Empty, width3, typeof(BuildingInfo.MeshInfo), string.Empty, i, subMesh, subMesh);
			container3.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertySeparatorTemplate));
		}

		var buttonComp = container3.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
		var button = buttonComp.Find<UIButton>("Button");
		button.text = "Add New";
		button.objectUserData = -1;
		button.eventClick += OnAddSubMesh;
	}

    /// <summary>
    /// Picks the dropdown entry that matches the edited prefab's milestone: the template option
    /// when offered and the milestone is the same object, otherwise the milestone's name, or Always
    /// unlocked when there is none. An unknown name falls back to 0. For example, a null milestone
    /// with no template option gives index 0, which is Always unlocked.
    /// </summary>
    private int GetDefaultMilestoneIndex()
    {
    	var index = 0;
    	var info = (toolController.m_editPrefabInfo as BuildingInfo).m_UnlockMilestone;

        if(m_Milestones.Contains(kUseTemplateMilestone) && info == (toolController.m_templatePrefabInfo as BuildingInfo).m_UnlockMilestone)
        {
            index = m_Milestones.IndexOf(kUseTemplateMilestone);
        }
        else
        {
            index = info != null ? m_Milestones.IndexOf(info.name) : m_Milestones.IndexOf(kAlwaysUnlocked);
            index = index != -1 ? index : 0;
        }
        return index;
    }

	/// <summary>
	/// Spawns one live building per sub-building that has an info, 60 units above its stored
	/// position and with its angle converted to radians, and records each under its new id. Entries
	/// with a null info, or whose CreateBuilding fails, are not recorded, so the next
	/// SaveSubBuildings leaves them out of the prefab.
	/// </summary>
	private void CreateSubBuildings(BuildingInfo info)
	{
		if (info.m_subBuildings == null)
		{
			info.m_subBuildings = new BuildingInfo.SubInfo[0];
		}

		var manager = BuildingManager.instance;

		foreach (var subInfo in info.m_subBuildings)
		{
			if (subInfo.m_buildingInfo != null)
			{
				ushort id;
				var position = new Vector3(subInfo.m_position.x, subInfo.m_position.y + 60, subInfo.m_position.z);
				if (manager.CreateBuilding(out id, ref Singleton<SimulationManager>.instance.m_randomizer,
						subInfo.m_buildingInfo, position, subInfo.m_angle * Mathf.Deg2Rad, 0,
						SimulationManager.instance.m_currentBuildIndex))
				{
					if (subInfo.m_fixedHeight)
					{
						BuildingManager.instance.m_buildings.m_buffer[id].m_flags |= Building.Flags.FixedHeight;
					}

					// The stored SubInfo is rebuilt from the live building, so position and angle
					// pass through the same 60-unit and degree conversions that the other handlers
					// use.
					var newSubInfo = CreateSubInfo(manager.m_buildings.m_buffer[id], subInfo.m_fixedHeight);
					m_SubBuildings[id] = newSubInfo;
				}
			}
		}
	}

	/// <summary>
	/// Releases every building from id 1 up to 49151 that has any flag set, then starts an empty
	/// sub-building map.
	/// </summary>
	private void ClearBuildings()
	{
		var manager = BuildingManager.instance;
		for (ushort i = 1; i < 49152; i++)
		{
			if (manager.m_buildings.m_buffer[i].m_flags != Building.Flags.None)
			{
				manager.ReleaseBuilding(i);
			}
		}
		m_SubBuildings = new Dictionary<ushort, BuildingInfo.SubInfo>();
	}

	/// <summary>
	/// A building placed with the building tool becomes a new sub-building. The tool switches back
	/// to the default tool, and the building is recorded with fixed height (the CreateSubInfo
	/// default), saved into the prefab, and the rows rebuilt.
	/// </summary>
	private void OnBuildingCreated(ushort building)
	{
		if (toolController.CurrentTool == ToolsModifierControl.GetTool<BuildingTool>())
		{
			ToolsModifierControl.SetTool<DefaultTool>();
		}

		var abuilding = BuildingManager.instance.m_buildings.m_buffer[building];
		m_SubBuildings[building] = CreateSubInfo(abuilding);
		SaveSubBuildings();
		Refresh();
	}

	/// <summary>
	/// Only tracked sub-buildings react. The stored position drops by 60 and the angle is converted
	/// to degrees, matching CreateSubInfo.
	/// </summary>
	private void OnBuildingRelocated(ushort building)
	{
		BuildingInfo.SubInfo subInfo;
		if (m_SubBuildings.TryGetValue(building, out subInfo))
		{
			var abuilding = BuildingManager.instance.m_buildings.m_buffer[building];
			subInfo.m_position = new Vector3(abuilding.m_position.x, abuilding.m_position.y - 60, abuilding.m_position.z);
			subInfo.m_angle = abuilding.m_angle * Mathf.Rad2Deg;
			SaveSubBuildings();
			Refresh();
		}
	}

	/// <summary>
	/// Removing an untracked id does nothing, but the prefab is still saved and the panel rebuilt.
	/// </summary>
	private void OnBuildingReleased(ushort building)
	{
		m_SubBuildings.Remove(building);
		SaveSubBuildings();
		Refresh();
	}

	/// <summary>
	/// Replaces m_subBuildings with the map's current values; the edited prefab must be a building.
	/// </summary>
	private void SaveSubBuildings()
	{
		var info = toolController.m_editPrefabInfo as BuildingInfo;
		if (info != null)
		{
			var list = new List<BuildingInfo.SubInfo>();
			foreach (var subInfo in m_SubBuildings.Values)
			{
				list.Add(subInfo);
			}
			info.m_subBuildings = list.ToArray();
		}
	}

	/// <summary>
	/// Converts a live building into stored form. For example, a building at y = 75 with angle π/2
	/// gives a stored y of 15 and an angle of 90.
	/// </summary>
	private BuildingInfo.SubInfo CreateSubInfo(Building building, bool fixedHeight = true)
	{
		return new BuildingInfo.SubInfo()
		{
			m_buildingInfo = building.Info,
			m_position = new Vector3(building.m_position.x, building.m_position.y - 60, building.m_position.z),
			m_angle = building.m_angle * Mathf.Rad2Deg,
			m_fixedHeight = fixedHeight
		};
	}

	/// <summary>
	/// Returns the rows panel for a named group, creating it on the first request as a folded
	/// header whose inner panel is hidden and zero-height. width is set to the inner panel's width
	/// minus its horizontal padding, which is the width rows should use.
	/// </summary>
	private UIComponent FindGroup(string group, out float width)
	{
		UIComponent container;
		GroupInfo groupInfo;
		if (!m_GroupStates.TryGetValue(group, out groupInfo))
		{
			var gip = m_Container.AttachUIComponent(UITemplateManager.GetAsGameObject(kGroupPropertyTemplate));
			var toggle = gip.Find<UIButton>("Toggle");
			toggle.text = group;
			toggle.stringUserData = group;
			toggle.eventClick += OnGroupClicked;
			toggle.normalFgSprite = "PropertyGroupClosed";

			var groupContainer = gip.Find<UIPanel>("GroupContainer");
			groupContainer.Hide();
			groupContainer.size = new Vector2(groupContainer.size.x, 0);

			m_GroupStates.Add(group, new GroupInfo()
			{
				m_Folded = true,
				m_Container = gip,
				m_PropertyContainer = groupContainer
			});
			container = groupContainer;
			width = groupContainer.size.x - groupContainer.autoLayoutPadding.horizontal;
		}
		else
		{
			container = groupInfo.m_PropertyContainer;
			width = groupInfo.m_PropertyContainer.size.x - groupInfo.m_PropertyContainer.autoLayoutPadding.horizontal;
		}
		return container;
	}

	/// <summary>
	/// Shorthand for a value that is not an array element (index -1).
	/// </summary>
	private UIComponent AddField(UIComponent container, string locale, float width, Type type, string name, object target, object initialValue)
	{
		return AddField(container, locale, width, type, name, -1, target, initialValue);
	}

	/// <summary>
	/// Creates the row or rows for one value and hooks the handler that writes edits back. target
	/// and name say where edits go; arrayIndex is an array element index, a selected index for
	/// string lists, or a row or sub-mesh number. Composite types add several rows recursively and
	/// return null; only single-row cases get the shared padding, width and label at the end.
	/// </summary>
	private UIComponent AddField(UIComponent container, string locale, float width, Type type, string name, int arrayIndex, object target, object initialValue)
	{
		UIComponent component = null;
		// Plain enums become a dropdown. The two flag enums are left out here because they are
		// handled as bitmask rows further down.
		if (type.IsEnum && type != typeof(Building.Flags) && type != typeof(Vehicle.Flags))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyEnumTemplate));
			var dropdown = component.Find<UIDropDown>("Value");
			dropdown.objectUserData = target;
			dropdown.stringUserData = name;

			var names = Enum.GetNames(type);
			dropdown.items = names;

			// Values come back in the same order as names, so a matching position is also the
			// dropdown index. If nothing matches, the selection is left untouched.
			var values = Enum.GetValues(type) as int[];
			var ivalue = (int)initialValue;
			for (var i = 0; i < names.Length; i++)
			{
				if (ivalue == values[i])
				{
					dropdown.selectedIndex = i;
					break;
				}
			}

			dropdown.eventSelectedIndexChanged += OnConfirmEnum;
		}
		else if (type == typeof(List<string>))
        {
            component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyEnumTemplate));
			var dropdown = component.Find<UIDropDown>("Value");
			dropdown.objectUserData = target;
			dropdown.stringUserData = name;
			// For string lists, arrayIndex is the entry to preselect, not an element index.
			dropdown.items = (initialValue as List<string>).ToArray();
			dropdown.selectedIndex = arrayIndex;

			dropdown.eventSelectedIndexChanged += OnConfirmListSelection;
        }
		else if (type.IsArray)
		{
			// Custom exceptions

			var initialType = target.GetType();
			// Arrays expand into one row per element, labelled with the locale plus the index (for
			// example "Effect 0"). Each row carries its element index, so writes go to that slot.
			var pi = initialType.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
			var array = pi.GetValue(target) as Array;
			// A null m_lightPositions on a vehicle is replaced by a default pair of positions, so
			// there are rows to edit.
			if (array == null && initialType == typeof(VehicleInfo) && name == "m_lightPositions")
			{
				array = new Vector3[] { new Vector3(-0.9f, 1.0f, -0.1f), new Vector3(0.9f, 1.0f, -0.1f) };
				pi.SetValue(target, array);
			}

			if (array != null)
			{
				var count = array.Length;
				for (var i = 0; i < count; i++)
				{
					AddField(container, locale + i, width, type.GetElementType(), name, i, target, array.GetValue(i));
				}
			}
		}
		else if (type == typeof(Vector3))
		{
			// Each axis gets its own text field and a ReflectionInfo naming its component, so
			// OnConfirmChange can read the whole vector, change one component and write it back.
			// The X, Y and Z labels act as drag handles for their fields.
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyVector3Template));
			var tf = component.Find<UITextField>("ValueX");
			tf.eventTextChanged += OnConfirmChange;
			tf.allowFloats = true;
			tf.text = ((Vector3)initialValue).x.ToString("0.000");
			var r = new ReflectionInfo();
			r.targetObject = target;
			r.fieldName = name;
			r.elementIndex = arrayIndex;
			r.nestedInfo = new ReflectionInfo();
			r.nestedInfo.targetObject = target;
			r.nestedInfo.fieldName = "x";
			tf.objectUserData = r;
			var drag = component.Find("X");
			drag.hoverCursor = m_DragCursorInfo;
			drag.objectUserData = tf;
			drag.eventMouseDown += OnStartDragValue;
			drag.eventMouseMove += OnDragValue;
			drag.eventMouseUp += OnStopDragValue;

			var tf2 = component.Find<UITextField>("ValueY");
			tf2.eventTextChanged += OnConfirmChange;
			tf2.allowFloats = true;
			tf2.text = ((Vector3)initialValue).y.ToString("0.000");
			var r2 = new ReflectionInfo();
			r2.targetObject = target;
			r2.fieldName = name;
			r2.elementIndex = arrayIndex;
			r2.nestedInfo = new ReflectionInfo();
			r2.nestedInfo.targetObject = target;
			r2.nestedInfo.fieldName = "y";
			tf2.objectUserData = r2;
			var drag2 = component.Find("Y");
			drag2.hoverCursor = m_DragCursorInfo;
			drag2.objectUserData = tf2;
			drag2.eventMouseDown += OnStartDragValue;
			drag2.eventMouseMove += OnDragValue;
			drag2.eventMouseUp += OnStopDragValue;

			var tf3 = component.Find<UITextField>("ValueZ");
			tf3.eventTextChanged += OnConfirmChange;
			tf3.allowFloats = true;
			tf3.text = ((Vector3)initialValue).z.ToString("0.000");
			var r3 = new ReflectionInfo();
			r3.targetObject = target;
			r3.fieldName = name;
			r3.elementIndex = arrayIndex;
			r3.nestedInfo = new ReflectionInfo();
			r3.nestedInfo.targetObject = target;
			r3.nestedInfo.fieldName = "z";
			tf3.objectUserData = r3;
			var drag3 = component.Find("Z");
			drag3.hoverCursor = m_DragCursorInfo;
			drag3.objectUserData = tf3;
			drag3.eventMouseDown += OnStartDragValue;
			drag3.eventMouseMove += OnDragValue;
			drag3.eventMouseUp += OnStopDragValue;
		}
		else if (type == typeof(int) || type == typeof(float))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyTemplate));
			var tf = component.Find<UITextField>("Value");
			tf.eventTextChanged += OnConfirmChange;
			var r = new ReflectionInfo();
			r.targetObject = target;
			r.fieldName = name;
			r.elementIndex = arrayIndex;
			tf.objectUserData = r;
			tf.allowFloats = type == typeof(float);
			tf.text = initialValue.ToString();

			// Only float rows get a draggable label; int rows are edited by typing.
			if (type == typeof(float))
			{
				var label = component.Find("Name");
				label.hoverCursor = m_DragCursorInfo;
				label.objectUserData = tf;
				label.eventMouseDown += OnStartDragValue;
				label.eventMouseMove += OnDragValue;
				label.eventMouseUp += OnStopDragValue;
			}
		}
		else if (type == typeof(bool))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyBoolTemplate));
			var cb = component.Find<UICheckBox>("Value");
			cb.isChecked = (bool)initialValue;
			cb.eventCheckChanged += OnConfirmBool;
			cb.objectUserData = target;
			cb.stringUserData = name;
		}
		else if (type == typeof(VehicleInfo) || type == typeof(BuildingInfo))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyReferenceTemplate));
			var btn = component.Find<UIButton>("SelectButton");
			btn.objectUserData = target;
			btn.stringUserData = name;
			btn.text = initialValue != null ? (string)initialValue : "...";
			btn.eventClick += OnSelectReference;
		}
		else if (type == typeof(VariationField))
		{
			// Variation rows are numbered from 1, so element 0 is labelled Prop [1] and
			// Probability [1]; both rows write into the VariationField itself.
			var vf = initialValue as VariationField;
			AddField(container, "Prop [" + (arrayIndex + 1) + "]", width, typeof(PropInfo), "m_object", vf, vf.m_object != null ? vf.m_object.name : null);
			AddField(container, "Probability [" + (arrayIndex + 1) + "]", width, typeof(int), "m_probability", vf, vf.m_probability);
		}
		else if (type == typeof(PropInfo) || type == typeof(TreeInfo))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyReferenceTemplate));
			var btn = component.Find<UIButton>("SelectButton");
			btn.objectUserData = target;
			btn.stringUserData = name;
			btn.text = initialValue != null ? (string)initialValue : "...";
			btn.eventClick += OnSelectReference;
		}
		else if (type == typeof(BuildingInfo.SubInfo))
		{
			// Four rows that write into the SubInfo, numbered from 0, unlike variation rows.
			var subInfo = (BuildingInfo.SubInfo)target;
			var name2 = subInfo.m_buildingInfo != null ? subInfo.m_buildingInfo.name : null;
			AddField(container, "Building [" + arrayIndex + "]", width, typeof(BuildingInfo), "m_buildingInfo", target, name2);
			AddField(container, "Position [" + arrayIndex + "]", width, typeof(Vector3), "m_position", target, subInfo.m_position);
			AddField(container, "Angle [" + arrayIndex + "]", width, typeof(float), "m_angle", target, subInfo.m_angle);
			AddField(container, "Fixed height [" + arrayIndex + "]", width, typeof(bool), "m_fixedHeight", target, subInfo.m_fixedHeight);
		}
		else if (type == typeof(BuildingInfo.MeshInfo))
		{
			// The sub-mesh row's select button reuses OnAddSubMesh with this index, so importing
			// through it replaces this entry rather than appending.
			var info = (BuildingInfo.MeshInfo)target;
			AddField(container, "Sub-mesh", width, typeof(BuildingInfoSub), "m_subInfo", arrayIndex, target, info.m_subInfo);
			AddField(container, "Required Conditions", width, typeof(Building.Flags), "m_flagsRequired", target, info.m_flagsRequired);
			AddField(container, "Forbidden Conditions", width, typeof(Building.Flags), "m_flagsForbidden", target, info.m_flagsForbidden);
			AddField(container, "Position", width, typeof(Vector3), "m_position", target, info.m_position);
			AddField(container, "Angle", width, typeof(float), "m_angle", target, info.m_angle);

			var previewButtonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
			var previewButton = previewButtonComp.Find<UIButton>("Button");
			previewButton.text = "Toggle Preview";
			previewButton.objectUserData = arrayIndex;
			previewButton.eventClick += OnToggleSubMeshPreview;
			// The preview button's alpha is set to match whether the sub-mesh is currently
			// rendered.
			ToggleButtonColor(previewButton, IsSubMeshRendered(arrayIndex));

			var buttonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
			var button = buttonComp.Find<UIButton>("Button");
			button.text = "Delete";
			button.objectUserData = arrayIndex;
			button.eventClick += OnDeleteSubMesh;
		}
		else if (type == typeof(VehicleInfo.MeshInfo))
		{
			var info = (VehicleInfo.MeshInfo)target;
			AddField(container, "Sub-mesh", width, typeof(VehicleInfoSub), "m_subInfo", arrayIndex, target, info.m_subInfo);

			// A vehicle sub-mesh has two modes. When parked flags are required, vehicle flags are
			// zeroed and only a checked Parked box is shown; otherwise parked flags are cleared
			// and the vehicle flag rows are shown. Toggling the box switches mode and rebuilds the
			// panel.
			if (info.m_parkedFlagsRequired != VehicleParked.Flags.None)
			{
				info.m_vehicleFlagsForbidden = 0;
				info.m_vehicleFlagsRequired = 0;
				var parkedComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyBoolTemplate));
				parkedComp.Find<UILabel>("Name").text = "Parked";
				var cb = parkedComp.Find<UICheckBox>("Value");
				cb.isChecked = true;
				cb.eventCheckChanged += (c, e) =>
				{
					info.m_parkedFlagsRequired = VehicleParked.Flags.None;
					Refresh();
				};
			}
			else
			{
				info.m_parkedFlagsRequired = VehicleParked.Flags.None;
				info.m_parkedFlagsForbidden = VehicleParked.Flags.None;

				AddField(container, "Required Conditions", width, typeof(Vehicle.Flags), "m_vehicleFlagsRequired", target, info.m_vehicleFlagsRequired);
				AddField(container, "Forbidden Conditions", width, typeof(Vehicle.Flags), "m_vehicleFlagsForbidden", target, info.m_vehicleFlagsForbidden);
				
				var previewButtonComp2 = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyBoolTemplate));
				previewButtonComp2.Find<UILabel>("Name").text = "Parked";
				var cb = previewButtonComp2.Find<UICheckBox>("Value");
				cb.isChecked = false;
				cb.eventCheckChanged += (c, e) =>
				{
					info.m_parkedFlagsRequired = VehicleParked.Flags.Created;
					Refresh();
				};
			}

			var previewButtonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
			var previewButton = previewButtonComp.Find<UIButton>("Button");
			previewButton.text = "Toggle Preview";
			previewButton.objectUserData = arrayIndex;
			previewButton.eventClick += OnToggleSubMeshPreview;
			ToggleButtonColor(previewButton, IsSubMeshRendered(arrayIndex));

			var buttonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
			var button = buttonComp.Find<UIButton>("Button");
			button.text = "Delete";
			button.objectUserData = arrayIndex;
			button.eventClick += OnDeleteSubMesh;
		}
		else if (type == typeof(BuildingInfoSub))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyReferenceTemplate));
			var btn = component.Find<UIButton>("SelectButton");
			btn.objectUserData = arrayIndex;
			// The button shows the sub-mesh name, or "..." when the slot is empty; the tooltip
			// carries the full name.
			btn.text = initialValue != null ? ((BuildingInfoSub)initialValue).name : "...";
			if (initialValue != null)
			{
				btn.tooltip = ((BuildingInfoSub)initialValue).name;
			}
			btn.eventClick += OnAddSubMesh;
		}
		else if (type == typeof(VehicleInfoSub))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyReferenceTemplate));
			var btn = component.Find<UIButton>("SelectButton");
			btn.objectUserData = arrayIndex;
			btn.text = initialValue != null ? ((VehicleInfoSub)initialValue).name : "...";
			if (initialValue != null)
			{
				btn.tooltip = ((VehicleInfoSub)initialValue).name;
			}
			btn.eventClick += OnAddSubMesh;
		}
		else if (type == typeof(Building.Flags))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyBitmaskTemplate));
			var bitmask = component.GetComponent<REEnumBitmaskSet>();
			// The bitmask row edits the flag field directly through the FieldInfo found on target.
			bitmask.SetTarget(target, target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance));
		}
		else if (type == typeof(Vehicle.Flags))
		{
			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyBitmaskTemplate));
			var bitmask = component.GetComponent<REEnumBitmaskSet>();
			bitmask.SetTarget(target, target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance));
		}
		else if (type == typeof(PropInfo.Effect))
		{
			// Effect rows are keyed by array index instead of reflection. The dropdown selects by
			// effect name within m_PropEffectItems, and shows no selection (-1) when the effect is
			// null or not in the list.
			var info = (PropInfo.Effect)initialValue;

			component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyEnumTemplate));
			var label = component.Find<UILabel>("Name");
			label.text = "Effect";
			var dropdown = component.Find<UIDropDown>("Value");
			dropdown.items = m_PropEffectLabels;
			if (info.m_effect != null)
			{
				dropdown.selectedIndex = Array.IndexOf(m_PropEffectItems, info.m_effect.name);
			}
			else
			{
				dropdown.selectedIndex = -1;
			}
			dropdown.objectUserData = arrayIndex;
			dropdown.eventSelectedIndexChanged += OnPropEffectChanged;

			AddCustomHandledVector3Field(container, width, "Position", info.m_position, arrayIndex, CustomHandlePropEffectPosition);
			AddCustomHandledVector3Field(container, width, "Direction", info.m_direction, arrayIndex, CustomHandlePropEffectDirection);

			var buttonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
			var button = buttonComp.Find<UIButton>("Button");
			button.text = "Delete";
			button.objectUserData = arrayIndex;
			button.eventClick += OnDeletePropEffect;

			container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertySeparatorTemplate));
		}

		if (component != null)
		{
			// Single rows are inset 5 on the left and made 10 narrower than width, which leaves 5
			// on each side.
			const float padding = 5.0f;
			component.relativePosition = new Vector3(padding, component.relativePosition.y, component.relativePosition.z);
			component.size = new Vector2(width - (padding * 2), component.size.y);
			component.Find<UITextComponent>("Name").text = locale;
		}

		return component;
	}

	/// <summary>
	/// Like the Vector3 case of AddField, but edits go to a handler supplied by the caller. Each
	/// field stores its axis in stringUserData and the array index in objectUserData, and fires
	/// only on submit, not on every keystroke. There are no drag handles.
	/// </summary>
	private void AddCustomHandledVector3Field(UIComponent container, float width, string label, Vector3 initialValue, int arrayIndex, PropertyChangedEventHandler<string> handler)
	{
		var component = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyVector3Template));
		component.Find<UILabel>("Name").text = label;
		var tf = component.Find<UITextField>("ValueX");
		tf.text = initialValue.x.ToString("0.000");
		tf.stringUserData = "x";
		tf.objectUserData = arrayIndex;
		tf.eventTextSubmitted += handler;

		var tf2 = component.Find<UITextField>("ValueY");
		tf2.text = initialValue.y.ToString("0.000");
		tf2.stringUserData = "y";
		tf2.objectUserData = arrayIndex;
		tf2.eventTextSubmitted += handler;

		var tf3 = component.Find<UITextField>("ValueZ");
		tf3.text = initialValue.z.ToString("0.000");
		tf3.stringUserData = "z";
		tf3.objectUserData = arrayIndex;
		tf3.eventTextSubmitted += handler;

		const float padding = 5.0f;
		component.relativePosition = new Vector3(padding, component.relativePosition.y, component.relativePosition.z);
		component.size = new Vector2(width - (padding * 2), component.size.y);
	}

	/// <summary>
	/// Rewrites one component of the effect's position. Unparsable text turns the field red and
	/// leaves the value unchanged.
	/// </summary>
	private void CustomHandlePropEffectPosition(UIComponent comp, string text)
	{
		var index = (int)comp.objectUserData;
		float p;
		if (float.TryParse(text, out p))
		{
			comp.color = Color.white;
			var info = (PropInfo)toolController.m_editPrefabInfo;
			var current = info.m_effects[index].m_position;
			if (comp.stringUserData == "x")
			{
				info.m_effects[index].m_position = new Vector3(p, current.y, current.z);
			}
			else if (comp.stringUserData == "y")
			{
				info.m_effects[index].m_position = new Vector3(current.x, p, current.z);
			}
			else if (comp.stringUserData == "z")
			{
				info.m_effects[index].m_position = new Vector3(current.x, current.y, p);
			}
		}
		else
		{
			comp.color = Color.red;
		}
	}

	/// <summary>
	/// Same scheme as the position handler, applied to the effect's direction.
	/// </summary>
	private void CustomHandlePropEffectDirection(UIComponent comp, string text)
	{
		var index = (int)comp.objectUserData;
		float p;
		if (float.TryParse(text, out p))
		{
			comp.color = Color.white;
			var info = (PropInfo)toolController.m_editPrefabInfo;
			var current = info.m_effects[index].m_direction;
			if (comp.stringUserData == "x")
			{
				info.m_effects[index].m_direction = new Vector3(p, current.y, current.z);
			}
			else if (comp.stringUserData == "y")
			{
				info.m_effects[index].m_direction = new Vector3(current.x, p, current.z);
			}
			else if (comp.stringUserData == "z")
			{
				info.m_effects[index].m_direction = new Vector3(current.x, current.y, p);
			}
		}
		else
		{
			comp.color = Color.red;
		}
	}

	/// <summary>
	/// Builds an effects array one shorter that skips the given index, then rebuilds so every
	/// remaining row gets its new index.
	/// </summary>
	private void OnDeletePropEffect(UIComponent comp, UIMouseEventParameter e)
	{
		var index = (int)comp.objectUserData;
		var info = (PropInfo)toolController.m_editPrefabInfo;

		var effects = info.m_effects;
		info.m_effects = new PropInfo.Effect[info.m_effects.Length - 1];
		var c = 0;
		for (var i = 0; i < effects.Length; i++)
		{
			if (i == index)
				continue;

			info.m_effects[c] = effects[i];
			c++;
		}

		Refresh();
	}

    /// <summary>
    /// Only lights with a negative m_positionIndex, or effects whose exact type is ParticleEffect
    /// (subclasses excluded), are offered. &amp;&amp; binds tighter than ||, so the position check
    /// applies to lights only.
    /// </summary>
    private void PopulatePropEffectItems()
    {
    	var items = new List<string>();
    	var labels = new List<string>();
        foreach (EffectInfo info in EffectCollection.Effects)
        {
        	if (info is LightEffect && (info as LightEffect).m_positionIndex < 0 || info.GetType() == typeof(ParticleEffect))
        	{
	            items.Add(info.name);
	            labels.Add(info.name + " (" + GetEffectTypeLabel(info) + ")");
        	}
        }
        m_PropEffectItems = items.ToArray();
        m_PropEffectLabels = labels.ToArray();
    }

    /// <summary>
    /// Checks run in order, so a type that passes several of them gets the first matching label.
    /// </summary>
    private string GetEffectTypeLabel(EffectInfo effect)
    {
    	if (effect is FireEffect) return "Fire";
    	if (effect is LightEffect) return "Light";
    	if (effect is MultiEffect) return "Mixed";
    	if (effect is ParticleEffect) return "Particle";
    	if (effect is SoundEffect) return "Audio";
    	return "Unknown";
    }

	/// <summary>
	/// value indexes m_PropEffectLabels, which runs parallel to m_PropEffectItems, so the same
	/// index gives the effect name to look up.
	/// </summary>
	private void OnPropEffectChanged(UIComponent comp, int value)
	{
		var index = (int)comp.objectUserData;
		var info = (PropInfo)toolController.m_editPrefabInfo;
		info.m_effects[index].m_effect = EffectCollection.FindEffect(m_PropEffectItems[value]);
	}

	/// <summary>
	/// Destroys the removed sub-mesh's objects, then copies every other entry into an array one
	/// shorter. Refresh rebuilds the rows with their new indices.
	/// </summary>
	private void OnDeleteSubMesh(UIComponent component, UIMouseEventParameter eventParam)
	{
		var index = (int)component.objectUserData;
		if (toolController.m_editPrefabInfo is BuildingInfo)
		{
			var info = (BuildingInfo)toolController.m_editPrefabInfo;
			var meshes = info.m_subMeshes;
			var count = meshes.Length;
			info.m_subMeshes = new BuildingInfo.MeshInfo[count - 1];


			DeleteSubMeshObject(meshes[index].m_subInfo);

			var c = 0;
			for (var i = 0; i < count; i++)
			{
				if (i == index)
					continue;
				info.m_subMeshes[c] = meshes[i];
				c++;
			}
		}
		else if (toolController.m_editPrefabInfo is VehicleInfo)
		{
			var info = (VehicleInfo)toolController.m_editPrefabInfo;
			var meshes = info.m_subMeshes;
			var count = meshes.Length;
			info.m_subMeshes = new VehicleInfo.MeshInfo[count - 1];

			DeleteSubMeshObject(meshes[index].m_subInfo);

			var c = 0;
			for (var i = 0; i < count; i++)
			{
				if (i == index)
					continue;
				info.m_subMeshes[c] = meshes[i];
				c++;
			}
		}
		Refresh();
	}

	private void OnToggleSubMeshPreview(UIComponent component, UIMouseEventParameter eventParam)
	{
		var submeshInfo = GetSubMesh((int)component.objectUserData);
		BuildingDecoration.ToggleSubMeshRendering(submeshInfo);
		var rendered = BuildingDecoration.IsSubMeshRendered(submeshInfo);
		ToggleButtonColor((UIButton)component, rendered);
	}

	private bool IsSubMeshRendered(int index)
	{
		return BuildingDecoration.IsSubMeshRendered(GetSubMesh(index));
	}

	/// <summary>
	/// Returns null for a missing prefab, an unsupported type, an index out of range (including -1)
	/// or an empty slot.
	/// </summary>
	private PrefabInfo GetSubMesh(int index)
	{
		var info = toolController.m_editPrefabInfo;
		if (info == null)
		{
			return null;
		}
		if (info is BuildingInfo)
		{
			var binfo = (BuildingInfo)toolController.m_editPrefabInfo;
			if (binfo.m_subMeshes != null && index >= 0 && index < binfo.m_subMeshes.Length && binfo.m_subMeshes[index] != null)
			{
				return binfo.m_subMeshes[index].m_subInfo;
			}
		}
		else if (info is VehicleInfo)
		{
			var vinfo = (VehicleInfo)toolController.m_editPrefabInfo;
			if (vinfo.m_subMeshes != null && index >= 0 && index < vinfo.m_subMeshes.Length && vinfo.m_subMeshes[index] != null)
			{
				return vinfo.m_subMeshes[index].m_subInfo;
			}
		}
		return null;
	}

	/// <summary>
	/// Full alpha (255) marks a rendered sub-mesh and 160 a hidden one. All five state colours
	/// change together, so hover or focus shows the same alpha.
	/// </summary>
	private void ToggleButtonColor(UIButton button, bool toggled)
	{
		Color32 c1 = button.color;
		Color32 c2 = button.focusedColor;
		Color32 c3 = button.hoveredColor;
		Color32 c4 = button.pressedColor;
		Color32 dc = button.disabledColor;
		if (toggled)
		{
			c1.a = 255;
			c2.a = 255;
			c3.a = 255;
			c4.a = 255;
			dc.a = 255;
		}
		else
		{
			c1.a = 160;
			c2.a = 160;
			c3.a = 160;
			c4.a = 160;
			dc.a = 160;
		}
		button.color = c1;
		button.focusedColor = c2;
		button.hoveredColor = c3;
		button.pressedColor = c4;
		button.disabledColor = dc;
	}

	/// <summary>
	/// Stops preview rendering, then destroys the LOD object's mesh, material and object, followed
	/// by the sub-mesh's own mesh, material and GameObject. A null argument does nothing.
	/// </summary>
	private void DeleteSubMeshObject(PrefabInfo pi)
	{
		if (pi == null)
		{
			return;
		}
		if (pi is BuildingInfoBase)
		{
			var bi = (BuildingInfoBase)pi;
			BuildingDecoration.DontRenderSubMesh(bi);

			var go1 = bi.m_lodObject;
			if (go1 != null)
			{
				var mf1 = go1.GetComponent<MeshFilter>();
				if (mf1 != null && mf1.sharedMesh != null)
				{
					Destroy(mf1.sharedMesh);
				}
				var mr1 = go1.GetComponent<MeshRenderer>();
				if (mr1 != null && mr1.sharedMaterial != null)
				{
					Destroy(mr1.sharedMaterial);
				}

				Destroy(go1);
			}

			var mf2 = bi.GetComponent<MeshFilter>();
			if (mf2 != null && mf2.sharedMesh != null)
			{
				Destroy(mf2.sharedMesh);
			}
			var mr2 = bi.GetComponent<MeshRenderer>();
			if (mr2 != null && mr2.sharedMaterial != null)
			{
				Destroy(mr2.sharedMaterial);
			}

			Destroy(bi.gameObject);
		}
		else if (pi is VehicleInfoBase)
		{
			var vi = (VehicleInfoBase)pi;
			BuildingDecoration.DontRenderSubMesh(vi);

			var go1 = vi.m_lodObject;
			if (go1 != null)
			{
				var mf1 = go1.GetComponent<MeshFilter>();
				if (mf1 != null && mf1.sharedMesh != null)
				{
					Destroy(mf1.sharedMesh);
				}
				var mr1 = go1.GetComponent<MeshRenderer>();
				if (mr1 != null && mr1.sharedMaterial != null)
				{
					Destroy(mr1.sharedMaterial);
				}

				Destroy(go1);
			}

			var mf2 = vi.GetComponent<MeshFilter>();
			if (mf2 != null && mf2.sharedMesh != null)
			{
				Destroy(mf2.sharedMesh);
			}
			var mr2 = vi.GetComponent<MeshRenderer>();
			if (mr2 != null && mr2.sharedMaterial != null)
			{
				Destroy(mr2.sharedMaterial);
			}

			Destroy(vi.gameObject);
		}
	}

	/// <summary>
	/// objectUserData is -1 for Add New buttons and the entry index for a sub-mesh's select button.
	/// It stays in m_SubMeshImportIndex until the importer reports back through OnSubMeshImported.
	/// </summary>
	private void OnAddSubMesh(UIComponent component, UIMouseEventParameter eventParam)
	{
		m_SubMeshImportIndex = (int)component.objectUserData;

		var assetImporter = UIView.library.Get<AssetImporterWizard>("AssetImporterPanel");
		if (toolController.m_editPrefabInfo is BuildingInfo)
		{
			assetImporter.assetImportPanel.ImportBuildingSubMesh(OnSubMeshImported);
		}
		else if (toolController.m_editPrefabInfo is VehicleInfo)
		{
			assetImporter.assetImportPanel.ImportVehicleSubMesh(OnSubMeshImported);
		}
	}

	/// <summary>
	/// Appends the imported sub-mesh, or replaces the one at the remembered index after stopping
	/// its preview. It makes the new sub-mesh render, reinitialises the prefab, rebuilds the rows
	/// and resets the index to -1. A null import returns at once.
	/// </summary>
	private void OnSubMeshImported(PrefabInfo sub)
	{
		if (sub == null)
		{
			return;
		}
		if (sub is BuildingInfoSub)
		{
			BuildingDecoration.DoRenderSubMesh(sub);

			var info = (BuildingInfo)toolController.m_editPrefabInfo;
			if (m_SubMeshImportIndex == -1)
			{
				var meshes = info.m_subMeshes;
				var count = meshes.Length;
				info.m_subMeshes = new BuildingInfo.MeshInfo[count + 1];
				for (var i = 0; i < count; i++)
				{
					info.m_subMeshes[i] = meshes[i];
				}
				info.m_subMeshes[count] = new BuildingInfo.MeshInfo();
				info.m_subMeshes[count].m_subInfo = sub as BuildingInfoSub;
			}
			else
			{
				BuildingDecoration.DontRenderSubMesh(info.m_subMeshes[m_SubMeshImportIndex].m_subInfo);
				info.m_subMeshes[m_SubMeshImportIndex].m_subInfo = sub as BuildingInfoSub;
			}
			info.InitializePrefab();
			Refresh();
		}
		else if (sub is VehicleInfoSub)
		{
			BuildingDecoration.DoRenderSubMesh(sub);

			var info = (VehicleInfo)toolController.m_editPrefabInfo;
			if (m_SubMeshImportIndex == -1)
			{
				var meshes = info.m_subMeshes;
				var count = meshes.Length;
				info.m_subMeshes = new VehicleInfo.MeshInfo[count + 1];
				for (var i = 0; i < count; i++)
				{
					info.m_subMeshes[i] = meshes[i];
				}
				info.m_subMeshes[count] = new VehicleInfo.MeshInfo();
				info.m_subMeshes[count].m_subInfo = sub as VehicleInfoSub;
			}
			else
			{
				BuildingDecoration.DontRenderSubMesh(info.m_subMeshes[m_SubMeshImportIndex].m_subInfo);
				info.m_subMeshes[m_SubMeshImportIndex].m_subInfo = sub as VehicleInfoSub;
			}
			info.InitializePrefab();
			Refresh();
		}
		m_SubMeshImportIndex = -1;
	}

    /// <summary>
    /// Stores the selected entry's text in the target field (m_SelectedMilestone) before
    /// ProcessIndirectFields resolves it.
    /// </summary>
    private void OnConfirmListSelection(UIComponent comp, int selected)
    {
	    var pi = comp.objectUserData.GetType().GetField(comp.stringUserData, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
	    var dropdown = comp.Find<UIDropDown>("Value");
	    pi.SetValue(comp.objectUserData, dropdown.selectedValue);

		ProcessIndirectFields();
    }

    /// <summary>
    /// Adds a row for every field of target, public or not, instance or static, that carries
    /// CustomizablePropertyAttribute, in PropertySort order. A field goes into its attribute's
    /// group, or straight into the main container when it has none.
    /// </summary>
    private void AddAutomaticFields(object target)
    {
	    var props = new List<FieldInfo>();
		var fields = target.GetType().GetFields
			(
				BindingFlags.NonPublic |
				BindingFlags.Static |
				BindingFlags.Instance |
				BindingFlags.Public
			);
			foreach (var pi in fields)
			{
				if (pi.IsDefined(typeof(CustomizablePropertyAttribute), true))
				{
					props.Add(pi);
				}
			}
			props.Sort(PropertySort);
			for (var i = 0; i < props.Count; i++)
			{
				var pi = props[i];
			    var attr = pi.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true) as CustomizablePropertyAttribute[];
			    if (attr.Length > 0)
			    {
			    	UIComponent container = this.m_Container;
					float width = m_Container.size.x - m_Container.autoLayoutPadding.horizontal;

					var label = attr[0].name;
					var group = attr[0].group;
					if (!string.IsNullOrEmpty(group))
					{
						container = FindGroup(group, out width);
					}
					AddField(container, label, width, pi.FieldType, pi.Name, target, pi.GetValue(target));
			    }
			}
    }

	/// <summary>
	/// Creates the Material group the same way FindGroup does, then adds one row per MatInfo, each
	/// bound to the shared material of the first child renderer. Float rows read one vector
	/// component through GetUniformComponent, and bool rows count any nonzero value as checked.
	/// </summary>
	private void AddMaterialFields(PrefabInfo info, MatInfo[] matProps)
	{
		var group = "Material";

		for (var i = 0; i < matProps.Length; i++)
		{
			var prop = matProps[i];

			UIComponent container = this.m_Container;
			var width = m_Container.size.x - m_Container.autoLayoutPadding.horizontal;
			GroupInfo groupInfo;
			if (!m_GroupStates.TryGetValue(group, out groupInfo))
			{
				var gip = m_Container.AttachUIComponent(UITemplateManager.GetAsGameObject(kGroupPropertyTemplate));
				var toggle = gip.Find<UIButton>("Toggle");
				toggle.text = group;
				toggle.stringUserData = group;
				toggle.eventClick += OnGroupClicked;
				toggle.normalFgSprite = "PropertyGroupClosed";

				var groupContainer = gip.Find<UIPanel>("GroupContainer");
				groupContainer.Hide();
				groupContainer.size = new Vector2(groupContainer.size.x, 0);

				m_GroupStates.Add(group, new GroupInfo()
				{
					m_Folded = true,
					m_Container = gip,
					m_PropertyContainer = groupContainer
				});
				container = groupContainer;
				width = groupContainer.size.x - groupContainer.autoLayoutPadding.horizontal;
			}
			else
			{
				container = groupInfo.m_PropertyContainer;
				width = groupInfo.m_PropertyContainer.size.x - groupInfo.m_PropertyContainer.autoLayoutPadding.horizontal;
			}

			var label = prop.name;
			if (prop.type == "Color")
			{
				var comp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kColorPropertyTemplate));
				const float padding = 5.0f;
				comp.relativePosition = new Vector3(padding, comp.relativePosition.y, comp.relativePosition.z);
				comp.size = new Vector2(width - (padding * 2), comp.size.y);
				comp.Find<UITextComponent>("Name").text = label;
				var colorField = comp.Find<UIColorField>("Value");
				colorField.eventSelectedColorChanged += OnConfirmColor;
				colorField.objectUserData = (info.GetComponentInChildren<Renderer>().sharedMaterial);
				colorField.stringUserData = prop.uniform;
				var c = (info.GetComponentInChildren<Renderer>().sharedMaterial.GetColor(prop.uniform));
				// Alpha is forced to 1 for display, whatever the stored value is.
				c.a = 1;
				colorField.selectedColor = c;
			}
			else if (prop.type == "Float")
			{
				var comp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyTemplate));
				const float padding = 5.0f;
				comp.relativePosition = new Vector3(padding, comp.relativePosition.y, comp.relativePosition.z);
				comp.size = new Vector2(width - (padding * 2), comp.size.y);
				comp.Find<UITextComponent>("Name").text = label;
				var text = comp.Find<UITextField>("Value");
				text.eventTextChanged += OnConfirmMaterialChange;
				text.objectUserData = (info.GetComponentInChildren<Renderer>().sharedMaterial);
				text.stringUserData = prop.uniform;
				text.allowFloats = true;
				text.text = GetUniformComponent(info.GetComponentInChildren<Renderer>().sharedMaterial, prop.uniform).ToString();
			}
			else if (prop.type == "Bool")
			{
				var comp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyBoolTemplate));
				const float padding = 5.0f;
				comp.relativePosition = new Vector3(padding, comp.relativePosition.y, comp.relativePosition.z);
				comp.size = new Vector2(width - (padding * 2), comp.size.y);
				comp.Find<UITextComponent>("Name").text = label;
				var checkbox = comp.Find<UICheckBox>("Value");

				var m = info.GetComponentInChildren<Renderer>().sharedMaterial;

				checkbox.isChecked = m.GetFloat(prop.uniform) != 0;
				checkbox.eventCheckChanged += OnConfirmMaterialChangeBool;
				checkbox.objectUserData = m;
				checkbox.stringUserData = prop.uniform;
			}
		}
	}

	/// <summary>
	/// Public entry point that rebuilds the rows for whatever prefab is currently being edited.
	/// </summary>
	public void Refresh()
	{
		if (toolController != null)
		{
			Refresh(toolController.m_editPrefabInfo);
		}
	}

	/// <summary>
	/// Shows the panel for any prefab except nets and intersection buildings, and hides it when no
	/// prefab is given; it does not rebuild any rows.
	/// </summary>
	public void RefreshVisibility(PrefabInfo info)
	{
		if (info != null)
		{
			var b = info as BuildingInfo;
			if ((b != null && b.GetAI() is IntersectionAI) || info as NetInfo != null)
			{
				component.Hide();
			}
			else
			{
				component.Show();
			}
		}
		else
		{
			component.Hide();
		}
	}

	/// <summary>
	/// Clears all rows, then for supported types shows the panel and adds type rows, automatic rows
	/// for the prefab and its AI, and material rows if a renderer exists. Nets and intersection
	/// buildings hide the panel; other types return after Clear without changing visibility.
	/// </summary>
	private void Refresh(PrefabInfo info)
	{
		Clear();

		if (info != null)
		{
			var buildingInfo = info as BuildingInfo;
			var vehicleInfo = info as VehicleInfo;
			var treeInfo = info as TreeInfo;
			var propInfo = info as PropInfo;
			var citizenInfo = info as CitizenInfo;
			var netInfo = info as NetInfo;

			if (netInfo != null)
			{
				component.Hide();
				return;
			}
			else if (buildingInfo != null)
			{
				if (buildingInfo.GetAI() is IntersectionAI)
				{
					component.Hide();
					return;
				}
				m_SizePanel.isVisible = true;
				component.Show();
				AddBuildingFields(buildingInfo);
				// The size panel is shown only for buildings, and RefreshSize runs after the rows
				// are added so the dropdowns show the prefab's current size.
				RefreshSize(info);
			}
			else if (vehicleInfo != null)
			{
				m_SizePanel.isVisible = false;
				component.Show();
				AddVehicleFields(vehicleInfo);
			}
			else if (treeInfo != null)
			{
				m_SizePanel.isVisible = false;
				component.Show();
				AddPropVariationFields(treeInfo);
			}
			else if (propInfo != null)
			{
				m_SizePanel.isVisible = false;
				component.Show();
				AddPropVariationFields(propInfo);
				AddPropFields(propInfo);
			}
			else if (citizenInfo != null)
			{
				m_SizePanel.isVisible = false;
				component.Show();
				AddCitizenFields(citizenInfo);
			}
			else
			{
				return;
			}

			AddAutomaticFields(info);

			var ai = info.GetAI();
			if (ai != null)
			{
				AddAutomaticFields(ai);
			}

			// Trees get only the Disable snow row. Buildings get the colour rows plus the floor
			// parameter rows, and all other types get the colour rows alone.
			if (info.GetComponentInChildren<Renderer>() != null)
			{
				if (treeInfo == null)
				{
					var indexes = new List<MatInfo>(matPropsCommon);
					if (buildingInfo != null)
					{
						indexes.AddRange(matPropsBuildings);
					}
					AddMaterialFields(info, indexes.ToArray());
				}
				else
				{
					var indexes = new List<MatInfo>(matPropsTrees);
					AddMaterialFields(info, indexes.ToArray());
				}
			}
		}
		else
		{
			component.Hide();
		}
	}

	/// <summary>
	/// Preview animation resets to idle on every rebuild. Residents get the full animation list;
	/// every other citizen AI gets only Idle and Move.
	/// </summary>
	private void AddCitizenFields(CitizenInfo info)
	{
		m_PreviewAnimation = PreviewAnimation.Idle1;
		m_SpecialPreviewAnimation = SpecialPreviewAnimation.Idle;
		var width = m_Container.size.x - m_Container.autoLayoutPadding.horizontal;

		if (info.GetAI() is ResidentAI)
		{
			AddField(m_Container, "Preview animation", width, typeof(PreviewAnimation), "m_PreviewAnimation", this, m_PreviewAnimation);
		}
		else
		{
			AddField(m_Container, "Preview animation", width, typeof(SpecialPreviewAnimation), "m_SpecialPreviewAnimation", this, m_SpecialPreviewAnimation);
		}
		// Gender and age phase rows are skipped for service person and tourist AI.
		if (!(info.GetAI() is ServicePersonAI) && !(info.GetAI() is TouristAI))
		{
			AddField(m_Container, "Gender", width, typeof(Citizen.Gender), "m_gender", info, info.m_gender);
			AddField(m_Container, "Age phase", width, typeof(Citizen.AgePhase), "m_agePhase", info, info.m_agePhase);
		}
	}

	/// <summary>
	/// The effects array goes through AddField's array case, which adds one block of rows per
	/// effect.
	/// </summary>
	private void AddPropFields(PropInfo info)
	{
		if (info.m_effects == null)
		{
			info.m_effects = new PropInfo.Effect[0];
		}

		float width;
		var container = FindGroup("Effects", out width);
		AddField(container, "Effect ", width, typeof(PropInfo.Effect[]), "m_effects", info, info);
		var buttonComp = container.AttachUIComponent(UITemplateManager.GetAsGameObject(kPropertyButtonTemplate));
		var button = buttonComp.Find<UIButton>("Button");
		button.text = "Add New";
		button.eventClick += OnAddPropEffect;
	}

	/// <summary>
	/// Appends an effect that uses the first selectable effect, positioned at (0, 10, 0), sets
	/// m_hasEffects, and rebuilds the panel.
	/// </summary>
	private void OnAddPropEffect(UIComponent comp, UIMouseEventParameter e)
	{
		var info = (PropInfo)toolController.m_editPrefabInfo;
		var old = info.m_effects;
		info.m_effects = new PropInfo.Effect[old.Length + 1];
		old.CopyTo(info.m_effects, 0);
		info.m_effects[info.m_effects.Length - 1].m_effect = EffectCollection.FindEffect(m_PropEffectItems[0]);
		info.m_effects[info.m_effects.Length - 1].m_position = new Vector3(0, 10, 0);
		info.m_hasEffects = true;

		Refresh();
	}

	/// <summary>
	/// Seeds m_Variations with one entry per existing variation. Only custom-content variations
	/// bring their object and probability across; the rest start empty. No group is created when
	/// there are no variations.
	/// </summary>
	private void AddPropVariationFields(PrefabInfo info)
	{
		var propInfo = info as PropInfo;
		var treeInfo = info as TreeInfo;

		float width;
		if (propInfo != null)
		{
			var count = propInfo.m_variations.Length;
			m_Variations = new VariationField[count];
			if (count > 0)
			{
				var group = FindGroup("Variations", out width);

				for (var i = 0; i < count; i++)
				{
					m_Variations[i] = new VariationField();
					if (propInfo.m_variations[i].m_prop != null && propInfo.m_variations[i].m_prop.m_isCustomContent)
					{
						m_Variations[i].m_object = propInfo.m_variations[i].m_prop;
						m_Variations[i].m_probability = propInfo.m_variations[i].m_probability;
					}
				}

				AddField(group, string.Empty, width, typeof(VariationField[]), "m_Variations", this, m_Variations);
			}
		}
		else if (treeInfo != null)
		{
			var count = treeInfo.m_variations.Length;
			m_Variations = new VariationField[count];
			if (count > 0)
			{
				var group = FindGroup("Variations", out width);

				for (var i = 0; i < count; i++)
				{
					m_Variations[i] = new VariationField();
					if (treeInfo.m_variations[i].m_tree != null && treeInfo.m_variations[i].m_tree.m_isCustomContent)
					{
						m_Variations[i].m_object = treeInfo.m_variations[i].m_tree;
						m_Variations[i].m_probability = treeInfo.m_variations[i].m_probability;
					}
				}

				AddField(group, string.Empty, width, typeof(VariationField[]), "m_Variations", this, m_Variations);
			}
		}
	}

	/// <summary>
	/// Sum of the child heights plus one vertical padding per child. For example, three rows 20
	/// high with a padding of 4 give 72.
	/// </summary>
	private float CalculatePropertiesHeight(UIPanel comp)
	{
		var height = 0f;
		for (var i = 0; i < comp.childCount; i++)
		{
			height += comp.components[i].size.y + comp.autoLayoutPadding.vertical;
		}
		return height;
	}

	/// <summary>
	/// Height of an unfolded group: the folded header height plus the height of its rows.
	/// </summary>
	private float CalculateHeight(UIPanel container)
	{
		float height = 0;
		height += m_DefaultGroupHeight;
		height += CalculatePropertiesHeight(container);
		return height;
	}

	/// <summary>
	/// Toggles a group's fold state with a 0.2 second height animation. Unfolding shows the rows
	/// first and grows from header height to full height; folding shrinks back and hides the rows
	/// once the animation ends. The animation key includes the group name, so each group animates
	/// separately.
	/// </summary>
	private void OnGroupClicked(UIComponent comp, UIMouseEventParameter p)
	{
		var tab = p.source as UIButton;
		if (tab != null && !string.IsNullOrEmpty(tab.stringUserData))
		{
			GroupInfo groupInfo;
			if (m_GroupStates.TryGetValue(tab.stringUserData, out groupInfo))
			{
				tab.normalFgSprite = groupInfo.m_Folded ? "PropertyGroupOpen" : "PropertyGroupClosed";
				if (groupInfo.m_Folded)
				{
					var panel = groupInfo.m_PropertyContainer;
					panel.Show();

					var height = CalculateHeight(panel);
					ValueAnimator.Animate("PropGroup" + tab.stringUserData, (val) =>
					{
						var currentSize = groupInfo.m_Container.size;
						currentSize.y = val;
						groupInfo.m_Container.size = currentSize;
					},
						new AnimatedFloat(m_DefaultGroupHeight, height, 0.2f)
					);
				}
				else
				{
					var panel = groupInfo.m_PropertyContainer;
					var height = CalculateHeight(panel);
					ValueAnimator.Animate("PropGroup" + tab.stringUserData, (val) =>
					{
						var currentSize = groupInfo.m_Container.size;
						currentSize.y = val;
						groupInfo.m_Container.size = currentSize;
					},
						new AnimatedFloat(height, m_DefaultGroupHeight, 0.2f),
						() => panel.Hide()
					);
				}
				// GroupInfo is a struct, so the flipped state has to be stored back into the
				// dictionary to persist.
				groupInfo.m_Folded = !groupInfo.m_Folded;
				m_GroupStates[tab.stringUserData] = groupInfo;
			}
		}
	}

	/// <summary>
	/// Reads one component of a vector uniform written as "name.component"; for "_FloorParams.z" it
	/// returns GetVector("_FloorParams").z. Unknown suffixes return 0, and a uniform with no dot
	/// throws at parts[1].
	/// </summary>
	private float GetUniformComponent(Material mat, string uniform)
	{
		var parts = uniform.Split('.');
		var existing = mat.GetVector(parts[0]);
		if (parts[1] == "x")
		{
			return existing.x;
		}
		if (parts[1] == "y")
		{
			return existing.y;
		}
		if (parts[1] == "z")
		{
			return existing.z;
		}
		if (parts[1] == "w")
		{
			return existing.w;
		}
		return 0;
	}

	/// <summary>
	/// Completes a selection started by OnSelectReference. Non-building references are cloned with
	/// InstantiateReference, while building references are used as they are. The result is written
	/// by reflection into the remembered target and field, and the button shows its name. The
	/// selector closes in every case and ProcessIndirectFields applies the change.
	/// </summary>
	private void OnConfirmReference(PrefabInfo reference)
	{
		if (reference != null && !(reference is BuildingInfo))
		{
			reference = InstantiateReference(reference.gameObject);
		}

		if (reference != null && m_CurrentRefObject != null)
        {
	        var pi = m_CurrentRefObject.GetType().GetField(m_CurrentRefName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
			pi.SetValue(m_CurrentRefObject, reference);
			var button = m_CurrentRefComponent as UIButton;
			if (button != null)
			{
				button.text = reference.name;
			}
        }
		
		m_CurrentRefObject = null;
		m_SelectRef.isVisible = false;

		ProcessIndirectFields();
	}

	/// <summary>
	/// Ignored while a selection is already open. Picks the asset filter from the edited prefab's
	/// type, and for vehicles from its AI, then remembers the clicked button's target and field for
	/// OnConfirmReference.
	/// </summary>
	private void OnSelectReference(UIComponent comp, UIMouseEventParameter p)
	{
		if (m_SelectRef.isVisible)
		{
			return;
		}

		var isVehicle = toolController.m_editPrefabInfo as VehicleInfo != null;
		var isProp = toolController.m_editPrefabInfo as PropInfo != null;
		var isTree = toolController.m_editPrefabInfo as TreeInfo != null;
		var isBuilding = toolController.m_editPrefabInfo as BuildingInfo != null;

		if (isVehicle || isProp || isTree || isBuilding)
		{
			var handler = m_SelectRef.GetComponent<AssetImporterAssetTemplate>();
			handler.ReferenceCallback = OnConfirmReference;
			handler.Reset();

			AssetImporterAssetTemplate.Filter filter = AssetImporterAssetTemplate.Filter.Nothing;
			if (isVehicle)
			{
				var ai = toolController.m_editPrefabInfo.GetAI() as VehicleAI;
				var car = ai as CarAI;
				var train = ai as TrainAI;
				var tram = ai as TramAI;
				var heli = ai as HelicopterAI;

				if (car != null)
				{
					filter = AssetImporterAssetTemplate.Filter.CarTrailers;
				}
				else if (train != null)
				{
					filter = AssetImporterAssetTemplate.Filter.TrainCars;
				}
				else if (tram != null)
				{
					filter = AssetImporterAssetTemplate.Filter.TramTrailer;
				}
				else if (heli != null)
				{
					filter = AssetImporterAssetTemplate.Filter.HelicopterTrailer;
				}
				else
				{
					filter = AssetImporterAssetTemplate.Filter.Nothing;
				}
			}
			else if (isProp)
			{
				filter = AssetImporterAssetTemplate.Filter.CustomProps;
			}
			else if (isTree)
			{
				filter = AssetImporterAssetTemplate.Filter.CustomTrees;
			}
			else if (isBuilding)
			{
				filter = AssetImporterAssetTemplate.Filter.Buildings;
			}
			else
			{
				filter = AssetImporterAssetTemplate.Filter.Nothing;
			}
			handler.RefreshWithFilter(filter, null);

			m_CurrentRefComponent = comp;
			m_CurrentRefObject = comp.objectUserData;
			m_CurrentRefName = comp.stringUserData;
			m_SelectRef.isVisible = true;
		}
	}

	/// <summary>
	/// Copies the main material's _Color onto the first trailer's material and its LOD material.
	/// All trailers reference one asset, so the first entry covers them all.
	/// </summary>
	private void CopyTrailerColorFromMain()
	{
		var vehicleInfo = toolController.m_editPrefabInfo as VehicleInfo;
		if (vehicleInfo != null)
		{
			var mainRenderer = vehicleInfo.GetComponent<Renderer>();
			if (mainRenderer != null && mainRenderer.sharedMaterial != null)
			{
				var color0 = mainRenderer.sharedMaterial.GetColor("_Color");
				
				if (vehicleInfo.m_trailers != null && vehicleInfo.m_trailers.Length > 0)
				{
					var assetInfo = vehicleInfo.m_trailers[0].m_info;
					var renderer = assetInfo.GetComponent<Renderer>();
					if (renderer != null && renderer.sharedMaterial != null)
					{
						renderer.sharedMaterial.SetColor("_Color", color0);
					}
					if (assetInfo.m_lodObject != null)
					{
						var r = assetInfo.m_lodObject.GetComponent<Renderer>();
						if (r != null && r.sharedMaterial != null)
						{
							r.sharedMaterial.SetColor("_Color", color0);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Applies a picked colour to the bound material's _Color and to the row's own uniform, and to
	/// the LOD material's _Color when there is one. For vehicles the alpha is zeroed before any of
	/// these writes.
	/// </summary>
	private void OnConfirmColor(UIComponent comp, Color color)
	{
	    var mat = comp.objectUserData as Material;

		var vehicleInfo = toolController.m_editPrefabInfo as VehicleInfo;
		var buildingInfo = toolController.m_editPrefabInfo as BuildingInfo;
		var propInfo = toolController.m_editPrefabInfo as PropInfo;
		var citizenInfo = toolController.m_editPrefabInfo as CitizenInfo;

		Renderer lod = null;
		if (vehicleInfo != null)
		{
			color.a = 0;

			if (vehicleInfo.m_lodObject != null)
			{
				lod = vehicleInfo.m_lodObject.GetComponent<Renderer>();
			}
			CopyTrailerColorFromMain();
		}
		// Vehicles already found their LOD renderer above; this chain finds LOD renderers only for
		// buildings, props and citizens.
		if (buildingInfo != null && buildingInfo.m_lodObject != null)
		{
			lod = buildingInfo.m_lodObject.GetComponent<Renderer>();
		}
		else if (propInfo != null && propInfo.m_lodObject != null)
		{
			lod = propInfo.m_lodObject.GetComponent<Renderer>();
		}
		else if (citizenInfo != null && citizenInfo.m_lodObject != null)
		{
			lod = citizenInfo.m_lodObject.GetComponent<Renderer>();
		}
		
		if (lod != null && lod.sharedMaterial != null)
		{
			lod.sharedMaterial.SetColor("_Color", color);
		}

	    mat.SetColor("_Color", color);
	    
		var name = comp.stringUserData;
		mat.SetColor(name, color);

	    ProcessIndirectFields();
	}

	/// <summary>
	/// Stores a checkbox state as 1 or 0 in the named float uniform.
	/// </summary>
	private void OnConfirmMaterialChangeBool(UIComponent comp, bool value)
	{
	    var mat = comp.objectUserData as Material;
		var name = comp.stringUserData;

		var f = value ? 1.0f : 0.0f;


		mat.SetFloat(name, f);
	}

	/// <summary>
	/// Rewrites one component of a vector uniform. For example, "_FloorParams.w" with text "3" sets
	/// the vector's w to 3 and writes the vector back.
	/// </summary>
	private void OnConfirmMaterialChange(UIComponent comp, string text)
	{
	    var mat = comp.objectUserData as Material;
		var name = comp.stringUserData;

		float p = 0;
		if (float.TryParse(text, out p))
		{
			comp.color = Color.white;
		}
		else
		{
			comp.color = Color.red;
		}

		var parts = name.Split('.');
		var existing = mat.GetVector(parts[0]);
		if (parts[1] == "x")
		{
			existing.x = p; 
		}
		else if (parts[1] == "y")
		{
			existing.y = p;
		}
		else if (parts[1] == "z")
		{
			existing.z = p;
		}
		else if (parts[1] == "w")
		{
			existing.w = p;
		}

		mat.SetVector(parts[0], existing);

	    ProcessIndirectFields();
	}

	/// <summary>
	/// Writes the checkbox state into the named field on the row's target object.
	/// </summary>
	private void OnConfirmBool(UIComponent comp, bool value)
    {
	    var pi = comp.objectUserData.GetType().GetField(comp.stringUserData, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
	    pi.SetValue(comp.objectUserData, value);

		ProcessIndirectFields();
    }

	/// <summary>
	/// The selected index maps to the enum value at the same position, matching the order AddField
	/// used to fill the dropdown.
	/// </summary>
	private void OnConfirmEnum(UIComponent comp, int selected)
	{
	    var pi = comp.objectUserData.GetType().GetField(comp.stringUserData, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
	    var values = Enum.GetValues(pi.FieldType) as int[];
	    pi.SetValue(comp.objectUserData, values[selected]);

		ProcessIndirectFields();
	}

	/// <summary>
	/// Text field currently being changed by a drag; null when no drag is in progress.
	/// </summary>
	private UITextField m_Dragging;

	/// <summary>
	/// The drag handle carries its text field in objectUserData.
	/// </summary>
	private void OnStartDragValue(UIComponent comp, UIMouseEventParameter p)
	{
		m_Dragging = p.source.objectUserData as UITextField;
	}

	/// <summary>
	/// Each mouse move adds 0.01 per horizontal pixel; from 1.000, a 25-pixel move gives 1.250.
	/// Setting the text fires OnConfirmChange, which writes the value.
	/// </summary>
	private void OnDragValue(UIComponent comp, UIMouseEventParameter p)
	{
		if (m_Dragging != null)
		{
			var r = m_Dragging.objectUserData as ReflectionInfo;
			if (r == null || r.targetObject == null)
				return;

			var tf = m_Dragging;
			if (tf != null)
			{
				var pi = r.targetObject.GetType().GetField(r.fieldName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
				var fieldType = pi.FieldType;
				if (fieldType.IsArray)
				{
					fieldType = fieldType.GetElementType();
				}
				if (fieldType == typeof(Vector3) || fieldType == typeof(float))
				{
					var move = p.moveDelta.x * 0.01f;
					float v;
					if (float.TryParse(tf.text, out v))
					{
						tf.text = (v + move).ToString("0.000");
					}
				}
			}
		}
	}

	private void OnStopDragValue(UIComponent comp, UIMouseEventParameter p)
	{
		m_Dragging = null;
	}

    /// <summary>
    /// Writes a text edit to the field named by the ReflectionInfo, parsing by the type of the
    /// field or of its array element. Unparsable text turns the field red and writes nothing.
    /// </summary>
    private void OnConfirmChange(UIComponent comp, string text)
    {
	    var r = comp.objectUserData as ReflectionInfo;
	    if (comp == null || r == null || r.targetObject == null)
		    return;

	    var pi = r.targetObject.GetType().GetField(r.fieldName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
		var fieldType = pi.FieldType;
		if (fieldType.IsArray)
		{
			fieldType = fieldType.GetElementType();
		}
	    if (fieldType == typeof(int))
	    {
		    int x;
		    if (int.TryParse(text, out x))
		    {
			    comp.color = Color.white;
			    if (r.elementIndex == -1)
			    {
				    pi.SetValue(r.targetObject, x);
			    }
			    else
			    {
				    var array = (Array)pi.GetValue(r.targetObject);
				    array.SetValue(x, r.elementIndex);
			    }
				ProcessIndirectFields();
		    }
		    else
		    {
			    comp.color = Color.red;
		    }
	    }
	    else if (fieldType == typeof(float))
	    {
		    float y;
		    if (float.TryParse(text, out y))
		    {
			    comp.color = Color.white;
			    if (r.elementIndex == -1)
			    {
				    pi.SetValue(r.targetObject, y);
			    }
			    else
			    {
				    var array = (Array)pi.GetValue(r.targetObject);
				    array.SetValue(y, r.elementIndex);
			    }
				ProcessIndirectFields();
		    }
		    else
		    {
			    comp.color = Color.red;
		    }
	    }
	    else if (fieldType == typeof(Vector3))
	    {
		    float z;
		    if (float.TryParse(text, out z))
		    {
			    comp.color = Color.white;
			    if (r.elementIndex == -1)
			    {
				    // Vector3 is a struct, so the whole vector is read, one component is changed,
				    // and the vector is written back.
				    var v3 = (Vector3)pi.GetValue(r.targetObject);
				    if (r.nestedInfo.fieldName == "x")
				    {
					    v3.x = z;
				    }
				    if (r.nestedInfo.fieldName == "y")
				    {
					    v3.y = z;
				    }
				    if (r.nestedInfo.fieldName == "z")
				    {
					    v3.z = z;
				    }
				    pi.SetValue(r.targetObject, v3);
			    }
			    else
			    {
				    var array = (Array)pi.GetValue(r.targetObject);
				    var v3 = (Vector3)array.GetValue(r.elementIndex);
				    if (r.nestedInfo.fieldName == "x")
				    {
					    v3.x = z;
				    }
				    if (r.nestedInfo.fieldName == "y")
				    {
					    v3.y = z;
				    }
				    if (r.nestedInfo.fieldName == "z")
				    {
					    v3.z = z;
				    }
				    array.SetValue(v3, r.elementIndex);
			    }
				ProcessIndirectFields();
		    }
		    else
		    {
			    comp.color = Color.red;
		    }
	    }
    }
}
