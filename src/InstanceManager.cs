/*
 * Keeps the registry of custom names and shared groups for game objects, keyed by InstanceID,
 * along with the selected and followed instance. It also answers questions about any instance:
 * whether it exists, its prefab, where it is and its position. Names and groups sit in two
 * dictionaries guarded by m_lock. The nested Data container writes them to a save and reads them
 * back, with a merge when a scenario is built from a game or map. A Group is a shared object whose
 * m_refCount is raised when an ID is bound to it and lowered when that ID is released or rebound.
 * Label meshes for names are cached in m_nameData, rebuilt by RefreshNameData and marked dirty
 * when their font texture is rebuilt. m_instanceChanged is raised through ThreadHelper.dispatcher
 * when a selected or followed instance is removed or replaced.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class InstanceManager : SimulationManagerBase<InstanceManager, InstanceProperties>, ISimulationManager
{
	/// <summary>
	/// A set of instances that all map to this one object in m_groups. m_ownerInstance is the
	/// member recorded as owner; it is cleared to Empty when that member leaves. Only the owner is
	/// saved; m_refCount is rebuilt on load, one per key read.
	/// </summary>
	public class Group : IDataContainer
	{
		public InstanceID m_ownerInstance;

		/// <summary>
		/// Number of m_groups keys that point at this object. It is not serialized.
		/// </summary>
		public int m_refCount;

		public void Serialize(DataSerializer s)
		{
			m_ownerInstance.Serialize(s);
		}

		public void Deserialize(DataSerializer s)
		{
			m_ownerInstance.Deserialize(s);
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	/// <summary>
	/// A cached label mesh for one name text. m_size is the measured text size. m_dirty is set when
	/// the entry is created or its font texture is rebuilt, and cleared by RefreshNameData.
	/// </summary>
	public class NameData
	{
		public string m_name;

		public UIFont m_font;

		public Mesh m_mesh;

		public Vector2 m_size;

		public bool m_dirty;
	}

	/// <summary>
	/// The save container. It writes the name count and name pairs, then the group count and group
	/// pairs, and Deserialize reads them back in the same order.
	/// </summary>
	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "InstanceManager");
			InstanceManager instance = Singleton<InstanceManager>.instance;
			// The count goes first so the reader knows how many pairs follow.
			s.WriteUInt32((uint)instance.m_names.Count);
			foreach (KeyValuePair<InstanceID, string> name in instance.m_names)
			{
				name.Key.Serialize(s);
				s.WriteUniqueString(name.Value);
			}
			s.WriteUInt32((uint)instance.m_groups.Count);
			foreach (KeyValuePair<InstanceID, Group> group in instance.m_groups)
			{
				group.Key.Serialize(s);
				s.WriteObject(group.Value);
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "InstanceManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "InstanceManager");
			InstanceManager instance = Singleton<InstanceManager>.instance;
			// The lock is held for the whole load, so methods that take m_lock never see
			// half-filled dictionaries.
			lock (instance.m_lock)
			{
				SimulationManager.UpdateMode updateMode = Singleton<SimulationManager>.instance.m_metaData.m_updateMode;
				// When a scenario is built from a game or map, only names and groups for disasters
				// are kept from the current state. Everything else is replaced by the loaded
				// names and groups, and loaded disaster entries are skipped so the kept ones are
				// not overwritten.
				if (updateMode == SimulationManager.UpdateMode.UpdateScenarioFromGame || updateMode == SimulationManager.UpdateMode.UpdateScenarioFromMap)
				{
					// These replace the current dictionaries and hold only entries whose key
					// carries a disaster ID.
					Dictionary<InstanceID, string> dictionary = new Dictionary<InstanceID, string>();
					Dictionary<InstanceID, Group> dictionary2 = new Dictionary<InstanceID, Group>();
					foreach (KeyValuePair<InstanceID, string> name in instance.m_names)
					{
						if (name.Key.Disaster != 0)
						{
							dictionary.Add(name.Key, name.Value);
						}
					}
					foreach (KeyValuePair<InstanceID, Group> group in instance.m_groups)
					{
						if (group.Key.Disaster != 0)
						{
							dictionary2.Add(group.Key, group.Value);
						}
					}
					instance.m_names = dictionary;
					instance.m_groups = dictionary2;
					// Loaded names and groups with a disaster ID are dropped here, so Add cannot meet
					// a key already taken by the disaster entries kept above.
					uint num = s.ReadUInt32();
					for (uint num2 = 0u; num2 < num; num2++)
					{
						InstanceID instanceID = default(InstanceID);
						instanceID.Deserialize(s);
						string value = s.ReadUniqueString();
						if (instanceID.Disaster == 0)
						{
							instance.m_names.Add(instanceID, value);
						}
					}
					// Saves older than version 258 have no group section. The groups then stay as
					// left above: only the kept disaster entries in this branch, or empty in the
					// normal branch.
					if (s.version >= 258u)
					{
						num = s.ReadUInt32();
						for (uint num3 = 0u; num3 < num; num3++)
						{
							InstanceID srcID = default(InstanceID);
							srcID.Deserialize(s);
							Group group3 = s.ReadObject<Group>();
							if (srcID.Disaster == 0)
							{
								// Each loaded key adds one reference, which rebuilds the unsaved
								// count.
								group3.m_refCount++;
								instance.m_groups.Add(srcID, group3);
							}
						}
					}
				}
				else
				{
					// A normal load discards all current names and groups before reading.
					instance.m_names.Clear();
					instance.m_groups.Clear();
					uint num4 = s.ReadUInt32();
					for (uint num5 = 0u; num5 < num4; num5++)
					{
						InstanceID instanceID2 = default(InstanceID);
						instanceID2.Deserialize(s);
						string value2 = s.ReadUniqueString();
						instance.m_names.Add(instanceID2, value2);
					}
					if (s.version >= 258u)
					{
						num4 = s.ReadUInt32();
						for (uint num6 = 0u; num6 < num4; num6++)
						{
							InstanceID key = default(InstanceID);
							key.Deserialize(s);
							Group group2 = s.ReadObject<Group>();
							// Each loaded key adds one reference, which rebuilds the unsaved
							// count.
							group2.m_refCount++;
							instance.m_groups.Add(key, group2);
						}
					}
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "InstanceManager");
		}

		/// <summary>
		/// Waits for the essential scenes to load before reading district buffers. For saves older
		/// than version 126, it marks every district that has a stored name with CustomName.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "InstanceManager");
			InstanceManager instance = Singleton<InstanceManager>.instance;
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			if (s.version < 126)
			{
				foreach (KeyValuePair<InstanceID, string> name in instance.m_names)
				{
					if (name.Key.District != 0)
					{
						Singleton<DistrictManager>.instance.m_districts.m_buffer[name.Key.District].m_flags |= District.Flags.CustomName;
					}
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "InstanceManager");
		}
	}

	/// <summary>
	/// oldId is the selected or followed instance. newID is its replacement, or Empty when it was
	/// released.
	/// </summary>
	public delegate void ChangeAction(InstanceID oldId, InstanceID newID);

	/// <summary>
	/// Set only by SelectInstance to a valid ID. It is reset to Empty by UpdateData.
	/// </summary>
	private InstanceID m_selectedInstance;

	private InstanceID m_followedInstance;

	/// <summary>
	/// Custom name per instance. A missing key means the instance has no custom name.
	/// </summary>
	private Dictionary<InstanceID, string> m_names;

	/// <summary>
	/// Instance to shared Group. Several keys may point to the same Group object.
	/// </summary>
	private Dictionary<InstanceID, Group> m_groups;

	/// <summary>
	/// Keyed by the name text, so instances with equal names share one mesh. This dictionary is not
	/// guarded by m_lock.
	/// </summary>
	private Dictionary<string, NameData> m_nameData;

	/// <summary>
	/// Guards m_names, m_groups and the selected and followed IDs in the methods that take it.
	/// </summary>
	private object m_lock;

	public event ChangeAction m_instanceChanged;

	protected override void Awake()
	{
		base.Awake();
		// Adds RequestCharacterInfo to the font manager's request callback, keeping any handlers
		// already combined there.
		UIFontManager.callbackRequestCharacterInfo = (UIFontManager.CallbackRequestCharacterInfo)Delegate.Combine(UIFontManager.callbackRequestCharacterInfo, new UIFontManager.CallbackRequestCharacterInfo(RequestCharacterInfo));
		m_names = new Dictionary<InstanceID, string>();
		m_groups = new Dictionary<InstanceID, Group>();
		m_nameData = new Dictionary<string, NameData>();
		m_lock = new object();
	}

	public override void InitializeProperties(InstanceProperties properties)
	{
		base.InitializeProperties(properties);
		// When a font texture is rebuilt, the UVs of meshes already built from it go stale.
		// UpdateNamesCallback flags those meshes for a rebuild.
		Font.textureRebuilt += UpdateNamesCallback;
	}

	public override void DestroyProperties(InstanceProperties properties)
	{
		// Acts only when the properties being destroyed are the active ones, so another
		// InstanceProperties going away leaves the cache alone.
		if (m_properties == properties)
		{
			Font.textureRebuilt -= UpdateNamesCallback;
			foreach (KeyValuePair<string, NameData> nameDatum in m_nameData)
			{
				Mesh mesh = nameDatum.Value.m_mesh;
				if (mesh != null)
				{
					nameDatum.Value.m_mesh = null;
					// Unity meshes are native objects and must be destroyed explicitly. Clearing
					// the field first leaves no entry pointing at a destroyed mesh.
					UnityEngine.Object.Destroy(mesh);
				}
			}
			m_nameData.Clear();
		}
		base.DestroyProperties(properties);
	}

	/// <summary>
	/// For each cached name whose dynamic font the manager reports as dirty, asks the font for the
	/// glyphs of that name's characters, so they are in the font texture when meshes are built.
	/// </summary>
	private void RequestCharacterInfo()
	{
		foreach (KeyValuePair<string, NameData> nameDatum in m_nameData)
		{
			UIDynamicFont dynamicFont = nameDatum.Value.m_font as UIDynamicFont;
			if (dynamicFont != null && UIFontManager.IsDirty(dynamicFont))
			{
				dynamicFont.AddCharacterRequest(nameDatum.Key, 2, FontStyle.Normal);
			}
		}
	}

	/// <summary>
	/// Marks dirty every cached name drawn with the rebuilt base font, so its mesh is rebuilt with
	/// fresh UVs.
	/// </summary>
	private void UpdateNamesCallback(Font font)
	{
		foreach (KeyValuePair<string, NameData> nameDatum in m_nameData)
		{
			if (nameDatum.Value.m_font.baseFont == font)
			{
				nameDatum.Value.m_dirty = true;
			}
		}
	}

	/// <summary>
	/// Returns null for null or whitespace names. An unknown name gets a new entry only when
	/// canCreate is true; it starts dirty with no mesh. A known name returns its existing entry,
	/// and the font argument is then ignored.
	/// </summary>
	public NameData GetNameData(string name, UIFont font, bool canCreate)
	{
		if (StringExtensions.IsNullOrWhiteSpace(name))
		{
			return null;
		}
		if (!m_nameData.TryGetValue(name, out NameData value))
		{
			if (canCreate)
			{
				value = new NameData
				{
					m_name = name,
					m_font = font,
					m_dirty = true
				};
				m_nameData.Add(name, value);
			}
			else
			{
				value = null;
			}
		}
		return value;
	}

	/// <summary>
	/// Lays the name out with the font renderer into pooled render data, copies the result into the
	/// entry's mesh and stores the measured size.
	/// </summary>
	public static void RefreshNameData(NameData data)
	{
		UIFontManager.Invalidate(data.m_font);
		UIRenderData uIRenderData = UIRenderData.Obtain();
		try
		{
			uIRenderData.Clear();
			PoolList<Vector3> vertices = uIRenderData.vertices;
			PoolList<Color32> colors = uIRenderData.colors;
			PoolList<Vector2> uvs = uIRenderData.uvs;
			PoolList<int> triangles = uIRenderData.triangles;
			using (UIFontRenderer uIFontRenderer = data.m_font.ObtainRenderer())
			{
				// White text with alpha 64 of 255.
				uIFontRenderer.defaultColor = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, 64);
				uIFontRenderer.textScale = 2f;
				uIFontRenderer.pixelRatio = 1f;
				uIFontRenderer.processMarkup = true;
				uIFontRenderer.multiLine = false;
				uIFontRenderer.wordWrap = false;
				uIFontRenderer.textAlign = UIHorizontalAlignment.Center;
				uIFontRenderer.maxSize = new Vector2(1000f, 100f);
				uIFontRenderer.shadow = false;
				uIFontRenderer.shadowColor = Color.black;
				uIFontRenderer.shadowOffset = Vector2.one;
				// The measured size is kept in m_size for callers while also being used for the
				// offset.
				Vector2 val = (data.m_size = uIFontRenderer.MeasureString(data.m_name));
				// Shifts the 1000-wide layout box left by half its width, so centre-aligned text
				// sits around x = 0. It also shifts it by half the measured height.
				uIFontRenderer.vectorOffset = new Vector3(-500f, val.y * 0.5f, 0f);
				uIFontRenderer.Render(data.m_name, uIRenderData);
			}
			// The mesh is created once and reused on later refreshes.
			if (data.m_mesh == null)
			{
				data.m_mesh = new Mesh();
			}
			// Clearing first lets the new vertex arrays differ in length from the old triangles
			// without Unity rejecting the assignment.
			data.m_mesh.Clear();
			data.m_mesh.vertices = vertices.ToArray();
			data.m_mesh.colors32 = colors.ToArray();
			data.m_mesh.uv = uvs.ToArray();
			data.m_mesh.triangles = triangles.ToArray();
		}
		finally
		{
			// Runs even when rendering throws, so the pooled data is returned and the entry no
			// longer reads as dirty.
			uIRenderData.Release();
			data.m_dirty = false;
		}
	}

	/// <summary>
	/// Called when an instance goes away. It queues a change to Empty if the instance was selected
	/// or followed, drops its name and unbinds it from its group.
	/// </summary>
	public void ReleaseInstance(InstanceID id)
	{
		// TryEnter is retried with SYNCHRONIZE_TIMEOUT until it succeeds, so the method continues
		// only once the lock is held. The other locking methods use the same loop.
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (m_selectedInstance == id || m_followedInstance == id)
			{
				// The handler runs later through the dispatcher, not under m_lock. It gets the
				// captured id.
				ThreadHelper.dispatcher.Dispatch(delegate
				{
					m_instanceChanged(id, InstanceID.Empty);
				});
			}
			m_names.Remove(id);
			if (m_groups.TryGetValue(id, out Group value))
			{
				// If the leaving instance owned the group, the group keeps its other members but
				// has no owner.
				if (value.m_ownerInstance == id)
				{
					value.m_ownerInstance = InstanceID.Empty;
				}
				value.m_refCount--;
				m_groups.Remove(id);
			}
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	/// <summary>
	/// Only forwards the change to listeners. Names and groups stay keyed by oldID.
	/// </summary>
	public void ChangeInstance(InstanceID oldID, InstanceID newID)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (m_selectedInstance == oldID || m_followedInstance == oldID)
			{
				ThreadHelper.dispatcher.Dispatch(delegate
				{
					m_instanceChanged(oldID, newID);
				});
			}
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	/// <summary>
	/// A null name removes the entry. Any other string, including an empty one, is stored as given.
	/// </summary>
	public void SetName(InstanceID id, string newName)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (newName == null)
			{
				m_names.Remove(id);
			}
			else
			{
				m_names[id] = newName;
			}
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	/// <summary>
	/// Rebinds id to newGroup and keeps counts in step. Example: A and B share G (count 2);
	/// SetGroup(B, H) leaves G at 1 and raises H by 1. Binding the group id already has changes
	/// nothing. Passing null unbinds id. A group whose count reaches 0 is simply no longer
	/// reachable from m_groups.
	/// </summary>
	public void SetGroup(InstanceID id, Group newGroup)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (m_groups.TryGetValue(id, out Group value))
			{
				if (value != newGroup)
				{
					if (value.m_ownerInstance == id)
					{
						value.m_ownerInstance = InstanceID.Empty;
					}
					value.m_refCount--;
					if (newGroup == null)
					{
						m_groups.Remove(id);
					}
					else
					{
						newGroup.m_refCount++;
						m_groups[id] = newGroup;
					}
				}
			}
			else if (newGroup != null)
			{
				newGroup.m_refCount++;
				m_groups[id] = newGroup;
			}
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	/// <summary>
	/// Makes dstID share srcID's group object. If srcID has no group, dstID's group is removed.
	/// </summary>
	public void CopyGroup(InstanceID srcID, InstanceID dstID)
	{
		if (m_groups.TryGetValue(srcID, out Group value))
		{
			SetGroup(dstID, value);
		}
		else
		{
			SetGroup(dstID, null);
		}
	}

	/// <summary>
	/// Empties names and groups. The selected and followed IDs are left as they are.
	/// </summary>
	public void ResetData()
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			m_names.Clear();
			m_groups.Clear();
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		// Adds the Data container, so names and groups are included when the simulation data is
		// saved or loaded.
		data.Add(new Data());
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// Clears the selection whenever new data is applied. The followed instance is kept.
		m_selectedInstance = InstanceID.Empty;
	}

	/// <summary>
	/// Accepts only IDs that pass IsValid. A rejected ID leaves the previous selection in place.
	/// </summary>
	public bool SelectInstance(InstanceID id)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (IsValid(id))
			{
				m_selectedInstance = id;
				return true;
			}
			return false;
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	/// <summary>
	/// Reads without the lock and checks validity again, so a selection whose object was deleted
	/// since reads as Empty.
	/// </summary>
	public InstanceID GetSelectedInstance()
	{
		InstanceID selectedInstance = m_selectedInstance;
		if (IsValid(selectedInstance))
		{
			return selectedInstance;
		}
		return InstanceID.Empty;
	}

	/// <summary>
	/// Accepts only IDs that pass IsValid. A rejected ID leaves the previous followed instance in
	/// place.
	/// </summary>
	public bool FollowInstance(InstanceID id)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (IsValid(id))
			{
				m_followedInstance = id;
				return true;
			}
			return false;
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	public string GetName(InstanceID id)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// Returns null when the instance has no custom name.
			if (m_names.TryGetValue(id, out string value))
			{
				return value;
			}
			return null;
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	public Group GetGroup(InstanceID id)
	{
		while (!Monitor.TryEnter(m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (m_groups.TryGetValue(id, out Group value))
			{
				return value;
			}
			return null;
		}
		finally
		{
			Monitor.Exit(m_lock);
		}
	}

	/// <summary>
	/// Turns a citizen into where it is now. A spawned character instance comes first. Otherwise
	/// the citizen's current location decides: home, work or visit building, or while moving its
	/// vehicle or else its instance. A citizen instance or vehicle that is inside a building then
	/// becomes the building found within 100 units of its target position. IDs that match no case
	/// come back unchanged.
	/// </summary>
	public static InstanceID GetLocation(InstanceID id)
	{
		if (id.Citizen != 0)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			ushort instance2 = instance.m_citizens.m_buffer[id.Citizen].m_instance;
			if (instance2 != 0 && (instance.m_instances.m_buffer[instance2].m_flags & CitizenInstance.Flags.Character) != 0)
			{
				id.CitizenInstance = instance2;
			}
			else
			{
				switch (instance.m_citizens.m_buffer[id.Citizen].CurrentLocation)
				{
				case Citizen.Location.Home:
					id.Building = instance.m_citizens.m_buffer[id.Citizen].m_homeBuilding;
					break;
				case Citizen.Location.Work:
					id.Building = instance.m_citizens.m_buffer[id.Citizen].m_workBuilding;
					break;
				case Citizen.Location.Visit:
					id.Building = instance.m_citizens.m_buffer[id.Citizen].m_visitBuilding;
					break;
				case Citizen.Location.Moving:
				{
					ushort vehicle = instance.m_citizens.m_buffer[id.Citizen].m_vehicle;
					if (vehicle != 0)
					{
						id.Vehicle = vehicle;
					}
					else if (instance2 != 0)
					{
						id.CitizenInstance = instance2;
					}
					break;
				}
				}
			}
		}
		// A vehicle is checked only when the ID has no citizen instance.
		if (id.CitizenInstance != 0)
		{
			CitizenManager instance3 = Singleton<CitizenManager>.instance;
			if ((instance3.m_instances.m_buffer[id.CitizenInstance].m_flags & CitizenInstance.Flags.InsideBuilding) != 0)
			{
				Vector3 position = instance3.m_instances.m_buffer[id.CitizenInstance].m_targetPos;
				ushort num = Singleton<BuildingManager>.instance.FindBuilding(position, 100f, ItemClass.Service.None, ItemClass.SubService.None, Building.Flags.Created, Building.Flags.Deleted);
				if (num != 0)
				{
					id.Building = num;
				}
			}
		}
		else if (id.Vehicle != 0)
		{
			VehicleManager instance4 = Singleton<VehicleManager>.instance;
			if ((instance4.m_vehicles.m_buffer[id.Vehicle].m_flags & Vehicle.Flags.InsideBuilding) != 0)
			{
				Vector3 position2 = instance4.m_vehicles.m_buffer[id.Vehicle].m_targetPos0;
				ushort num2 = Singleton<BuildingManager>.instance.FindBuilding(position2, 100f, ItemClass.Service.None, ItemClass.SubService.None, Building.Flags.Created, Building.Flags.Deleted);
				if (num2 != 0)
				{
					id.Building = num2;
				}
			}
		}
		return id;
	}

	/// <summary>
	/// Appends every key bound to the same Group object as id, including id itself. The list is not
	/// cleared first. GetGroup takes and releases the lock before the scan takes it again.
	/// </summary>
	public static void GetAllGroupInstances(InstanceID id, FastList<InstanceID> list)
	{
		InstanceManager instance = Singleton<InstanceManager>.instance;
		Group group = instance.GetGroup(id);
		if (group != null)
		{
			while (!Monitor.TryEnter(instance.m_lock, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				foreach (KeyValuePair<InstanceID, Group> group2 in instance.m_groups)
				{
					if (group2.Value == group)
					{
						list.Add(group2.Key);
					}
				}
			}
			finally
			{
				Monitor.Exit(instance.m_lock);
			}
		}
	}

	/// <summary>
	/// For types whose flags have both Created and Deleted, the object counts only if Created is
	/// set and Deleted is not. Citizens, districts and parks need only Created. The owning manager
	/// must exist. Types not listed, such as props, trees and events, return false.
	/// </summary>
	public static bool IsValid(InstanceID id)
	{
		if (id.IsEmpty)
		{
			return false;
		}
		switch (id.Type)
		{
		case InstanceType.Citizen:
			return Singleton<CitizenManager>.exists && (Singleton<CitizenManager>.instance.m_citizens.m_buffer[id.Citizen].m_flags & Citizen.Flags.Created) == Citizen.Flags.Created;
		case InstanceType.CitizenInstance:
			return Singleton<CitizenManager>.exists && (Singleton<CitizenManager>.instance.m_instances.m_buffer[id.CitizenInstance].m_flags & (CitizenInstance.Flags.Created | CitizenInstance.Flags.Deleted)) == CitizenInstance.Flags.Created;
		case InstanceType.Vehicle:
			return Singleton<VehicleManager>.exists && (Singleton<VehicleManager>.instance.m_vehicles.m_buffer[id.Vehicle].m_flags & (Vehicle.Flags.Created | Vehicle.Flags.Deleted)) == Vehicle.Flags.Created;
		case InstanceType.ParkedVehicle:
			return Singleton<VehicleManager>.exists && (Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer[id.ParkedVehicle].m_flags & 3) == 1;
		case InstanceType.Building:
			return Singleton<BuildingManager>.exists && (Singleton<BuildingManager>.instance.m_buildings.m_buffer[id.Building].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created;
		case InstanceType.NetNode:
			return Singleton<NetManager>.exists && (Singleton<NetManager>.instance.m_nodes.m_buffer[id.NetNode].m_flags & (NetNode.Flags.Created | NetNode.Flags.Deleted)) == NetNode.Flags.Created;
		case InstanceType.NetSegment:
			return Singleton<NetManager>.exists && (Singleton<NetManager>.instance.m_segments.m_buffer[id.NetSegment].m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted)) == NetSegment.Flags.Created;
		case InstanceType.TransportLine:
			return Singleton<TransportManager>.exists && (Singleton<TransportManager>.instance.m_lines.m_buffer[id.TransportLine].m_flags & (TransportLine.Flags.Created | TransportLine.Flags.Deleted)) == TransportLine.Flags.Created;
		case InstanceType.District:
			return Singleton<DistrictManager>.exists && (Singleton<DistrictManager>.instance.m_districts.m_buffer[id.District].m_flags & District.Flags.Created) == District.Flags.Created;
		case InstanceType.Park:
			return Singleton<DistrictManager>.exists && (Singleton<DistrictManager>.instance.m_parks.m_buffer[id.Park].m_flags & DistrictPark.Flags.Created) == DistrictPark.Flags.Created;
		case InstanceType.Disaster:
			return Singleton<DisasterManager>.exists && (Singleton<DisasterManager>.instance.m_disasters.m_buffer[id.Disaster].m_flags & (DisasterData.Flags.Created | DisasterData.Flags.Deleted)) == DisasterData.Flags.Created;
		default:
			return false;
		}
	}

	/// <summary>
	/// Reads the prefab straight from the manager buffer without a validity check. Districts, parks
	/// and unlisted types return null.
	/// </summary>
	public static PrefabInfo GetPrefabInfo(InstanceID id)
	{
		if (id.IsEmpty)
		{
			return null;
		}
		switch (id.Type)
		{
		case InstanceType.Citizen:
			return Singleton<CitizenManager>.instance.m_citizens.m_buffer[id.Citizen].GetCitizenInfo(id.Citizen);
		case InstanceType.CitizenInstance:
			return Singleton<CitizenManager>.instance.m_instances.m_buffer[id.CitizenInstance].Info;
		case InstanceType.Vehicle:
			return Singleton<VehicleManager>.instance.m_vehicles.m_buffer[id.Vehicle].Info;
		case InstanceType.ParkedVehicle:
			return Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer[id.ParkedVehicle].Info;
		case InstanceType.Building:
			return Singleton<BuildingManager>.instance.m_buildings.m_buffer[id.Building].Info;
		case InstanceType.NetNode:
			return Singleton<NetManager>.instance.m_nodes.m_buffer[id.NetNode].Info;
		case InstanceType.NetSegment:
			return Singleton<NetManager>.instance.m_segments.m_buffer[id.NetSegment].Info;
		case InstanceType.TransportLine:
			return Singleton<TransportManager>.instance.m_lines.m_buffer[id.TransportLine].Info;
		case InstanceType.Disaster:
			return Singleton<DisasterManager>.instance.m_disasters.m_buffer[id.Disaster].Info;
		default:
			return null;
		}
	}

	/// <summary>
	/// Explicit interface members forward to the base manager's implementations.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	/// <summary>
	/// Where an instance is now, read from its manager's buffers: its position, facing and the size
	/// of the box it fills. A citizen and an event are found where GetLocation or their building
	/// puts them. False when the instance does not exist or has no single place (a transport line).
	/// </summary>
	public static bool GetPosition(InstanceID id, out Vector3 position, out Quaternion rotation, out Vector3 size)
	{
		// Outputs start as zero and identity, so a false return leaves them at these values. Types
		// without a facing keep identity rotation.
		position = Vector3.zero;
		rotation = Quaternion.identity;
		size = Vector3.zero;
		switch (id.Type)
		{
		case InstanceType.Building:
		{
			if (!IsValid(id))
			{
				return false;
			}
			Building[] buildings = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
			BuildingInfo info = buildings[id.Building].Info;
			position = buildings[id.Building].m_position;
			// m_angle is in radians; 57.29578 converts to degrees for AngleAxis.
			rotation = Quaternion.AngleAxis(buildings[id.Building].m_angle * 57.29578f, Vector3.down);
			// Width and length count 8-unit cells, so a 4 by 3 lot gives 32 by 24. Height comes
			// from the prefab, or 0 without one.
			size = new Vector3((float)buildings[id.Building].m_width * 8f, ((object)info != null) ? info.m_size.y : 0f, (float)buildings[id.Building].m_length * 8f);
			return true;
		}
		case InstanceType.Vehicle:
		{
			if (!IsValid(id))
			{
				return false;
			}
			Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
			// The frame written last; frames are chosen by bits 4-5 of a frame index.
			Vehicle.Frame frame = vehicles[id.Vehicle].GetFrameData((uint)vehicles[id.Vehicle].m_lastFrame << 4);
			VehicleInfo info = vehicles[id.Vehicle].Info;
			position = frame.m_position;
			rotation = frame.m_rotation;
			if ((object)info != null && (object)info.m_generatedInfo != null)
			{
				size = info.m_generatedInfo.m_size;
			}
			return true;
		}
		case InstanceType.ParkedVehicle:
		{
			if (!IsValid(id))
			{
				return false;
			}
			VehicleParked[] parked = Singleton<VehicleManager>.instance.m_parkedVehicles.m_buffer;
			VehicleInfo info = parked[id.ParkedVehicle].Info;
			position = parked[id.ParkedVehicle].m_position;
			rotation = parked[id.ParkedVehicle].m_rotation;
			if ((object)info != null && (object)info.m_generatedInfo != null)
			{
				size = info.m_generatedInfo.m_size;
			}
			return true;
		}
		case InstanceType.CitizenInstance:
		{
			if (!IsValid(id))
			{
				return false;
			}
			CitizenInstance[] instances = Singleton<CitizenManager>.instance.m_instances.m_buffer;
			// Position and rotation come from the instance's last written frame.
			CitizenInstance.Frame frame = instances[id.CitizenInstance].GetLastFrameData();
			CitizenInfo info = instances[id.CitizenInstance].Info;
			position = frame.m_position;
			rotation = frame.m_rotation;
			if ((object)info != null)
			{
				// The size is a box as wide and deep as the citizen's diameter and as tall as its
				// height.
				size = new Vector3(info.m_radius * 2f, info.m_height, info.m_radius * 2f);
			}
			return true;
		}
		case InstanceType.Citizen:
		{
			if (!IsValid(id))
			{
				return false;
			}
			// If GetLocation finds no place, the type is still Citizen and there is nothing to
			// report. Otherwise the position of the resolved object is returned, and that
			// recursion never reaches this case again.
			InstanceID location = GetLocation(id);
			if (location.Type == InstanceType.Citizen)
			{
				return false;
			}
			return GetPosition(location, out position, out rotation, out size);
		}
		case InstanceType.NetNode:
		{
			if (!IsValid(id))
			{
				return false;
			}
			NetNode[] nodes = Singleton<NetManager>.instance.m_nodes.m_buffer;
			NetInfo info = nodes[id.NetNode].Info;
			position = nodes[id.NetNode].m_position;
			if ((object)info != null)
			{
				// The node is a square as wide as the road, with the network's full height range.
				size = new Vector3(info.m_halfWidth * 2f, info.m_maxHeight - info.m_minHeight, info.m_halfWidth * 2f);
			}
			return true;
		}
		case InstanceType.NetSegment:
		{
			if (!IsValid(id))
			{
				return false;
			}
			NetManager netManager = Singleton<NetManager>.instance;
			NetSegment[] segments = netManager.m_segments.m_buffer;
			position = segments[id.NetSegment].m_middlePosition;
			// The direction runs from the start node to the end node, flattened to the ground. A
			// length under 0.01 (a squared length of 0.0001) keeps identity rotation.
			Vector3 direction = netManager.m_nodes.m_buffer[segments[id.NetSegment].m_endNode].m_position - netManager.m_nodes.m_buffer[segments[id.NetSegment].m_startNode].m_position;
			direction.y = 0f;
			if (direction.sqrMagnitude > 0.0001f)
			{
				rotation = Quaternion.LookRotation(direction);
			}
			size = segments[id.NetSegment].m_bounds.size;
			return true;
		}
		case InstanceType.District:
		{
			if (!IsValid(id))
			{
				return false;
			}
			District[] districts = Singleton<DistrictManager>.instance.m_districts.m_buffer;
			// Districts and parks are placed where their name is shown and have no facing.
			position = districts[id.District].m_nameLocation;
			size = GetAreaSize(districts[id.District].m_totalAlpha);
			return true;
		}
		case InstanceType.Park:
		{
			if (!IsValid(id))
			{
				return false;
			}
			DistrictPark[] parks = Singleton<DistrictManager>.instance.m_parks.m_buffer;
			position = parks[id.Park].m_nameLocation;
			size = GetAreaSize(parks[id.Park].m_totalAlpha);
			return true;
		}
		case InstanceType.Prop:
		{
			// Props are not covered by IsValid, so the Created-without-Deleted test is done here.
			if (!Singleton<PropManager>.exists)
			{
				return false;
			}
			PropInstance[] props = Singleton<PropManager>.instance.m_props.m_buffer;
			if ((props[id.Prop].m_flags & (PropManager.FLAG_CREATED | PropManager.FLAG_DELETED)) != PropManager.FLAG_CREATED)
			{
				return false;
			}
			PropInfo info = props[id.Prop].Info;
			position = props[id.Prop].Position;
			rotation = Quaternion.AngleAxis(props[id.Prop].Angle * 57.29578f, Vector3.down);
			if ((object)info != null && (object)info.m_generatedInfo != null)
			{
				size = info.m_generatedInfo.m_size;
			}
			return true;
		}
		case InstanceType.Tree:
		{
			if (!Singleton<TreeManager>.exists)
			{
				return false;
			}
			// Trees are likewise tested here. A tree has a position and size but no facing.
			TreeInstance[] trees = Singleton<TreeManager>.instance.m_trees.m_buffer;
			if ((trees[id.Tree].m_flags & (TreeManager.FLAG_CREATED | TreeManager.FLAG_DELETED)) != TreeManager.FLAG_CREATED)
			{
				return false;
			}
			TreeInfo info = trees[id.Tree].Info;
			position = trees[id.Tree].Position;
			if ((object)info != null && (object)info.m_generatedInfo != null)
			{
				size = info.m_generatedInfo.m_size;
			}
			return true;
		}
		case InstanceType.Event:
		{
			// An event takes place at its building.
			if (!Singleton<EventManager>.exists || id.Event >= Singleton<EventManager>.instance.m_events.m_size)
			{
				// Events are not covered by IsValid, so the index is bounds-checked against the
				// buffer's size before the read.
				return false;
			}
			EventData data = Singleton<EventManager>.instance.m_events.m_buffer[id.Event];
			if ((data.m_flags & EventData.Flags.Created) == EventData.Flags.None || data.m_building == 0)
			{
				return false;
			}
			InstanceID building = default(InstanceID);
			building.Building = data.m_building;
			// The result is that building's position, rotation and size.
			return GetPosition(building, out position, out rotation, out size);
		}
		case InstanceType.Disaster:
		{
			if (!IsValid(id))
			{
				return false;
			}
			DisasterData[] disasters = Singleton<DisasterManager>.instance.m_disasters.m_buffer;
			position = disasters[id.Disaster].m_targetPosition;
			rotation = Quaternion.AngleAxis(disasters[id.Disaster].m_angle * 57.29578f, Vector3.down);
			// The disaster's marker: 50 units round its target and 10 high, as DisasterData.RayCast
			// hits it.
			size = new Vector3(100f, 10f, 100f);
			return true;
		}
		default:
			return false;
		}
	}

	// A district or park of total alpha a covers a/255 grid cells; the size is a square of that
	// area, flat.
	private static Vector3 GetAreaSize(uint totalAlpha)
	{
		// Example: a total alpha of 1020 is 4 cells, so the side is 2 cells long.
		float side = Mathf.Sqrt((float)totalAlpha / 255f) * DistrictManager.DISTRICTGRID_CELL_SIZE;
		return new Vector3(side, 0f, side);
	}
}
