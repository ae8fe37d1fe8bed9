/*
 * Runs the simulation for park-style buildings. It registers each building with the park area
 * under it. It turns production rate, park factors and policies into entertainment, attractiveness
 * and visitor transfer offers. It also supplies info-view colours, overlays and spawn points. Most
 * methods first resolve the park area at the building's position: an area whose IsPark is false
 * becomes entry 0. Many then take the area's random gate, or its main gate if there is no random
 * gate. With a gate, dead citizens, crime, garbage and mail go to the gate building; without one,
 * base behaviour runs. Each add of a building to an area is paired with a remove.
 */
using System;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Math;
using ICities;
using UnityEngine;

	/// <summary>
	/// Fields hold prefab settings. Per-building state is read and written only through the
	/// Building struct passed by reference, together with its id.
	/// </summary>
	public class ParkBuildingAI : PlayerBuildingAI
	{
		/// <summary>
		/// Visitor places for one wealth band. The three bands are summed for citizen units,
		/// tooltips and the visit-place count. At run time each band is scaled by production rate
		/// and capped at 1.5 times its value, e.g. 50 at rate 200 gives min(100, 75) = 75.
		/// </summary>
		[CustomizableProperty("Low Wealth Tourists", "Tourists", 0)]
		public int m_visitPlaceCount0 = 50;

		[CustomizableProperty("Medium Wealth Tourists", "Tourists", 1)]
		public int m_visitPlaceCount1 = 50;

		[CustomizableProperty("High Wealth Tourists", "Tourists", 2)]
		public int m_visitPlaceCount2 = 50;

		/// <summary>
		/// Entertainment per 100 production rate. Zero removes the entertainment radius, the manual
		/// activation effects and the entertainment and local attractiveness output in
		/// ProduceGoods.
		/// </summary>
		[CustomizableProperty("Entertainment Accumulation")]
		public int m_entertainmentAccumulation = 100;

		/// <summary>
		/// Base radius for entertainment; GetCurrentRange widens it with the tour coverage at the
		/// building.
		/// </summary>
		[CustomizableProperty("Entertainment Radius")]
		public float m_entertainmentRadius = 400f;

		/// <summary>
		/// Picks the park effect factors for this building and decides which type-specific park
		/// policies apply (Zoo, AmusementPark, NatureReserve). It also indexes the per-type prefab
		/// count kept by DistrictManager.
		/// </summary>
		public DistrictPark.ParkType m_parkType = DistrictPark.ParkType.Generic;

		/// <summary>
		/// Reports only one radius, for entertainment, and none when the accumulation is zero. The
		/// second resource slot is always empty.
		/// </summary>
		public override void GetImmaterialResourceRadius(ushort buildingID, ref Building data, out ImmaterialResourceManager.Resource resource1, out float radius1, out ImmaterialResourceManager.Resource resource2, out float radius2)
		{
			if (this.m_entertainmentAccumulation != 0)
			{
				resource1 = ImmaterialResourceManager.Resource.Entertainment;
				radius1 = this.m_entertainmentRadius;
			}
			else
			{
				resource1 = ImmaterialResourceManager.Resource.None;
				radius1 = 0f;
			}
			resource2 = ImmaterialResourceManager.Resource.None;
			radius2 = 0f;
		}

		public override Color GetColor(ushort buildingID, ref Building data, InfoManager.InfoMode infoMode)
		{
			switch (infoMode)
			{
			case InfoManager.InfoMode.Entertainment:
			{
				// In the entertainment view, only the WindPower sub-mode colours these buildings
				// by their Active flag; every other sub-mode shows them neutral.
				bool flag = InfoManager.instance.CurrentSubMode == InfoManager.SubInfoMode.WindPower;
				if (flag)
				{
					bool flag2 = (data.m_flags & Building.Flags.Active) > Building.Flags.None;
					if (flag2)
					{
						return InfoManager.instance.m_properties.m_modeProperties[(int)infoMode].m_activeColor;
					}
					return InfoManager.instance.m_properties.m_modeProperties[(int)infoMode].m_inactiveColor;
				}
				return InfoManager.instance.m_properties.m_neutralColor;
			}
			case InfoManager.InfoMode.Tourism:
			{
				InfoManager.SubInfoMode currentSubMode = InfoManager.instance.CurrentSubMode;
				bool flag3 = currentSubMode == InfoManager.SubInfoMode.Default;
				if (flag3)
				{
					// The default tourism sub-mode uses the larger of this period's and last
					// period's tourist share. A building therefore keeps its colour across the
					// reset that SimulationStep does at the end of each period.
					bool flag4 = data.m_tempExport != 0 || data.m_finalExport != 0;
					if (flag4)
					{
						return CommonBuildingAI.GetTourismColor((int)Mathf.Max((int)data.m_tempExport, (int)data.m_finalExport));
					}
					return InfoManager.instance.m_properties.m_neutralColor;
				}
				else
				{
					bool flag5 = currentSubMode == InfoManager.SubInfoMode.WaterPower;
					if (flag5)
					{
						// This sub-mode colours by the attractiveness of the whole park area, not
						// of the building. A position outside a real park reads entry 0 of the
						// park buffer.
						DistrictManager instance = Singleton<DistrictManager>.instance;
						byte park = instance.GetPark(data.m_position);
						bool flag6 = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
						if (flag6)
						{
							park = 0;
						}
						int finalAttractivenessAccumulation = instance.m_parks.m_buffer[(int)park].m_finalAttractivenessAccumulation;
						bool flag7 = finalAttractivenessAccumulation != 0;
						if (flag7)
						{
							return CommonBuildingAI.GetAttractivenessColor(finalAttractivenessAccumulation);
						}
						return InfoManager.instance.m_properties.m_neutralColor;
					}
					else
					{
						return InfoManager.instance.m_properties.m_neutralColor;
					}
				}
			}
			case InfoManager.InfoMode.Tours:
				// The tours view shows the prefab's configured accumulation, not the live output.
				return CommonBuildingAI.GetAttractivenessColor(this.m_entertainmentAccumulation);
			case InfoManager.InfoMode.ParkMaintenance:
			{
				DistrictManager instance = Singleton<DistrictManager>.instance;
				byte park = instance.GetPark(data.m_position);
				bool flag9 = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
				if (flag9)
				{
					park = 0;
				}
				// Outside a park both values stay zero and the building is drawn neutral. Inside a
				// park the colour moves from negative to target by current over required level,
				// e.g. 30 of 60 gives halfway. Ratios above 1 are clamped.
				int num = 0;
				int num2 = 0;
				bool flag10 = park != 0;
				if (flag10)
				{
					instance.m_parks.m_buffer[(int)park].GetMaintenanceLevel(out num, out num2);
				}
				bool flag11 = num2 == 0;
				if (flag11)
				{
					return InfoManager.instance.m_properties.m_neutralColor;
				}
				return Color.Lerp(InfoManager.instance.m_properties.m_modeProperties[(int)infoMode].m_negativeColor, InfoManager.instance.m_properties.m_modeProperties[(int)infoMode].m_targetColor, Mathf.Clamp01((float)num / (float)num2));
			}
			}
			return base.GetColor(buildingID, ref data, infoMode);
		}

		/// <summary>
		/// Placement always opens the entertainment view in the WindPower sub-mode, which is the
		/// sub-mode where GetColor shows active and inactive colours.
		/// </summary>
		public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
		{
			mode = InfoManager.InfoMode.Entertainment;
			subMode = InfoManager.SubInfoMode.WindPower;
		}

		/// <summary>
		/// The road access arrow is drawn only when access is required and the building either has
		/// no pedestrian paths of its own or is placed outside any park area. The path overlay is
		/// drawn in every case.
		/// </summary>
		public override void RenderBuildOverlay(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, float angle, Segment3 connectionSegment)
		{
			bool flag = this.RequireRoadAccess();
			if (flag)
			{
				bool flag2 = !this.m_info.m_hasPedestrianPaths || Singleton<DistrictManager>.instance.GetPark(position) == 0;
				if (flag2)
				{
					this.RenderRoadAccessArrow(cameraInfo, color, position, angle);
				}
			}
			this.RenderPathOverlay(cameraInfo, color, position, angle);
		}

		/// <summary>
		/// The base net overlay is drawn only outside park areas. A building without its own paths
		/// also gets the access arrow whenever the highlighted net is an above-ground road or
		/// beautification net with pedestrian lanes, the kind of net FindRoadAccess accepts.
		/// </summary>
		public override void RenderNetOverlay(ushort buildingID, ref Building data, RenderManager.CameraInfo cameraInfo, NetInfo netInfo, Color color)
		{
			bool flag = Singleton<DistrictManager>.instance.GetPark(data.m_position) == 0;
			if (flag)
			{
				base.RenderNetOverlay(buildingID, ref data, cameraInfo, netInfo, color);
			}
			bool hasPedestrianPaths = this.m_info.m_hasPedestrianPaths;
			if (!hasPedestrianPaths)
			{
				bool flag2 = netInfo.m_class.m_service == ItemClass.Service.Road || netInfo.m_class.m_service == ItemClass.Service.Beautification;
				if (flag2)
				{
					bool flag3 = !netInfo.m_netAI.IsUnderground() && netInfo.m_hasPedestrianLanes;
					if (flag3)
					{
						this.RenderRoadAccessArrow(cameraInfo, color, data.m_position, data.m_angle);
					}
				}
			}
		}

		/// <summary>
		/// Walks the building's citizen unit chain and counts each citizen held in a Visit unit. A
		/// citizen whose location resolves to this building has arrived; all others count as
		/// incoming. The step counter logs and stops once it passes 524288, so a looped chain
		/// cannot stall the loop.
		/// </summary>
		public static void CountVisitors(ushort buildingID, ref Building data, out int arrivedVisitors, out int incomingVisitors)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			arrivedVisitors = 0;
			incomingVisitors = 0;
			uint num = data.m_citizenUnits;
			int num2 = 0;
			while (num != 0U)
			{
				uint nextUnit = instance.m_units.m_buffer[num].m_nextUnit;
				bool flag = (instance.m_units.m_buffer[num].m_flags & CitizenUnit.Flags.Visit) > CitizenUnit.Flags.None;
				if (flag)
				{
					// Each citizen unit has five slots, and an empty slot holds zero.
					for (int i = 0; i < 5; i++)
					{
						uint citizen = instance.m_units.m_buffer[num].GetCitizen(i);
						bool flag2 = citizen != 0U;
						if (flag2)
						{
							bool flag3 = instance.m_citizens.m_buffer[citizen].GetBuildingByLocation() == buildingID;
							if (flag3)
							{
								arrivedVisitors++;
							}
							else
							{
								incomingVisitors++;
							}
						}
					}
				}
				num = nextUnit;
				if (++num2 > 524288)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
		}

		/// <summary>
		/// Debug text shows arrived and incoming visitors against an estimated capacity, plus the
		/// park's maintenance level. Outside a park the maintenance values stay 0 / 0.
		/// </summary>
		public override string GetDebugString(ushort buildingID, ref Building data)
		{
			int num;
			int num2;
			ParkBuildingAI.CountVisitors(buildingID, ref data, out num, out num2);
			int budget = this.GetBudget(buildingID, ref data);
			// The estimate starts from rate 100 scaled by the budget. Inside a park it is scaled
			// by the third effect factor as a rounded percent, e.g. rate 100 and factor 80 give
			// (8000 + 50) / 100 = 80.
			int num3 = PlayerBuildingAI.GetProductionRate(100, budget);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			int num4 = 0;
			int num5 = 0;
			bool flag2 = park != 0;
			if (flag2)
			{
				int num6;
				int num7;
				int num8;
				instance.m_parks.m_buffer[(int)park].GetEffectFactors(this.m_parkType, out num6, out num7, out num8);
				num3 = (num3 * num8 + 50) / 100;
				instance.m_parks.m_buffer[(int)park].GetMaintenanceLevel(out num4, out num5);
			}
			// This is the same per-band rounded-up, 1.5-capped formula that ProduceGoods applies
			// to its final production rate.
			int num9 = Mathf.Min((num3 * this.m_visitPlaceCount0 + 99) / 100, this.m_visitPlaceCount0 * 3 / 2);
			int num10 = Mathf.Min((num3 * this.m_visitPlaceCount1 + 99) / 100, this.m_visitPlaceCount1 * 3 / 2);
			int num11 = Mathf.Min((num3 * this.m_visitPlaceCount2 + 99) / 100, this.m_visitPlaceCount2 * 3 / 2);
			int num12 = num9 + num10 + num11;
			return StringUtils.SafeFormat("{0}\nVisitors: {1}(+{2}) / {3}\nMaintenance: {4} / {5}", new object[]
			{
				base.GetDebugString(buildingID, ref data),
				num,
				num2,
				num12,
				num4,
				num5
			});
		}

		/// <summary>
		/// Each initialised prefab adds one to the count for its park type. DestroyPrefab takes the
		/// same entry back down, so the two calls must stay paired.
		/// </summary>
		public override void InitializePrefab()
		{
			base.InitializePrefab();
			Singleton<DistrictManager>.instance.m_parkBuildingTypeCount[(int)this.m_parkType]++;
		}

		public override void DestroyPrefab()
		{
			Singleton<DistrictManager>.instance.m_parkBuildingTypeCount[(int)this.m_parkType]--;
			base.DestroyPrefab();
		}

		public override void CreateBuilding(ushort buildingID, ref Building data)
		{
			base.CreateBuilding(buildingID, ref data);
			// Visit places are 1.5 times the summed bands, e.g. 50 + 50 + 50 = 150 gives 225. This
			// matches the largest total the per-band caps in ProduceGoods can reach.
			int num = this.m_visitPlaceCount0 + this.m_visitPlaceCount1 + this.m_visitPlaceCount2;
			Singleton<CitizenManager>.instance.CreateUnits(out data.m_citizenUnits, ref Singleton<SimulationManager>.instance.m_randomizer, buildingID, 0, 0, 0, num * 3 / 2, 0, 0);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			// The building is registered with the real park under it, or with entry 0 when there
			// is none. The later remove calls resolve the area the same way, so the counts
			// balance.
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			instance.AddParkBuilding(park, this.m_info, this.m_parkType);
			// The inside or outside guide hint is picked by whether a real park was found. Hints
			// are skipped when no guide properties are loaded.
			instance.m_parkAreaCreated.Disable();
			GuideController properties = Singleton<GuideManager>.instance.m_properties;
			bool flag2 = properties != null;
			if (flag2)
			{
				bool flag3 = park != 0;
				if (flag3)
				{
					Singleton<BuildingManager>.instance.m_parkBuildingInsideParkArea.Activate(properties.m_parkBuildingInsideParkArea, buildingID);
				}
				else
				{
					Singleton<BuildingManager>.instance.m_parkBuildingOutsideParkArea.Activate(properties.m_parkBuildingOutsideParkArea, buildingID);
				}
			}
		}

		/// <summary>
		/// A loaded building is topped up to the same 1.5-times visit unit count that
		/// CreateBuilding allocates. It is then registered with its park area exactly as on
		/// creation.
		/// </summary>
		public override void BuildingLoaded(ushort buildingID, ref Building data, uint version)
		{
			base.BuildingLoaded(buildingID, ref data, version);
			int num = this.m_visitPlaceCount0 + this.m_visitPlaceCount1 + this.m_visitPlaceCount2;
			this.EnsureCitizenUnits(buildingID, ref data, 0, 0, num * 3 / 2, 0);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			instance.AddParkBuilding(park, this.m_info, this.m_parkType);
		}

		/// <summary>
		/// Both ids go through the IsPark check before the remove and the add. The entries touched
		/// are then the ones AddParkBuilding used, so moving between two non-park areas removes and
		/// re-adds on entry 0.
		/// </summary>
		public override void ParkAreaChanged(ushort buildingID, ref Building data, byte oldPark, byte newPark)
		{
			DistrictManager instance = Singleton<DistrictManager>.instance;
			bool flag = oldPark != 0 && !instance.m_parks.m_buffer[(int)oldPark].IsPark;
			if (flag)
			{
				oldPark = 0;
			}
			bool flag2 = newPark != 0 && !instance.m_parks.m_buffer[(int)newPark].IsPark;
			if (flag2)
			{
				newPark = 0;
			}
			instance.RemoveParkBuilding(oldPark, this.m_info, this.m_parkType);
			instance.AddParkBuilding(newPark, this.m_info, this.m_parkType);
		}

		/// <summary>
		/// Unregistering resolves the area from the current position before base release. Animals
		/// and park workers linked to this building are then released explicitly.
		/// </summary>
		public override void ReleaseBuilding(ushort buildingID, ref Building data)
		{
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			instance.RemoveParkBuilding(park, this.m_info, this.m_parkType);
			this.ReleaseAnimals(buildingID, ref data);
			this.ReleaseWorkers(buildingID, ref data);
			base.ReleaseBuilding(buildingID, ref data);
		}

		/// <summary>
		/// The building is removed from the area at its old position after base relocation starts.
		/// EndRelocating adds it again at the new position, so every relocation keeps the counts
		/// balanced.
		/// </summary>
		public override void BeginRelocating(ushort buildingID, ref Building data)
		{
			base.BeginRelocating(buildingID, ref data);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			instance.RemoveParkBuilding(park, this.m_info, this.m_parkType);
		}

		/// <summary>
		/// As on load, the visit units are topped up to 1.5 times the summed bands before
		/// re-registering at the new position.
		/// </summary>
		public override void EndRelocating(ushort buildingID, ref Building data)
		{
			base.EndRelocating(buildingID, ref data);
			int num = this.m_visitPlaceCount0 + this.m_visitPlaceCount1 + this.m_visitPlaceCount2;
			this.EnsureCitizenUnits(buildingID, ref data, 0, 0, num * 3 / 2, 0);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			instance.AddParkBuilding(park, this.m_info, this.m_parkType);
		}

		/// <summary>
		/// The range grows linearly with the scaled tour coverage at the building. For example,
		/// radius 400 with a scaled value of 400 gives 400 × (1 + 0.3) = 520.
		/// </summary>
		public override float GetCurrentRange(ushort buildingID, ref Building data)
		{
			int num;
			Singleton<ImmaterialResourceManager>.instance.CheckLocalResource(ImmaterialResourceManager.Resource.TourCoverage, data.m_position, out num);
			return this.m_entertainmentRadius * (1f + ParkAI.ScaleTourCoverage(num) * 0.00075f);
		}

		/// <summary>
		/// Effects run only for buildings with entertainment. A gain icon appears above the roof,
		/// with the position raised by prefab height, and a wave adds the accumulation over the
		/// base radius.
		/// </summary>
		protected override void ManualActivation(ushort buildingID, ref Building buildingData)
		{
			bool flag = this.m_entertainmentAccumulation != 0;
			if (flag)
			{
				Vector3 position = buildingData.m_position;
				position.y += this.m_info.m_size.y;
				Singleton<NotificationManager>.instance.AddEvent(NotificationEvent.Type.GainHappiness, position, 1.5f);
				Singleton<NotificationManager>.instance.AddWaveEvent(buildingData.m_position, NotificationEvent.Type.Happy, ImmaterialResourceManager.Resource.Entertainment, (float)this.m_entertainmentAccumulation, this.m_entertainmentRadius);
			}
		}

		/// <summary>
		/// A collapsed building sends a negative abandonment wave sized by its cell count, e.g. a 4
		/// by 4 lot gives -16 over 64 units. Otherwise the entertainment wave from ManualActivation
		/// is reversed with a loss icon.
		/// </summary>
		protected override void ManualDeactivation(ushort buildingID, ref Building buildingData)
		{
			bool flag = (buildingData.m_flags & Building.Flags.Collapsed) > Building.Flags.None;
			if (flag)
			{
				Singleton<NotificationManager>.instance.AddWaveEvent(buildingData.m_position, NotificationEvent.Type.Happy, ImmaterialResourceManager.Resource.Abandonment, (float)(-buildingData.Width * buildingData.Length), 64f);
			}
			else
			{
				bool flag2 = this.m_entertainmentAccumulation != 0;
				if (flag2)
				{
					Vector3 position = buildingData.m_position;
					position.y += this.m_info.m_size.y;
					Singleton<NotificationManager>.instance.AddEvent(NotificationEvent.Type.LoseHappiness, position, 1.5f);
					Singleton<NotificationManager>.instance.AddWaveEvent(buildingData.m_position, NotificationEvent.Type.Sad, ImmaterialResourceManager.Resource.Entertainment, (float)(-this.m_entertainmentAccumulation), this.m_entertainmentRadius);
				}
			}
		}

		/// <summary>
		/// Only tour coverage changes are handled here. The range before and after the delta uses
		/// the same formula as GetCurrentRange. If it changed, a gain or loss icon is shown and a
		/// paired wave removes entertainment over the old radius and adds it over the new one. Base
		/// handling runs in every case.
		/// </summary>
		public override void ManualResourceChange(ushort buildingID, ref Building buildingData, ImmaterialResourceManager.Resource resource, int delta)
		{
			bool flag = resource == ImmaterialResourceManager.Resource.TourCoverage;
			if (flag)
			{
				int num;
				Singleton<ImmaterialResourceManager>.instance.CheckLocalResource(ImmaterialResourceManager.Resource.TourCoverage, buildingData.m_position, out num);
				float num2 = this.m_entertainmentRadius * (1f + ParkAI.ScaleTourCoverage(num) * 0.00075f);
				float num3 = this.m_entertainmentRadius * (1f + ParkAI.ScaleTourCoverage(num + delta) * 0.00075f);
				bool flag2 = num3 != num2;
				if (flag2)
				{
					Vector3 position = buildingData.m_position;
					position.y += this.m_info.m_size.y;
					bool flag3 = num3 > num2;
					if (flag3)
					{
						Singleton<NotificationManager>.instance.AddEvent(NotificationEvent.Type.GainHappiness, position, 1.5f);
					}
					else
					{
						Singleton<NotificationManager>.instance.AddEvent(NotificationEvent.Type.LoseHappiness, position, 1.5f);
					}
					Singleton<NotificationManager>.instance.AddWaveEvent(buildingData.m_position, NotificationEvent.Type.Sad, ImmaterialResourceManager.Resource.Entertainment, (float)(-this.m_entertainmentAccumulation), num2, buildingData.m_position, NotificationEvent.Type.Happy, ImmaterialResourceManager.Resource.Entertainment, (float)this.m_entertainmentAccumulation, num3);
				}
			}
			base.ManualResourceChange(buildingID, ref buildingData, resource, delta);
		}

		public override ToolBase.ToolErrors CheckBuildPosition(ushort relocateID, ref Vector3 position, ref float angle, float waterHeight, float elevation, ref Segment3 connectionSegment, out int productionRate, out int constructionCost)
		{
			ToolBase.ToolErrors toolErrors = ToolBase.ToolErrors.None;
			// Shoreline prefabs snap to a canal within 40 units. The angle is taken from the snap
			// direction, and the position is pushed along it by the prefab's generated depth minus
			// 7. When the snap finds no shore the building still moves, but ShoreNotFound is
			// raised.
			bool flag = this.m_info.m_placementMode == BuildingInfo.PlacementMode.Shoreline;
			if (flag)
			{
				Vector3 a;
				Vector3 vector;
				bool flag2;
				bool flag3 = BuildingTool.SnapToCanal(position, out a, out vector, out flag2, 40f, false);
				if (flag3)
				{
					angle = Mathf.Atan2(vector.x, -vector.z);
					a += vector * ((float)this.m_info.m_generatedInfo.m_max.z - 7f);
					position.x = a.x;
					position.z = a.z;
					bool flag4 = !flag2;
					if (flag4)
					{
						toolErrors |= ToolBase.ToolErrors.ShoreNotFound;
					}
				}
			}
			toolErrors |= base.CheckBuildPosition(relocateID, ref position, ref angle, waterHeight, elevation, ref connectionSegment, out productionRate, out constructionCost);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			BuildingManager instance2 = Singleton<BuildingManager>.instance;
			CitizenManager instance3 = Singleton<CitizenManager>.instance;
			// Access is checked at the possibly snapped position. A park area with a gate is
			// enough. Otherwise a road must be found from a sidewalk point 4 units in front of the
			// lot. The error is ParkInaccessible inside a park area and CannotConnect outside one.
			byte park = instance.GetPark(position);
			bool flag5 = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag5)
			{
				park = 0;
			}
			ushort num = 0;
			bool flag6 = park != 0;
			if (flag6)
			{
				num = instance.m_parks.m_buffer[(int)park].m_randomGate;
				bool flag7 = num == 0;
				if (flag7)
				{
					num = instance.m_parks.m_buffer[(int)park].m_mainGate;
				}
			}
			bool flag8 = num == 0;
			if (flag8)
			{
				Building building = default(Building);
				Vector3 position2 = Building.CalculateSidewalkPosition(position, angle, this.m_info.m_cellLength, 0f, 4f);
				bool flag9 = !base.FindRoadAccess(0, ref building, position2);
				if (flag9)
				{
					toolErrors |= ((park != 0) ? ToolBase.ToolErrors.ParkInaccessible : ToolBase.ToolErrors.CannotConnect);
				}
			}
			return toolErrors;
		}

		/// <summary>
		/// Shoreline prefabs report a minimum that is a fraction of lot depth, e.g. cell length 4
		/// gives 12 / max(14, 32) = 0.375. Short lots use at least 14, so the fraction never
		/// exceeds 12/14.
		/// </summary>
		public override bool GetWaterStructureCollisionRange(out float min, out float max)
		{
			bool flag = this.m_info.m_placementMode == BuildingInfo.PlacementMode.Shoreline;
			bool result;
			if (flag)
			{
				min = 12f / Mathf.Max(14f, this.m_info.m_cellLength * 8f);
				max = 1f;
				result = true;
			}
			else
			{
				result = base.GetWaterStructureCollisionRange(out min, out max);
			}
			return result;
		}

		/// <summary>
		/// Withdraws offers under all eight reasons, because ProduceGoods picks the reason at
		/// random each time.
		/// </summary>
		public override void BuildingDeactivated(ushort buildingID, ref Building data)
		{
			TransferManager.TransferOffer transferOffer = default(TransferManager.TransferOffer);
			transferOffer.Building = buildingID;
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.Entertainment, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.EntertainmentB, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.EntertainmentC, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.EntertainmentD, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.TouristA, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.TouristB, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.TouristC, transferOffer);
			Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.TouristD, transferOffer);
			this.ReleaseAnimals(buildingID, ref data);
			// Animals are released for each sub-building in the chain, but only when walked from
			// the top building. The counter guards against a looped list.
			bool flag = data.m_subBuilding != 0 && data.m_parentBuilding == 0;
			if (flag)
			{
				int num = 0;
				ushort subBuilding = data.m_subBuilding;
				while (subBuilding != 0)
				{
					this.ReleaseAnimals(subBuilding, ref Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)subBuilding]);
					subBuilding = (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)subBuilding].m_subBuilding);
					if (++num > 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
			base.BuildingDeactivated(buildingID, ref data);
		}

		public override void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
		{
			bool flag = (buildingData.m_flags & Building.Flags.Active) > Building.Flags.None;
			if (flag)
			{
				// While active, a building with no fixed animal places spawns at most one animal
				// per step until CountAnimals reaches TargetAnimals. Workers are spawned one per
				// step the same way.
				bool flag2 = this.m_info.m_animalPlaces == null || this.m_info.m_animalPlaces.Length == 0;
				if (flag2)
				{
					int num = this.CountAnimals(buildingID, ref buildingData);
					int num2 = this.TargetAnimals(buildingID, ref buildingData);
					bool flag3 = num < num2;
					if (flag3)
					{
						this.CreateAnimal(buildingID, ref buildingData);
					}
				}
				int num3 = this.CountWorkers(buildingID, ref buildingData);
				int num4 = this.TargetWorkers(buildingID, ref buildingData);
				bool flag4 = num3 < num4;
				if (flag4)
				{
					this.CreateWorker(buildingID, ref buildingData);
				}
			}
			base.SimulationStep(buildingID, ref buildingData, ref frameData);
			// When the frame index masked to 0..4095 is 3840 or more, this period's tourist share,
			// import and visitor count become the final values. GetColor and GetLocalizedStats
			// read those values, and the temporary counters restart at zero.
			bool flag5 = (Singleton<SimulationManager>.instance.m_currentFrameIndex & 4095u) >= 3840u;
			if (flag5)
			{
				buildingData.m_finalImport = buildingData.m_tempImport;
				buildingData.m_finalExport = buildingData.m_tempExport;
				buildingData.m_customBuffer2 = buildingData.m_customBuffer1;
				buildingData.m_tempImport = 0;
				buildingData.m_tempExport = 0;
				buildingData.m_customBuffer1 = 0;
			}
		}

		protected override void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
		{
			base.SimulationStepActive(buildingID, ref buildingData, ref frameData);
		}

		/// <summary>
		/// No work places are added here. The summed visit bands are added to the running
		/// visit-place count before the visitor behaviour is gathered.
		/// </summary>
		protected override void HandleWorkAndVisitPlaces(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, ref int aliveWorkerCount, ref int totalWorkerCount, ref int workPlaceCount, ref int aliveVisitorCount, ref int totalVisitorCount, ref int visitPlaceCount)
		{
			visitPlaceCount += this.m_visitPlaceCount0 + this.m_visitPlaceCount1 + this.m_visitPlaceCount2;
			this.GetVisitBehaviour(buildingID, ref buildingData, ref behaviour, ref aliveVisitorCount, ref totalVisitorCount);
		}

		protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
		{
			base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte district = instance.GetDistrict(buildingData.m_position);
			// A non-park area is mapped to entry 0, and the park policies below are then read from
			// entry 0 as well.
			byte park = instance.GetPark(buildingData.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			DistrictPolicies.Services servicePolicies = instance.m_districts.m_buffer[(int)district].m_servicePolicies;
			DistrictPolicies.Park parkPolicies = instance.m_parks.m_buffer[(int)park].m_parkPolicies;
			// Entertainment rounds up, e.g. rate 100 and accumulation 100 give (10000 + 99) / 100
			// = 100. Rate 1 still gives 1.
			int num = (productionRate * this.m_entertainmentAccumulation + 99) / 100;
			// Recreation boost adds 20 percent, so 100 becomes 120, and charges extra maintenance.
			// The charge is the per-100 maintenance scaled by the building's production rate and
			// class budget, both as percents, then divided by 5. At full rate and budget that is a
			// fifth; an evacuating building pays nothing extra.
			bool flag2 = (servicePolicies & DistrictPolicies.Services.RecreationBoost) > DistrictPolicies.Services.None;
			if (flag2)
			{
				int num2 = (int)buildingData.m_productionRate;
				bool flag3 = (buildingData.m_flags & Building.Flags.Evacuating) > Building.Flags.None;
				if (flag3)
				{
					num2 = 0;
				}
				int budget = Singleton<EconomyManager>.instance.GetBudget(this.m_info.m_class);
				int num3 = this.GetMaintenanceCost() / 100;
				num3 = num2 * budget / 100 * num3 / 500;
				instance.m_districts.m_buffer[(int)district].m_servicePoliciesEffect |= DistrictPolicies.Services.RecreationBoost;
				num = (num * 120 + 99) / 100;
				Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Maintenance, num3, this.m_info.m_class);
			}
			// This marks the park as preferred. The same condition later widens the offer reasons
			// to include the four tourist reasons.
			bool flag4 = (servicePolicies & DistrictPolicies.Services.PreferParks) > DistrictPolicies.Services.None && park != 0;
			if (flag4)
			{
				instance.m_districts.m_buffer[(int)district].m_servicePoliciesEffect |= DistrictPolicies.Services.PreferParks;
				instance.m_parks.m_buffer[(int)park].m_flags |= DistrictPark.Flags.Preferred;
			}
			// Zoo and amusement park policies each add 20 percent to entertainment and record
			// their effect on the park. Each charges a policy cost of 62 or 63, alternating on
			// frame bit 256.
			bool flag5 = (parkPolicies & DistrictPolicies.Park.AnimalEthics) > DistrictPolicies.Park.None && this.m_parkType == DistrictPark.ParkType.Zoo;
			if (flag5)
			{
				instance.m_parks.m_buffer[(int)park].m_parkPoliciesEffect |= DistrictPolicies.Park.AnimalEthics;
				num = (num * 120 + 99) / 100;
				if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 256U) != 0U)
				{
					Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 63, this.m_info.m_class);
				}
				else
				{
					Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 62, this.m_info.m_class);
				}
			}
			bool flag6 = (parkPolicies & DistrictPolicies.Park.EvenMoreFun) > DistrictPolicies.Park.None && this.m_parkType == DistrictPark.ParkType.AmusementPark;
			if (flag6)
			{
				instance.m_parks.m_buffer[(int)park].m_parkPoliciesEffect |= DistrictPolicies.Park.EvenMoreFun;
				num = (num * 120 + 99) / 100;
				if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 256U) != 0U)
				{
					Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 63, this.m_info.m_class);
				}
				else
				{
					Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 62, this.m_info.m_class);
				}
			}
			// Attractiveness starts at 1.5 times the production rate, e.g. 100 gives 150.
			int num4 = productionRate * 150 / 100;
			bool flag7 = park != 0;
			if (flag7)
			{
				int num5;
				int num6;
				int num7;
				instance.m_parks.m_buffer[(int)park].GetEffectFactors(this.m_parkType, out num5, out num6, out num7);
				// Each building's share shrinks with the number of buildings of the same prefab in
				// this park, as a percent. 1 gives 100, 2 gives 90, 3 gives 80, 4 gives 70 and 5
				// gives 60. Above 5 it is 300 divided by the count, rounded up, so 6 gives 50 and
				// 10 gives 30. Example: entertainment 120, factor 100 and share 90 give (120 × 100
				// × 90 + 5000) / 10000 = 108.
				int num8 = Mathf.Max(1, instance.GetParkBuildingCount(park, this.m_info));
				int num9;
				if (num8 > 5)
				{
					num9 = (300 + num8 - 1) / num8;
				}
				else
				{
					num9 = (111 * num8 - 10 * num8 * num8 - 1) / num8;
				}
				num = (num * num5 * num9 + 5000) / 10000;
				num4 = (num4 * num6 * num9 + 5000) / 10000;
				// The third factor scales the final production rate, which drives the visitor
				// capacity computed below.
				finalProductionRate = (finalProductionRate * num7 + 50) / 100;
			}
			// Inside a park, entertainment is added to the park area with the current range.
			// Outside, it is spread as a local immaterial resource. A zero range adds nothing.
			bool flag8 = num != 0;
			if (flag8)
			{
				float currentRange = this.GetCurrentRange(buildingID, ref buildingData);
				bool flag9 = currentRange > 0f;
				if (flag9)
				{
					bool flag10 = park != 0;
					if (flag10)
					{
						instance.m_parks.m_buffer[(int)park].AddEntertainment(num, currentRange);
					}
					else
					{
						Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.Entertainment, num, buildingData.m_position, currentRange);
					}
				}
			}
			// Attractiveness is added to the park entry even when park is 0, so buildings outside
			// parks add to entry 0.
			bool flag11 = num4 != 0;
			if (flag11)
			{
				instance.m_parks.m_buffer[(int)park].AddAttractiveness(num4);
			}
			// Local attractiveness uses the entertainment value, over 8 units per cell of the
			// longer lot side, e.g. a 6 by 4 lot gives 48.
			int num10 = num;
			bool flag12 = num10 != 0;
			if (flag12)
			{
				float radius = (float)Mathf.Max((int)buildingData.Width, (int)buildingData.Length) * 8f;
				Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.Attractiveness, num10, buildingData.m_position, radius);
			}
			// Everything below runs only while the final production rate is nonzero.
			bool flag13 = finalProductionRate == 0;
			if (!flag13)
			{
				frameData.m_productionState += 100;
				// Tourist share of alive visitors on a 0..255 scale, e.g. 20 tourists of 40
				// visitors gives 127. The current value is the lower clamp bound, so it keeps the
				// highest value seen this period. The visitor count is kept the same way.
				buildingData.m_tempExport = (byte)Mathf.Clamp(behaviour.m_touristCount * 255 / Mathf.Max(1, aliveVisitorCount), (int)buildingData.m_tempExport, 255);
				buildingData.m_customBuffer1 = (ushort)Mathf.Clamp(aliveVisitorCount, (int)buildingData.m_customBuffer1, 65535);
				bool flag14 = buildingData.m_finalExport != 0;
				if (flag14)
				{
					instance.m_districts.m_buffer[(int)district].m_playerConsumption.m_tempExportAmount += (uint)buildingData.m_finalExport;
				}
				// Dead visitors are handed to the park gate, when there is one, before capacity is
				// computed.
				this.HandleDead2(buildingID, ref buildingData, ref behaviour, totalVisitorCount);
				// Each band's capacity rounds up and is capped at 1.5 times the band. Inside a
				// park their sum is added to the park's temporary capacity, saturating at 65535.
				int num11 = Mathf.Min((finalProductionRate * this.m_visitPlaceCount0 + 99) / 100, this.m_visitPlaceCount0 * 3 / 2);
				int num12 = Mathf.Min((finalProductionRate * this.m_visitPlaceCount1 + 99) / 100, this.m_visitPlaceCount1 * 3 / 2);
				int num13 = Mathf.Min((finalProductionRate * this.m_visitPlaceCount2 + 99) / 100, this.m_visitPlaceCount2 * 3 / 2);
				bool flag15 = park != 0;
				if (flag15)
				{
					int num14 = (int)instance.m_parks.m_buffer[(int)park].m_tempVisitorCapacity + num11 + num12 + num13;
					instance.m_parks.m_buffer[(int)park].m_tempVisitorCapacity = (ushort)Mathf.Min(65535, num14);
				}
				// Free places are split across bands in proportion to their capacity. num17 is the
				// largest band capacity and num21 the largest band's free places, both at least 1.
				// Example: bands of 50, 50 and 50 with 75 visitors give a total of 150, 75 free
				// places and 25 per band.
				int num15 = Mathf.Max(1, num11 + num12 + num13);
				int num16 = Mathf.Max(0, num15 - totalVisitorCount);
				int num17 = Mathf.Max(Mathf.Max(num11, num12), Mathf.Max(1, num13));
				int num18 = num16 * num11 / num15;
				int num19 = num16 * num12 / num15;
				int num20 = num16 * num13 / num15;
				int num21 = Mathf.Max(Mathf.Max(num18, num19), Mathf.Max(1, num20));
				// Advertisement adds 20 percent to the pull. Night tours add 25 percent at night
				// and take 5 percent off by day, e.g. 25 becomes 31 at night and 24 by day.
				bool flag16 = (parkPolicies & DistrictPolicies.Park.ParkAdvertisement) > DistrictPolicies.Park.None;
				if (flag16)
				{
					instance.m_parks.m_buffer[(int)park].m_parkPoliciesEffect |= DistrictPolicies.Park.ParkAdvertisement;
					num21 = (num21 * 120 + 50) / 100;
				}
				bool flag17 = (parkPolicies & DistrictPolicies.Park.NightTours) > DistrictPolicies.Park.None;
				if (flag17)
				{
					instance.m_parks.m_buffer[(int)park].m_parkPoliciesEffect |= DistrictPolicies.Park.NightTours;
					bool isNightTime = Singleton<SimulationManager>.instance.m_isNightTime;
					if (isNightTime)
					{
						num21 = (num21 * 125 + 50) / 100;
					}
					else
					{
						num21 = (num21 * 95 + 50) / 100;
					}
				}
				bool flag18 = park != 0;
				if (flag18)
				{
					// A main park gains up to 25 percent from entry 0's totals: non-main capacity,
					// capped at main capacity, over main capacity. E.g. visitor 1000 and main 200
					// give min(200, 800) = 200, so (5000 + 100) / 200 = 25. Other parks lose up to
					// 25 percent, using the same capped value over non-main capacity: (5000 + 400)
					// / 800 = 6. The MainPark effect is recorded only when the bonus is positive.
					bool flag19 = (parkPolicies & DistrictPolicies.Park.MainPark) > DistrictPolicies.Park.None;
					if (flag19)
					{
						int num22 = (int)instance.m_parks.m_buffer[(int)park].m_tempMainCapacity + num11 + num12 + num13;
						instance.m_parks.m_buffer[(int)park].m_tempMainCapacity = (ushort)Mathf.Min(65535, num22);
						int finalVisitorCapacity = (int)instance.m_parks.m_buffer[0].m_finalVisitorCapacity;
						int finalMainCapacity = (int)instance.m_parks.m_buffer[0].m_finalMainCapacity;
						int num23 = Mathf.Max(0, finalVisitorCapacity - finalMainCapacity);
						int num24 = Mathf.Min(finalMainCapacity, num23);
						int num25 = (num24 * 25 + (finalMainCapacity >> 1)) / Mathf.Max(1, finalMainCapacity);
						num21 += (num21 * num25 + 50) / 100;
						bool flag20 = num25 > 0;
						if (flag20)
						{
							instance.m_parks.m_buffer[(int)park].m_parkPoliciesEffect |= DistrictPolicies.Park.MainPark;
						}
					}
					else
					{
						int finalVisitorCapacity2 = (int)instance.m_parks.m_buffer[0].m_finalVisitorCapacity;
						int finalMainCapacity2 = (int)instance.m_parks.m_buffer[0].m_finalMainCapacity;
						int num26 = Mathf.Max(0, finalVisitorCapacity2 - finalMainCapacity2);
						int num27 = Mathf.Min(finalMainCapacity2, num26);
						int num28 = (num27 * 25 + (num26 >> 1)) / Mathf.Max(1, num26);
						num21 -= (num21 * num28 + 50) / 100;
					}
					// Ticket price moves the pull by 0.3 percent per unit away from 1000, clamped
					// to 70..130 percent. Price 1000 keeps it, 900 gives 103 percent, 0 gives 130
					// percent and 2000 gives 70 percent.
					int num29 = Mathf.Clamp(10000 + (1000 - instance.m_parks.m_buffer[(int)park].m_ticketPrice) * 3, 7000, 13000);
					num21 = (num21 * num29 + 5000) / 10000;
				}
				// An offer is posted only when some place is free. Priority is eight times the
				// pull over the largest band's capacity, at least 1, e.g. 25 × 8 / 50 = 4. The
				// amount is the total of free places, and the offer is not active.
				bool flag21 = num18 + num19 + num20 > 0;
				if (flag21)
				{
					TransferManager.TransferOffer transferOffer = default(TransferManager.TransferOffer);
					transferOffer.Priority = Mathf.Max(1, num21 * 8 / num17);
					transferOffer.Building = buildingID;
					transferOffer.Position = buildingData.m_position;
					transferOffer.Amount = num18 + num19 + num20;
					transferOffer.Active = false;
					// With prefer parks inside a park, one of eight reasons is chosen at random,
					// four of them tourist reasons. Otherwise one of the four entertainment
					// reasons is used. BuildingDeactivated withdraws all eight.
					bool flag22 = (servicePolicies & DistrictPolicies.Services.PreferParks) > DistrictPolicies.Services.None && park != 0;
					if (flag22)
					{
						switch (Singleton<SimulationManager>.instance.m_randomizer.Int32(8U))
						{
						case 0:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Entertainment, transferOffer);
							break;
						case 1:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.EntertainmentB, transferOffer);
							break;
						case 2:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.EntertainmentC, transferOffer);
							break;
						case 3:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.EntertainmentD, transferOffer);
							break;
						case 4:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.TouristA, transferOffer);
							break;
						case 5:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.TouristB, transferOffer);
							break;
						case 6:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.TouristC, transferOffer);
							break;
						case 7:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.TouristD, transferOffer);
							break;
						}
					}
					else
					{
						switch (Singleton<SimulationManager>.instance.m_randomizer.Int32(4U))
						{
						case 0:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Entertainment, transferOffer);
							break;
						case 1:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.EntertainmentB, transferOffer);
							break;
						case 2:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.EntertainmentC, transferOffer);
							break;
						case 3:
							Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.EntertainmentD, transferOffer);
							break;
						}
					}
				}
				// Guide hints are triggered again on every producing step, picked by whether the
				// building is inside a park.
				GuideController properties = Singleton<GuideManager>.instance.m_properties;
				bool flag23 = properties != null;
				if (flag23)
				{
					bool flag24 = park != 0;
					if (flag24)
					{
						Singleton<BuildingManager>.instance.m_parkBuildingInsideParkArea.Activate(properties.m_parkBuildingInsideParkArea, buildingID);
					}
					else
					{
						Singleton<BuildingManager>.instance.m_parkBuildingOutsideParkArea.Activate(properties.m_parkBuildingOutsideParkArea, buildingID);
					}
				}
			}
		}

		/// <summary>
		/// When there are dead and death care is unlocked, a building with a park gate moves each
		/// dead citizen located here into a Visit unit of the gate building. Without a gate, base
		/// HandleDead runs and the method returns, which skips the problem reset at the end.
		/// </summary>
		protected void HandleDead2(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, int citizenCount)
		{
			bool flag = behaviour.m_deadCount != 0 && Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.DeathCare);
			if (flag)
			{
				DistrictManager instance = Singleton<DistrictManager>.instance;
				BuildingManager instance2 = Singleton<BuildingManager>.instance;
				CitizenManager instance3 = Singleton<CitizenManager>.instance;
				byte park = instance.GetPark(buildingData.m_position);
				bool flag2 = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
				if (flag2)
				{
					park = 0;
				}
				ushort num = 0;
				bool flag3 = park != 0;
				if (flag3)
				{
					num = instance.m_parks.m_buffer[(int)park].m_randomGate;
					bool flag4 = num == 0;
					if (flag4)
					{
						num = instance.m_parks.m_buffer[(int)park].m_mainGate;
					}
				}
				bool flag5 = num == 0;
				if (flag5)
				{
					this.HandleDead(buildingID, ref buildingData, ref behaviour, citizenCount);
					return;
				}
				else
				{
					// num3 walks the gate's unit chain and is not reset between citizens, so each
					// search resumes at the unit that took the previous body. Once the chain is
					// exhausted, any remaining dead stay in this building.
					uint num2 = buildingData.m_citizenUnits;
					uint num3 = instance2.m_buildings.m_buffer[(int)num].m_citizenUnits;
					int num4 = 0;
					while (num2 != 0U)
					{
						uint nextUnit = instance3.m_units.m_buffer[num2].m_nextUnit;
						for (int i = 0; i < 5; i++)
						{
							uint citizen = instance3.m_units.m_buffer[num2].GetCitizen(i);
							bool flag6 = citizen != 0U && instance3.m_citizens.m_buffer[citizen].Dead;
							if (flag6)
							{
								bool flag7 = instance3.m_citizens.m_buffer[citizen].GetBuildingByLocation() == buildingID;
								if (flag7)
								{
									bool flag8 = num != 0;
									if (flag8)
									{
										int num5 = 0;
										while (num3 != 0U)
										{
											bool flag9 = (instance3.m_units.m_buffer[num3].m_flags & CitizenUnit.Flags.Visit) > CitizenUnit.Flags.None && instance3.m_citizens.m_buffer[citizen].AddToUnit(citizen, ref instance3.m_units.m_buffer[num3]);
											if (flag9)
											{
												break;
											}
											num3 = instance3.m_units.m_buffer[num3].m_nextUnit;
											if (++num5 > 524288)
											{
												CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
												break;
											}
										}
										bool flag10 = num3 != 0U;
										if (flag10)
										{
											// The slot is cleared only after AddToUnit succeeded.
											// The citizen's instance is released and it becomes a
											// visitor of the gate. If it was a visitor elsewhere,
											// it is first removed from that building's Visit
											// units.
											instance3.m_units.m_buffer[num2].SetCitizen(i, 0U);
											ushort instance4 = instance3.m_citizens.m_buffer[citizen].m_instance;
											bool flag11 = instance4 != 0;
											if (flag11)
											{
												instance3.ReleaseCitizenInstance(instance4);
											}
											instance3.m_citizens.m_buffer[citizen].CurrentLocation = Citizen.Location.Visit;
											ushort visitBuilding = instance3.m_citizens.m_buffer[citizen].m_visitBuilding;
											bool flag12 = visitBuilding != 0 && visitBuilding != buildingID;
											if (flag12)
											{
												instance3.m_citizens.m_buffer[citizen].RemoveFromUnits(citizen, instance2.m_buildings.m_buffer[(int)visitBuilding].m_citizenUnits, CitizenUnit.Flags.Visit);
											}
											instance3.m_citizens.m_buffer[citizen].m_visitBuilding = num;
										}
									}
								}
							}
						}
						num2 = nextUnit;
						if (++num4 > 524288)
						{
							CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
							break;
						}
					}
				}
			}
			// This point is reached when there are no dead, when death care is locked, or after
			// bodies were moved to the gate. In each case the death timer and the Death problem
			// are cleared.
			buildingData.m_deathProblemTimer = 0;
			buildingData.m_problems = Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.Death);
		}

		/// <summary>
		/// Returns the percent of normal operation, starting at 100 and halved or zeroed by
		/// shortages. A building without a gate uses base handling. With a gate it does its own
		/// electricity, heating, water, sewage and flood handling, and passes garbage and mail on
		/// to the gate building.
		/// </summary>
		protected override int HandleCommonConsumption(ushort buildingID, ref Building data, ref Building.Frame frameData, ref int electricityConsumption, ref int heatingConsumption, ref int waterConsumption, ref int sewageAccumulation, ref int garbageAccumulation, ref int mailAccumulation, int maxMail, DistrictPolicies.Services policies)
		{
			int num = 100;
			DistrictManager instance = Singleton<DistrictManager>.instance;
			BuildingManager instance2 = Singleton<BuildingManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			ushort num2 = 0;
			bool flag2 = park != 0;
			if (flag2)
			{
				num2 = instance.m_parks.m_buffer[(int)park].m_randomGate;
				bool flag3 = num2 == 0;
				if (flag3)
				{
					num2 = instance.m_parks.m_buffer[(int)park].m_mainGate;
				}
			}
			// Nature recycle cuts nature reserve garbage to 80 percent with random rounding and
			// charges 62 or 63 policy cost. It runs before the gate check, so the reduced garbage
			// also reaches the base path.
			DistrictPolicies.Park parkPolicies = instance.m_parks.m_buffer[(int)park].m_parkPolicies;
			bool flag4 = (parkPolicies & DistrictPolicies.Park.NatureRecycle) > DistrictPolicies.Park.None && this.m_parkType == DistrictPark.ParkType.NatureReserve;
			if (flag4)
			{
				instance.m_parks.m_buffer[(int)park].m_parkPoliciesEffect |= DistrictPolicies.Park.NatureRecycle;
				garbageAccumulation = (garbageAccumulation * 80 + Singleton<SimulationManager>.instance.m_randomizer.Int32(100U)) / 100;
				if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 256U) != 0U)
				{
					Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 63, this.m_info.m_class);
				}
				else
				{
					Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 62, this.m_info.m_class);
				}
			}
			bool flag5 = num2 == 0;
			int result;
			if (flag5)
			{
				result = base.HandleCommonConsumption(buildingID, ref data, ref frameData, ref electricityConsumption, ref heatingConsumption, ref waterConsumption, ref sewageAccumulation, ref garbageAccumulation, ref mailAccumulation, maxMail, policies);
			}
			else
			{
				// The problems this method manages start cleared and are added back below; all
				// other problems are kept. flag6 records whether electricity was failing before,
				// so colours can be refreshed when that changes.
				Notification.Problem problem = Notification.RemoveProblems(data.m_problems, Notification.Problem.Electricity | Notification.Problem.Water | Notification.Problem.Sewage | Notification.Problem.Flood | Notification.Problem.Heating);
				bool flag6 = data.m_electricityProblemTimer > 0;
				bool flag7 = false;
				bool flag8 = false;
				int num3 = 0;
				int num4 = 0;
				int num5 = 0;
				int num6 = 0;
				bool flag9 = electricityConsumption != 0;
				if (flag9)
				{
					// Heating demand scales with how far the temperature is below 20, at 8 percent
					// per degree, clamped to 0..400. E.g. 10 degrees gives 80, so heating 50
					// becomes (4000 + random 0..99) / 100 = 40.
					int num7 = Mathf.RoundToInt((20f - Singleton<WeatherManager>.instance.SampleTemperature(data.m_position, false)) * 8f);
					num7 = Mathf.Clamp(num7, 0, 400);
					int num8 = heatingConsumption;
					heatingConsumption = (num8 * num7 + Singleton<SimulationManager>.instance.m_randomizer.Int32(100U)) / 100;
					bool flag10 = (policies & DistrictPolicies.Services.PowerSaving) > DistrictPolicies.Services.None;
					if (flag10)
					{
						electricityConsumption = Mathf.Max(1, electricityConsumption * 90 / 100);
						Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 32, this.m_info.m_class);
					}
					bool flag11 = false;
					// Buffers aim at two steps of demand. Heating is fetched only when the buffer
					// is below that and OnlyElectricity is off.
					int num9 = heatingConsumption * 2 - (int)data.m_heatingBuffer;
					bool flag12 = num9 > 0 && (policies & DistrictPolicies.Services.OnlyElectricity) == DistrictPolicies.Services.None;
					if (flag12)
					{
						int num10 = Singleton<WaterManager>.instance.TryFetchHeating(data.m_position, heatingConsumption, num9, out flag11);
						data.m_heatingBuffer += (ushort)num10;
					}
					// On a heating shortfall under NoElectricity, the heating timer counts up:
					// output halves from 3 steps and stops from 65. Otherwise the gap is covered
					// by extra electricity, and a heating problem shows only if the fetch reported
					// one.
					bool flag13 = (int)data.m_heatingBuffer < heatingConsumption;
					if (flag13)
					{
						bool flag14 = (policies & DistrictPolicies.Services.NoElectricity) > DistrictPolicies.Services.None;
						if (flag14)
						{
							flag8 = true;
							data.m_heatingProblemTimer = (byte)Mathf.Min(255, (int)(data.m_heatingProblemTimer + 1));
							bool flag15 = (int)data.m_heatingProblemTimer >= 65;
							if (flag15)
							{
								num = 0;
								problem = Notification.AddProblems(problem, Notification.Problem.Heating | Notification.Problem.MajorProblem);
							}
							else
							{
								bool flag16 = (int)data.m_heatingProblemTimer >= 3;
								if (flag16)
								{
									num /= 2;
									problem = Notification.AddProblems(problem, Notification.Problem.Heating);
								}
							}
						}
						else
						{
							// The extra electricity is proportional to the missing share. E.g.
							// factor 80, demand 40 and buffer 20 give (130 × 20 + 39) / 40 = 65
							// percent of the unscaled heating added to electricity.
							num7 = ((num7 + 50) * (heatingConsumption - (int)data.m_heatingBuffer) + heatingConsumption - 1) / heatingConsumption;
							electricityConsumption += (num8 * num7 + Singleton<SimulationManager>.instance.m_randomizer.Int32(100U)) / 100;
							bool flag17 = flag11;
							if (flag17)
							{
								flag8 = true;
								data.m_heatingProblemTimer = (byte)Mathf.Min(255, (int)(data.m_heatingProblemTimer + 1));
								bool flag18 = (int)data.m_heatingProblemTimer >= 3;
								if (flag18)
								{
									problem = Notification.AddProblems(problem, Notification.Problem.Heating);
								}
							}
						}
						num4 = (int)data.m_heatingBuffer;
						data.m_heatingBuffer = 0;
					}
					else
					{
						num4 = heatingConsumption;
						data.m_heatingBuffer -= (ushort)heatingConsumption;
					}
					int num13;
					int num12;
					// Stockpiling buildings fetch up to their stockpile target plus two steps. A
					// fetch short of both wanted amounts raises the problem at once and lifts the
					// timer to 64, one step below the major threshold.
					bool flag19 = this.CanStockpileElectricity(buildingID, ref data, out num13, out num12);
					if (flag19)
					{
						num9 = num13 + electricityConsumption * 2 - (int)data.m_electricityBuffer;
						bool flag20 = num9 > 0;
						if (flag20)
						{
							int num14 = electricityConsumption;
							bool flag21 = (int)data.m_electricityBuffer < num13;
							if (flag21)
							{
								num14 += Mathf.Min(num12, num13 - (int)data.m_electricityBuffer);
							}
							int num11 = Singleton<ElectricityManager>.instance.TryFetchElectricity(data.m_position, num14, num9);
							data.m_electricityBuffer += (ushort)num11;
							bool flag22 = num11 < num9 && num11 < num14;
							if (flag22)
							{
								flag7 = true;
								problem = Notification.AddProblems(problem, Notification.Problem.Electricity);
								bool flag23 = (int)data.m_electricityProblemTimer < 64;
								if (flag23)
								{
									data.m_electricityProblemTimer = 64;
								}
							}
						}
					}
					else
					{
						num9 = electricityConsumption * 2 - (int)data.m_electricityBuffer;
						bool flag24 = num9 > 0;
						if (flag24)
						{
							int num15 = Singleton<ElectricityManager>.instance.TryFetchElectricity(data.m_position, electricityConsumption, num9);
							data.m_electricityBuffer += (ushort)num15;
						}
					}
					// On an electricity shortfall the timer rises by one, up to 255: output halves
					// from 3 and drops to zero with a major problem from 65. The buffer is emptied
					// and what was used is recorded. The guide message depends on entry 0's
					// capacity against its consumption.
					bool flag25 = (int)data.m_electricityBuffer < electricityConsumption;
					if (flag25)
					{
						flag7 = true;
						data.m_electricityProblemTimer = (byte)Mathf.Min(255, (int)(data.m_electricityProblemTimer + 1));
						bool flag26 = (int)data.m_electricityProblemTimer >= 65;
						if (flag26)
						{
							num = 0;
							problem = Notification.AddProblems(problem, Notification.Problem.Electricity | Notification.Problem.MajorProblem);
						}
						else
						{
							bool flag27 = (int)data.m_electricityProblemTimer >= 3;
							if (flag27)
							{
								num /= 2;
								problem = Notification.AddProblems(problem, Notification.Problem.Electricity);
							}
						}
						num3 = (int)data.m_electricityBuffer;
						data.m_electricityBuffer = 0;
						bool flag28 = Singleton<UnlockManager>.instance.Unlocked(ItemClass.Service.Electricity);
						if (flag28)
						{
							GuideController properties = Singleton<GuideManager>.instance.m_properties;
							bool flag29 = properties != null;
							if (flag29)
							{
								int publicServiceIndex = ItemClass.GetPublicServiceIndex(ItemClass.Service.Electricity);
								int electricityCapacity = instance.m_districts.m_buffer[0].GetElectricityCapacity();
								int electricityConsumption2 = instance.m_districts.m_buffer[0].GetElectricityConsumption();
								bool flag30 = electricityCapacity >= electricityConsumption2;
								if (flag30)
								{
									Singleton<GuideManager>.instance.m_serviceNeeded[publicServiceIndex].Activate(properties.m_serviceNeeded2, ItemClass.Service.Electricity);
								}
								else
								{
									Singleton<GuideManager>.instance.m_serviceNeeded[publicServiceIndex].Activate(properties.m_serviceNeeded, ItemClass.Service.Electricity);
								}
							}
						}
					}
					else
					{
						num3 = electricityConsumption;
						data.m_electricityBuffer -= (ushort)electricityConsumption;
					}
				}
				else
				{
					heatingConsumption = 0;
				}
				// Timers reset when this step had no shortage. Colours update only when the
				// electricity state flipped.
				bool flag31 = !flag7;
				if (flag31)
				{
					data.m_electricityProblemTimer = 0;
				}
				bool flag32 = flag6 != flag7;
				if (flag32)
				{
					Singleton<BuildingManager>.instance.UpdateBuildingColors(buildingID);
				}
				bool flag33 = !flag8;
				if (flag33)
				{
					data.m_heatingProblemTimer = 0;
				}
				bool flag34 = false;
				// num16 is the sewage to dispose of. On a water shortfall it shrinks with the
				// supplied water, e.g. sewage 10, buffer 5 and consumption 10 give 10 × 15 / 20 =
				// 7.
				int num16 = sewageAccumulation;
				bool flag35 = waterConsumption != 0;
				if (flag35)
				{
					// Water saving takes 15 percent off water and sewage, never below 1, at a
					// policy cost of 32.
					bool flag36 = (policies & DistrictPolicies.Services.WaterSaving) > DistrictPolicies.Services.None;
					if (flag36)
					{
						waterConsumption = Mathf.Max(1, waterConsumption * 85 / 100);
						bool flag37 = sewageAccumulation != 0;
						if (flag37)
						{
							sewageAccumulation = Mathf.Max(1, sewageAccumulation * 85 / 100);
						}
						Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 32, this.m_info.m_class);
					}
					int num17;
					int num18;
					bool flag38 = this.CanStockpileWater(buildingID, ref data, out num17, out num18);
					if (flag38)
					{
						int num9 = num17 + waterConsumption * 2 - (int)data.m_waterBuffer;
						bool flag39 = num9 > 0;
						if (flag39)
						{
							int num19 = waterConsumption;
							bool flag40 = (int)data.m_waterBuffer < num17;
							if (flag40)
							{
								num19 += Mathf.Min(num18, num17 - (int)data.m_waterBuffer);
							}
							int num20 = Singleton<WaterManager>.instance.TryFetchWater(data.m_position, num19, num9, ref data.m_waterPollution);
							data.m_waterBuffer += (ushort)num20;
							bool flag41 = num20 < num9 && num20 < num19;
							if (flag41)
							{
								flag34 = true;
								problem = Notification.AddProblems(problem, Notification.Problem.Water);
								bool flag42 = (int)data.m_waterProblemTimer < 64;
								if (flag42)
								{
									data.m_waterProblemTimer = 64;
								}
							}
						}
					}
					else
					{
						int num9 = waterConsumption * 2 - (int)data.m_waterBuffer;
						bool flag43 = num9 > 0;
						if (flag43)
						{
							int num21 = Singleton<WaterManager>.instance.TryFetchWater(data.m_position, waterConsumption, num9, ref data.m_waterPollution);
							data.m_waterBuffer += (ushort)num21;
						}
					}
					// A water shortfall follows the same ladder as electricity: halve from 3
					// steps, zero with a major problem from 65.
					bool flag44 = (int)data.m_waterBuffer < waterConsumption;
					if (flag44)
					{
						flag34 = true;
						data.m_waterProblemTimer = (byte)Mathf.Min(255, (int)(data.m_waterProblemTimer + 1));
						bool flag45 = (int)data.m_waterProblemTimer >= 65;
						if (flag45)
						{
							num = 0;
							problem = Notification.AddProblems(problem, Notification.Problem.Water | Notification.Problem.MajorProblem);
						}
						else
						{
							bool flag46 = (int)data.m_waterProblemTimer >= 3;
							if (flag46)
							{
								num /= 2;
								problem = Notification.AddProblems(problem, Notification.Problem.Water);
							}
						}
						num16 = sewageAccumulation * ((int)data.m_waterBuffer + waterConsumption) / (waterConsumption * 2);
						num5 = (int)data.m_waterBuffer;
						data.m_waterBuffer = 0;
						bool flag47 = Singleton<UnlockManager>.instance.Unlocked(ItemClass.Service.Water);
						if (flag47)
						{
							GuideController properties2 = Singleton<GuideManager>.instance.m_properties;
							bool flag48 = properties2 != null;
							if (flag48)
							{
								int publicServiceIndex2 = ItemClass.GetPublicServiceIndex(ItemClass.Service.Water);
								int waterCapacity = instance.m_districts.m_buffer[0].GetWaterCapacity();
								int waterConsumption2 = instance.m_districts.m_buffer[0].GetWaterConsumption();
								bool flag49 = waterCapacity >= waterConsumption2;
								if (flag49)
								{
									Singleton<GuideManager>.instance.m_serviceNeeded[publicServiceIndex2].Activate(properties2.m_serviceNeeded2, ItemClass.Service.Water);
								}
								else
								{
									Singleton<GuideManager>.instance.m_serviceNeeded[publicServiceIndex2].Activate(properties2.m_serviceNeeded, ItemClass.Service.Water);
								}
							}
						}
					}
					else
					{
						num16 = sewageAccumulation;
						num5 = waterConsumption;
						data.m_waterBuffer -= (ushort)waterConsumption;
					}
				}
				int num22;
				int num23;
				// Sewage uses the water stockpile parameters. If the buffer has less than one step
				// of free space, the water timer drives sewage problems, unless a water problem
				// was already counted, and the buffer is set full. Then as much as allowed is
				// dumped, with short dumps flagged the way short fetches are.
				bool flag50 = this.CanStockpileWater(buildingID, ref data, out num22, out num23);
				if (flag50)
				{
					int num24 = Mathf.Max(0, num22 + num16 * 2 - (int)data.m_sewageBuffer);
					bool flag51 = num24 < num16;
					if (flag51)
					{
						bool flag52 = !flag34 && (data.m_problems & Notification.Problem.Water) == Notification.Problem.None;
						if (flag52)
						{
							flag34 = true;
							data.m_waterProblemTimer = (byte)Mathf.Min(255, (int)(data.m_waterProblemTimer + 1));
							bool flag53 = (int)data.m_waterProblemTimer >= 65;
							if (flag53)
							{
								num = 0;
								problem = Notification.AddProblems(problem, Notification.Problem.Sewage | Notification.Problem.MajorProblem);
							}
							else
							{
								bool flag54 = (int)data.m_waterProblemTimer >= 3;
								if (flag54)
								{
									num /= 2;
									problem = Notification.AddProblems(problem, Notification.Problem.Sewage);
								}
							}
						}
						num6 = num24;
						data.m_sewageBuffer = (ushort)(num22 + num16 * 2);
					}
					else
					{
						num6 = num16;
						data.m_sewageBuffer += (ushort)num16;
					}
					int num25 = num16 + Mathf.Max(num16, num23);
					num24 = Mathf.Min(num25, (int)data.m_sewageBuffer);
					bool flag55 = num24 > 0;
					if (flag55)
					{
						int num26 = Singleton<WaterManager>.instance.TryDumpSewage(data.m_position, num25, num24);
						data.m_sewageBuffer -= (ushort)num26;
						bool flag56 = num26 < num25 && num26 < num24 && !flag34 && (data.m_problems & Notification.Problem.Water) == Notification.Problem.None;
						if (flag56)
						{
							flag34 = true;
							problem = Notification.AddProblems(problem, Notification.Problem.Sewage);
							bool flag57 = (int)data.m_waterProblemTimer < 64;
							if (flag57)
							{
								data.m_waterProblemTimer = 64;
							}
						}
					}
				}
				else
				{
					// Without stockpiling, the same overflow and dump steps run with a two-step
					// buffer, and only when there is sewage.
					bool flag58 = num16 != 0;
					if (flag58)
					{
						int num27 = Mathf.Max(0, num16 * 2 - (int)data.m_sewageBuffer);
						bool flag59 = num27 < num16;
						if (flag59)
						{
							bool flag60 = !flag34 && (data.m_problems & Notification.Problem.Water) == Notification.Problem.None;
							if (flag60)
							{
								flag34 = true;
								data.m_waterProblemTimer = (byte)Mathf.Min(255, (int)(data.m_waterProblemTimer + 1));
								bool flag61 = (int)data.m_waterProblemTimer >= 65;
								if (flag61)
								{
									num = 0;
									problem = Notification.AddProblems(problem, Notification.Problem.Sewage | Notification.Problem.MajorProblem);
								}
								else
								{
									bool flag62 = (int)data.m_waterProblemTimer >= 3;
									if (flag62)
									{
										num /= 2;
										problem = Notification.AddProblems(problem, Notification.Problem.Sewage);
									}
								}
							}
							num6 = num27;
							data.m_sewageBuffer = (ushort)(num16 * 2);
						}
						else
						{
							num6 = num16;
							data.m_sewageBuffer += (ushort)num16;
						}
						num27 = Mathf.Min(num16 * 2, (int)data.m_sewageBuffer);
						bool flag63 = num27 > 0;
						if (flag63)
						{
							int num28 = Singleton<WaterManager>.instance.TryDumpSewage(data.m_position, num16 * 2, num27);
							data.m_sewageBuffer -= (ushort)num28;
						}
					}
				}
				bool flag64 = !flag34;
				if (flag64)
				{
					data.m_waterProblemTimer = 0;
				}
				// Garbage fills the building's buffer, halving output when it saturates at 65535.
				// As much as fits is then moved into the gate building's garbage buffer.
				bool flag65 = garbageAccumulation != 0;
				if (flag65)
				{
					int num29 = 65535 - (int)data.m_garbageBuffer;
					bool flag66 = num29 <= garbageAccumulation;
					if (flag66)
					{
						num /= 2;
						data.m_garbageBuffer = ushort.MaxValue;
					}
					else
					{
						data.m_garbageBuffer += (ushort)garbageAccumulation;
					}
				}
				bool flag67 = garbageAccumulation != 0;
				if (flag67)
				{
					ushort num30 = (ushort)Mathf.Min((int)data.m_garbageBuffer, 65535 - (int)instance2.m_buildings.m_buffer[(int)num2].m_garbageBuffer);
					instance2.m_buildings.m_buffer[(int)num2].m_garbageBuffer += num30;
					data.m_garbageBuffer -= num30;
				}
				// Mail is divided by four with random rounding, e.g. 10 becomes 2 or 3, and stored
				// up to maxMail. Up to twice that amount then moves to the gate while the gate
				// holds less than 2000.
				mailAccumulation = (mailAccumulation + Singleton<SimulationManager>.instance.m_randomizer.Int32(4U)) >> 2;
				bool flag68 = mailAccumulation != 0;
				if (flag68)
				{
					int num31 = Mathf.Min(maxMail, 65535) - (int)data.m_mailBuffer;
					bool flag69 = num31 <= mailAccumulation;
					if (flag69)
					{
						data.m_mailBuffer = (ushort)Mathf.Min(maxMail, 65535);
					}
					else
					{
						data.m_mailBuffer += (ushort)mailAccumulation;
					}
				}
				bool flag70 = mailAccumulation != 0;
				if (flag70)
				{
					ushort num32 = (ushort)Mathf.Min(mailAccumulation << 1, Mathf.Max(0, Mathf.Min((int)data.m_mailBuffer, 2000 - (int)instance2.m_buildings.m_buffer[(int)num2].m_mailBuffer)));
					instance2.m_buildings.m_buffer[(int)num2].m_mailBuffer += num32;
					data.m_mailBuffer -= num32;
				}
				bool num33;
				// Water above the base starts or joins a flood and marks the building flooded.
				// When num33 is set, only water at least max(4, collision height) above the base
				// counts. Deep water collapses the building; shallower water on a building without
				// num33 requests pumping and cuts output.
				bool flag71 = this.CanSufferFromFlood(out num33);
				if (flag71)
				{
					float num34 = Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(data.m_position));
					bool flag72 = num34 > data.m_position.y;
					if (flag72)
					{
						bool flag73 = num34 > data.m_position.y + Mathf.Max(4f, this.m_info.m_collisionHeight);
						if (!num33 || flag73)
						{
							bool flag74 = (data.m_flags & Building.Flags.Flooded) == Building.Flags.None && data.m_fireIntensity == 0;
							if (flag74)
							{
								DisasterManager instance3 = Singleton<DisasterManager>.instance;
								ushort num35 = instance3.FindDisaster<FloodBaseAI>(data.m_position);
								bool flag75 = num35 == 0;
								if (flag75)
								{
									// If no flood is nearby, a generic flood of intensity 10 is
									// created at the building and started. The building then joins
									// the flood's instance group and the flood is activated.
									// Significant floods are detected and followed.
									DisasterInfo disasterInfo = DisasterManager.FindDisasterInfo<GenericFloodAI>();
									bool flag76 = disasterInfo != null && instance3.CreateDisaster(out num35, disasterInfo);
									if (flag76)
									{
										instance3.m_disasters.m_buffer[(int)num35].m_intensity = 10;
										instance3.m_disasters.m_buffer[(int)num35].m_targetPosition = data.m_position;
										disasterInfo.m_disasterAI.StartNow(num35, ref instance3.m_disasters.m_buffer[(int)num35]);
									}
								}
								bool flag77 = num35 != 0;
								if (flag77)
								{
									InstanceID instanceID = default(InstanceID);
									InstanceID srcID = default(InstanceID);
									instanceID.Disaster = num35;
									srcID.Building = buildingID;
									Singleton<InstanceManager>.instance.CopyGroup(instanceID, srcID);
									DisasterInfo info = instance3.m_disasters.m_buffer[(int)num35].Info;
									info.m_disasterAI.ActivateNow(num35, ref instance3.m_disasters.m_buffer[(int)num35]);
									bool flag78 = (instance3.m_disasters.m_buffer[(int)num35].m_flags & DisasterData.Flags.Significant) > DisasterData.Flags.None;
									if (flag78)
									{
										instance3.DetectDisaster(num35, false);
										instance3.FollowDisaster(num35);
									}
								}
								data.m_flags |= Building.Flags.Flooded;
							}
						}
						bool flag79 = flag73;
						if (flag79)
						{
							// Each deep-water step lowers construction state by 1088 divided by
							// the collapse time and raises the owning disaster's collapse count.
							// The group link is dropped once the state reaches 0. The building is
							// collapsed, emptied and deactivated along with every sub-building in
							// its chain.
							frameData.m_constructState = (byte)Mathf.Max(0, (int)frameData.m_constructState - 1088 / this.GetCollapseTime());
							data.SetFrameData(Singleton<SimulationManager>.instance.m_currentFrameIndex, frameData);
							InstanceID instanceID2 = default(InstanceID);
							instanceID2.Building = buildingID;
							InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(instanceID2);
							bool flag80 = group != null;
							if (flag80)
							{
								ushort disaster = group.m_ownerInstance.Disaster;
								bool flag81 = disaster != 0;
								if (flag81)
								{
									Singleton<DisasterManager>.instance.m_disasters.m_buffer[(int)disaster].m_collapsedCount += 1;
								}
							}
							bool flag82 = frameData.m_constructState == 0;
							if (flag82)
							{
								Singleton<InstanceManager>.instance.SetGroup(instanceID2, null);
							}
							data.m_levelUpProgress = 0;
							data.m_fireIntensity = 0;
							data.m_garbageBuffer = 0;
							data.m_flags |= Building.Flags.Collapsed;
							num = 0;
							this.RemovePeople(buildingID, ref data, 90);
							this.BuildingDeactivated(buildingID, ref data);
							bool flag83 = this.m_info.m_hasParkingSpaces != VehicleInfo.VehicleType.None;
							if (flag83)
							{
								Singleton<BuildingManager>.instance.UpdateParkingSpaces(buildingID, ref data);
							}
							Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
							Singleton<BuildingManager>.instance.UpdateBuildingColors(buildingID);
							GuideController properties3 = Singleton<GuideManager>.instance.m_properties;
							bool flag84 = properties3 != null;
							if (flag84)
							{
								Singleton<BuildingManager>.instance.m_buildingFlooded.Deactivate(buildingID, false);
								Singleton<BuildingManager>.instance.m_buildingFlooded2.Deactivate(buildingID, false);
							}
							bool flag85 = data.m_subBuilding != 0 && data.m_parentBuilding == 0;
							if (flag85)
							{
								int num36 = 0;
								ushort subBuilding = data.m_subBuilding;
								while (subBuilding != 0)
								{
									BuildingInfo info2 = Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)subBuilding].Info;
									info2.m_buildingAI.CollapseBuilding(subBuilding, ref Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)subBuilding], group, false, false, 0);
									subBuilding = (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)subBuilding].m_subBuilding);
									if (++num36 > 49152)
									{
										CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
										break;
									}
								}
							}
						}
						else
						{
							bool flag86 = !num33;
							if (flag86)
							{
								bool flag87 = (data.m_flags & Building.Flags.RoadAccessFailed) == Building.Flags.None;
								if (flag87)
								{
									int num37 = 0;
									int num38 = 0;
									int num39 = 0;
									int num40 = 0;
									// A flood water request is offered only with working road
									// access and no vehicle already coming. Water more than 1 unit
									// above the base stops output; shallower water halves it.
									this.CalculateGuestVehicles(buildingID, ref data, TransferManager.TransferReason.FloodWater, ref num37, ref num38, ref num39, ref num40);
									bool flag88 = num37 == 0;
									if (flag88)
									{
										TransferManager.TransferOffer transferOffer = default(TransferManager.TransferOffer);
										transferOffer.Priority = 5;
										transferOffer.Building = buildingID;
										transferOffer.Position = data.m_position;
										transferOffer.Amount = 1;
										Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.FloodWater, transferOffer);
									}
								}
								bool flag89 = num34 > data.m_position.y + 1f;
								if (flag89)
								{
									num = 0;
									problem = Notification.AddProblems(problem, Notification.Problem.Flood | Notification.Problem.MajorProblem);
								}
								else
								{
									num /= 2;
									problem = Notification.AddProblems(problem, Notification.Problem.Flood);
								}
								GuideController properties4 = Singleton<GuideManager>.instance.m_properties;
								bool flag90 = properties4 != null;
								if (flag90)
								{
									bool flag91 = Singleton<LoadingManager>.instance.SupportsExpansion(Expansion.NaturalDisasters) && Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.WaterPumping);
									if (flag91)
									{
										Singleton<BuildingManager>.instance.m_buildingFlooded2.Activate(properties4.m_buildingFlooded2, buildingID);
									}
									else
									{
										Singleton<BuildingManager>.instance.m_buildingFlooded.Activate(properties4.m_buildingFlooded, buildingID);
									}
								}
							}
						}
					}
					else
					{
						// Once the water has receded, the instance group is cleared. The mask
						// keeps only the listed flags, so Flooded, which is not among them, is
						// cleared.
						bool flag92 = (data.m_flags & Building.Flags.Flooded) > Building.Flags.None;
						if (flag92)
						{
							InstanceID instanceID3 = default(InstanceID);
							instanceID3.Building = buildingID;
							Singleton<InstanceManager>.instance.SetGroup(instanceID3, null);
							data.m_flags &= (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Original | Building.Flags.CustomName | Building.Flags.Untouchable | Building.Flags.FixedHeight | Building.Flags.Incoming | Building.Flags.Outgoing | Building.Flags.CapacityStep1 | Building.Flags.CapacityStep2 | Building.Flags.RateReduced | Building.Flags.HighDensity | Building.Flags.LevelUpEducation | Building.Flags.LevelUpLandValue | Building.Flags.RoadAccessFailed | Building.Flags.Evacuating | Building.Flags.Completed | Building.Flags.Active | Building.Flags.Abandoned | Building.Flags.Demolishing | Building.Flags.ZonesUpdated | Building.Flags.Downgrading | Building.Flags.Collapsed | Building.Flags.Upgrading | Building.Flags.Loading1 | Building.Flags.Loading2 | Building.Flags.SecondaryLoading | Building.Flags.Hidden | Building.Flags.EventActive | Building.Flags.Filling | Building.Flags.Historical);
						}
					}
				}
				// Usage is recorded for the building's district, using the amounts actually
				// supplied this step.
				byte district = instance.GetDistrict(data.m_position);
				instance.m_districts.m_buffer[(int)district].AddUsageData(num3, num4, num5, num6);
				data.m_problems = problem;
				result = num;
			}
			return result;
		}

		/// <summary>
		/// With a gate, crime is raised 25 percent at night, adjusted by a running event,
		/// randomised below that value, and dropped while police is locked. The building's buffer
		/// is capped at 100 per citizen, then drained into the gate's crime buffer as far as it has
		/// room below 65535.
		/// </summary>
		protected override void HandleCrime(ushort buildingID, ref Building data, int crimeAccumulation, int citizenCount)
		{
			DistrictManager instance = Singleton<DistrictManager>.instance;
			BuildingManager instance2 = Singleton<BuildingManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			ushort num = 0;
			bool flag2 = park != 0;
			if (flag2)
			{
				num = instance.m_parks.m_buffer[(int)park].m_randomGate;
				bool flag3 = num == 0;
				if (flag3)
				{
					num = instance.m_parks.m_buffer[(int)park].m_mainGate;
				}
			}
			bool flag4 = num == 0;
			if (flag4)
			{
				base.HandleCrime(buildingID, ref data, crimeAccumulation, citizenCount);
			}
			else
			{
				bool flag5 = crimeAccumulation != 0;
				if (flag5)
				{
					bool isNightTime = Singleton<SimulationManager>.instance.m_isNightTime;
					if (isNightTime)
					{
						crimeAccumulation = crimeAccumulation * 5 >> 2;
					}
					bool flag6 = data.m_eventIndex > 0;
					if (flag6)
					{
						EventManager instance3 = Singleton<EventManager>.instance;
						EventInfo info = instance3.m_events.m_buffer[(int)data.m_eventIndex].Info;
						crimeAccumulation = info.m_eventAI.GetCrimeAccumulation(data.m_eventIndex, ref instance3.m_events.m_buffer[(int)data.m_eventIndex], crimeAccumulation);
					}
					crimeAccumulation = (int)Singleton<SimulationManager>.instance.m_randomizer.Int32((uint)crimeAccumulation);
					bool flag7 = !Singleton<UnlockManager>.instance.Unlocked(ItemClass.Service.PoliceDepartment);
					if (flag7)
					{
						crimeAccumulation = 0;
					}
				}
				data.m_crimeBuffer = (ushort)Mathf.Min(citizenCount * 100, (int)data.m_crimeBuffer + crimeAccumulation);
				ushort num2 = (ushort)Mathf.Min((int)data.m_crimeBuffer, 65535 - (int)instance2.m_buildings.m_buffer[(int)num].m_crimeBuffer);
				instance2.m_buildings.m_buffer[(int)num].m_crimeBuffer += num2;
				data.m_crimeBuffer -= num2;
			}
		}

		/// <summary>
		/// Fire is possible only with the natural disasters expansion and the helicopter priority
		/// policy unlocked, and only for prefabs with a hazard. The live hazard is reported only
		/// while the building is active, and fire size is always 255.
		/// </summary>
		public override bool GetFireParameters(ushort buildingID, ref Building buildingData, out int fireHazard, out int fireSize, out int fireTolerance)
		{
			bool flag = Singleton<LoadingManager>.instance.SupportsExpansion(Expansion.NaturalDisasters) && Singleton<UnlockManager>.instance.Unlocked(DistrictPolicies.Policies.HelicopterPriority);
			int num;
			if ((buildingData.m_flags & Building.Flags.Active) != Building.Flags.None && flag)
			{
				num = (int)buildingData.m_fireHazard;
			}
			else
			{
				num = 0;
			}
			fireHazard = num;
			fireSize = 255;
			fireTolerance = this.m_fireTolerance;
			return this.m_fireHazard != 0 && flag;
		}

		/// <summary>
		/// Animals use their defined places when CalculateAnimalPosition succeeds. Otherwise they
		/// spawn at a random local point within ±Width×30 by ±Length×30 in steps of 0.1, e.g. Width
		/// 4 gives up to ±120. They face a random whole-degree direction, converted to radians,
		/// with the target one unit away.
		/// </summary>
		public override void CalculateSpawnPosition(ushort buildingID, ref Building data, ref Randomizer randomizer, CitizenInfo info, out Vector3 position, out Vector3 target)
		{
			bool flag = info.m_citizenAI.IsAnimal();
			if (flag)
			{
				Vector2 vector;
				CitizenInstance.Flags flags;
				bool flag2 = this.CalculateAnimalPosition(buildingID, ref data, ref randomizer, info, out position, out target, out vector, out flags);
				if (flag2)
				{
					return;
				}
				int num = (int)data.Width * 300;
				int num2 = (int)data.Length * 300;
				position.x = (float)randomizer.Int32(-num, num) * 0.1f;
				position.y = 0f;
				position.z = (float)randomizer.Int32(-num2, num2) * 0.1f;
				position = data.CalculatePosition(position);
				float num3 = (float)randomizer.Int32(360U) * 0.017453292f;
				target = position;
				target.x += Mathf.Cos(num3);
				target.z += Mathf.Sin(num3);
			}
			else
			{
				base.CalculateSpawnPosition(buildingID, ref data, ref randomizer, info, out position, out target);
			}
		}

		/// <summary>
		/// An animal without a defined place picks a random local point raised above the roof by 0
		/// to 99.9 units and hangs around there.
		/// </summary>
		public override void CalculateUnspawnPosition(ushort buildingID, ref Building data, ref Randomizer randomizer, CitizenInfo info, ushort ignoreInstance, out Vector3 position, out Vector3 target, out Vector2 direction, out CitizenInstance.Flags specialFlags)
		{
			bool flag = info.m_citizenAI.IsAnimal();
			if (flag)
			{
				bool flag2 = this.CalculateAnimalPosition(buildingID, ref data, ref randomizer, info, out position, out target, out direction, out specialFlags);
				if (flag2)
				{
					return;
				}
				int num = (int)data.Width * 300;
				int num2 = (int)data.Length * 300;
				position.x = (float)randomizer.Int32(-num, num) * 0.1f;
				position.y = this.m_info.m_size.y + (float)randomizer.Int32(1000U) * 0.1f;
				position.z = (float)randomizer.Int32(-num2, num2) * 0.1f;
				position = data.CalculatePosition(position);
				target = position;
				direction = Vector2.zero;
				specialFlags = CitizenInstance.Flags.HangAround;
			}
			else
			{
				// Beautification citizens start at a random enter door and try each door once,
				// wrapping back to 0. A door qualifies if it is hang-around, passes a probability
				// test seeded by building and prop index, and the lot is long enough. The seed
				// makes the same doors qualify every time.
				bool flag3 = info.m_class.m_service == ItemClass.Service.Beautification;
				if (flag3)
				{
					float num3 = Building.CalculateLocalMeshOffset(this.m_info, (int)data.Length);
					bool flag4 = this.m_info.m_enterDoors != null && this.m_info.m_enterDoors.Length != 0;
					if (flag4)
					{
						int num4 = randomizer.Int32((uint)this.m_info.m_enterDoors.Length);
						for (int i = 0; i < this.m_info.m_enterDoors.Length; i++)
						{
							BuildingInfo.Prop prop = this.m_info.m_enterDoors[num4];
							bool flag5 = (prop.m_finalProp.m_doorType & PropInfo.DoorType.HangAround) == PropInfo.DoorType.HangAround;
							if (flag5)
							{
								Randomizer randomizer2 = new Randomizer((int)buildingID << 6 | prop.m_index);
								bool flag6 = randomizer2.Int32(100U) < prop.m_probability && (int)data.Length >= prop.m_requiredLength;
								if (flag6)
								{
									Vector3 position2 = prop.m_position;
									position2.z = num3 - position2.z;
									// The point is scattered within the prop's half width minus
									// the citizen radius. The square root of the random fraction
									// spreads points evenly over the disc, and 0..999 times
									// 2π/1000 gives the angle.
									float num5 = (float)prop.m_finalProp.m_generatedInfo.m_size.x * 0.5f - info.m_radius;
									bool flag7 = num5 >= 0.1f;
									if (flag7)
									{
										num5 *= Mathf.Sqrt((float)randomizer.Int32(1000U) * 0.001f);
										float num6 = (float)randomizer.Int32(1000U) * 0.0062831854f;
										position2.x += Mathf.Cos(num6) * num5;
										position2.z += Mathf.Sin(num6) * num5;
									}
									position = data.CalculatePosition(position2);
									direction = Vector2.zero;
									bool flag8 = data.m_eventIndex > 0;
									if (flag8)
									{
										EventManager instance = Singleton<EventManager>.instance;
										EventInfo info2 = instance.m_events.m_buffer[(int)data.m_eventIndex].Info;
										specialFlags = info2.m_eventAI.GetHangAroundFlags(data.m_eventIndex, ref instance.m_events.m_buffer[(int)data.m_eventIndex], buildingID, ref position, ref direction);
									}
									else
									{
										specialFlags = CitizenInstance.Flags.HangAround;
									}
									// Height follows the terrain unless the prop has a fixed
									// height. Fixed-height props on height-mapped prefabs add
									// their own y to the terrain height.
									bool flag9 = !prop.m_fixedHeight;
									if (flag9)
									{
										position.y = Singleton<TerrainManager>.instance.SampleDetailHeight(position);
									}
									else
									{
										bool requireHeightMap = this.m_info.m_requireHeightMap;
										if (requireHeightMap)
										{
											position.y = Singleton<TerrainManager>.instance.SampleDetailHeight(position) + position2.y;
										}
									}
									bool hasPedestrianPaths = this.m_info.m_hasPedestrianPaths;
									if (hasPedestrianPaths)
									{
										target = position;
									}
									else
									{
										target = data.CalculateSidewalkPosition(position2.x, 0f);
									}
									return;
								}
							}
							num4++;
							bool flag10 = num4 == this.m_info.m_enterDoors.Length;
							if (flag10)
							{
								num4 = 0;
							}
						}
					}
					// If no door qualifies, the citizen stands at the centre of the front edge, at
					// terrain height, with no special flags.
					Vector3 localPosition = new Vector3(0f, 0f, num3);
					position = data.CalculatePosition(localPosition);
					position.y = Singleton<TerrainManager>.instance.SampleDetailHeight(position);
					direction = Vector2.zero;
					specialFlags = CitizenInstance.Flags.None;
					bool hasPedestrianPaths2 = this.m_info.m_hasPedestrianPaths;
					if (hasPedestrianPaths2)
					{
						target = position;
					}
					else
					{
						target = data.CalculateSidewalkPosition(localPosition.x, 0f);
					}
				}
				else
				{
					base.CalculateUnspawnPosition(buildingID, ref data, ref randomizer, info, ignoreInstance, out position, out target, out direction, out specialFlags);
				}
			}
		}

		/// <summary>
		/// Corner zoning shifts the probe point sideways by half the lot width, at 4 units per
		/// cell. Collapsed buildings and buildings that need no access never show a problem.
		/// Missing access becomes RoadNotConnected outside park areas and PathNotConnected inside
		/// them, and the other problem is removed. Notifications update only when something
		/// changed.
		/// </summary>
		public override void CheckRoadAccess(ushort buildingID, ref Building data)
		{
			bool flag = true;
			bool flag2 = (data.m_flags & Building.Flags.Collapsed) == Building.Flags.None && this.RequireRoadAccess();
			if (flag2)
			{
				Vector3 position;
				if (this.m_info.m_zoningMode == BuildingInfo.ZoningMode.CornerLeft)
				{
					position = data.CalculateSidewalkPosition((float)data.Width * 4f, 4f);
				}
				else
				{
					bool flag3 = this.m_info.m_zoningMode == BuildingInfo.ZoningMode.CornerRight;
					if (flag3)
					{
						position = data.CalculateSidewalkPosition((float)data.Width * -4f, 4f);
					}
					else
					{
						position = data.CalculateSidewalkPosition(0f, 4f);
					}
				}
				bool flag4 = this.FindRoadAccess(buildingID, ref data, position);
				if (flag4)
				{
					flag = false;
				}
			}
			else
			{
				flag = false;
			}
			Notification.Problem problem = data.m_problems;
			bool flag5 = flag;
			if (flag5)
			{
				bool flag6 = Singleton<DistrictManager>.instance.GetPark(data.m_position) == 0;
				if (flag6)
				{
					data.m_problems = Notification.AddProblems(Notification.RemoveProblems(data.m_problems, Notification.Problem.PathNotConnected), Notification.Problem.RoadNotConnected);
				}
				else
				{
					data.m_problems = Notification.AddProblems(Notification.RemoveProblems(data.m_problems, Notification.Problem.RoadNotConnected), Notification.Problem.PathNotConnected);
				}
			}
			else
			{
				data.m_problems = Notification.RemoveProblems(data.m_problems, Notification.Problem.RoadNotConnected | Notification.Problem.PathNotConnected);
			}
			bool flag7 = data.m_problems != problem;
			if (flag7)
			{
				Singleton<BuildingManager>.instance.UpdateNotifications(buildingID, problem, data.m_problems);
			}
		}

		/// <summary>
		/// Without a park gate the base search runs. With one, a building that has pedestrian paths
		/// is connected when any of its own nodes has a lane or any segment that is not
		/// Untouchable. Other buildings need an above-ground road or beautification segment with
		/// pedestrian lanes whose closest pedestrian lane point lies within 20 units of the probe.
		/// </summary>
		protected override bool FindRoadAccess(ushort buildingID, ref Building data, Vector3 position)
		{
			DistrictManager instance = Singleton<DistrictManager>.instance;
			byte park = instance.GetPark(data.m_position);
			bool flag = park != 0 && !instance.m_parks.m_buffer[(int)park].IsPark;
			if (flag)
			{
				park = 0;
			}
			ushort num = 0;
			bool flag2 = park != 0;
			if (flag2)
			{
				num = instance.m_parks.m_buffer[(int)park].m_randomGate;
				bool flag3 = num == 0;
				if (flag3)
				{
					num = instance.m_parks.m_buffer[(int)park].m_mainGate;
				}
			}
			bool flag4 = num == 0;
			bool result;
			if (flag4)
			{
				result = base.FindRoadAccess(buildingID, ref data, position);
			}
			else
			{
				NetManager instance2 = Singleton<NetManager>.instance;
				bool hasPedestrianPaths = this.m_info.m_hasPedestrianPaths;
				if (hasPedestrianPaths)
				{
					ushort num2 = data.m_netNode;
					int num3 = 0;
					while (num2 != 0)
					{
						bool flag5 = instance2.m_nodes.m_buffer[(int)num2].m_lane > 0U;
						if (flag5)
						{
							return true;
						}
						for (int i = 0; i < 8; i++)
						{
							ushort segment = instance2.m_nodes.m_buffer[(int)num2].GetSegment(i);
							bool flag6 = segment != 0 && (instance2.m_segments.m_buffer[(int)segment].m_flags & NetSegment.Flags.Untouchable) == NetSegment.Flags.None;
							if (flag6)
							{
								return true;
							}
						}
						num2 = instance2.m_nodes.m_buffer[(int)num2].m_nextBuildingNode;
						if (++num3 > 32768)
						{
							CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
							break;
						}
					}
					result = false;
				}
				else
				{
					Bounds bounds = new Bounds(position, new Vector3(40f, 40f, 40f));
					// The segment grid has 270 by 270 cells of 64 units, indexed as coord / 64 +
					// 135. The range is widened by one cell and clamped to 0..269, e.g. a probe at
					// x 0 gives bounds -20..20 and cells 133..136.
					int num4 = Mathf.Max((int)((bounds.min.x - 64f) / 64f + 135f), 0);
					int num5 = Mathf.Max((int)((bounds.min.z - 64f) / 64f + 135f), 0);
					int num6 = Mathf.Min((int)((bounds.max.x + 64f) / 64f + 135f), 269);
					int num7 = Mathf.Min((int)((bounds.max.z + 64f) / 64f + 135f), 269);
					for (int j = num5; j <= num7; j++)
					{
						for (int k = num4; k <= num6; k++)
						{
							ushort num8 = instance2.m_segmentGrid[j * 270 + k];
							int num9 = 0;
							while (num8 != 0)
							{
								NetInfo info = instance2.m_segments.m_buffer[(int)num8].Info;
								bool flag7 = info.m_class.m_service == ItemClass.Service.Road || info.m_class.m_service == ItemClass.Service.Beautification;
								if (flag7)
								{
									bool flag8 = !info.m_netAI.IsUnderground() && info.m_hasPedestrianLanes;
									if (flag8)
									{
										ushort startNode = instance2.m_segments.m_buffer[(int)num8].m_startNode;
										ushort endNode = instance2.m_segments.m_buffer[(int)num8].m_endNode;
										Vector3 position2 = instance2.m_nodes.m_buffer[(int)startNode].m_position;
										Vector3 position3 = instance2.m_nodes.m_buffer[(int)endNode].m_position;
										// A negative value means that segment end lies inside the
										// bounds grown by 64 units. Only then are the exact bounds
										// and the lane distance checked.
										float num10 = Mathf.Max(Mathf.Max(bounds.min.x - 64f - position2.x, bounds.min.z - 64f - position2.z), Mathf.Max(position2.x - bounds.max.x - 64f, position2.z - bounds.max.z - 64f));
										float num11 = Mathf.Max(Mathf.Max(bounds.min.x - 64f - position3.x, bounds.min.z - 64f - position3.z), Mathf.Max(position3.x - bounds.max.x - 64f, position3.z - bounds.max.z - 64f));
										bool flag9 = num10 < 0f || num11 < 0f;
										if (flag9)
										{
											bool flag10 = instance2.m_segments.m_buffer[(int)num8].m_bounds.Intersects(bounds);
											if (flag10)
											{
												Vector3 a;
												int num12;
												float num13;
												Vector3 vector;
												int num16;
												float num14;
												bool flag11 = instance2.m_segments.m_buffer[(int)num8].GetClosestLanePosition(position, NetInfo.LaneType.Pedestrian, VehicleInfo.VehicleType.None, VehicleInfo.VehicleType.None, false, out a, out num12, out num13, out vector, out num16, out num14);
												if (flag11)
												{
													float num15 = Vector3.SqrMagnitude(position - a);
													// A squared distance of 400 is 20 units.
													bool flag12 = num15 < 400f;
													if (flag12)
													{
														return true;
													}
												}
											}
										}
									}
								}
								num8 = instance2.m_segments.m_buffer[(int)num8].m_nextGridSegment;
								if (++num9 >= 36864)
								{
									CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
									break;
								}
							}
						}
					}
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// The animal kind comes from a randomizer seeded by the building id, so a building always
		/// asks for the same kind. The instance is given this building as source and target, so
		/// CountAnimals finds it in the target list.
		/// </summary>
		private void CreateAnimal(ushort buildingID, ref Building data)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			Randomizer randomizer = new Randomizer((int)buildingID);
			CitizenInfo groupAnimalInfo = instance.GetGroupAnimalInfo(ref randomizer, ItemClass.Service.Beautification, ItemClass.SubService.None);
			bool flag = groupAnimalInfo != null;
			if (flag)
			{
				ushort num;
				bool flag2 = instance.CreateCitizenInstance(out num, ref Singleton<SimulationManager>.instance.m_randomizer, groupAnimalInfo, 0U);
				if (flag2)
				{
					groupAnimalInfo.m_citizenAI.SetSource(num, ref instance.m_instances.m_buffer[(int)num], buildingID);
					groupAnimalInfo.m_citizenAI.SetTarget(num, ref instance.m_instances.m_buffer[(int)num], buildingID);
				}
			}
		}

		/// <summary>
		/// The next link is read before any release, so the walk can continue after the current
		/// instance is released. Only animal instances are released; the counter stops a looped
		/// list.
		/// </summary>
		private void ReleaseAnimals(ushort buildingID, ref Building data)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			ushort targetCitizens = data.m_targetCitizens;
			int num = 0;
			while (targetCitizens != 0)
			{
				ushort nextTargetInstance = instance.m_instances.m_buffer[(int)targetCitizens].m_nextTargetInstance;
				bool flag = instance.m_instances.m_buffer[(int)targetCitizens].Info.m_citizenAI.IsAnimal();
				if (flag)
				{
					instance.ReleaseCitizenInstance(targetCitizens);
				}
				targetCitizens = nextTargetInstance;
				if (++num > 65536)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
		}

		/// <summary>
		/// Counts animal instances in the target list; non-animal instances there are skipped.
		/// </summary>
		private int CountAnimals(ushort buildingID, ref Building data)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			ushort targetCitizens = data.m_targetCitizens;
			int num = 0;
			int num2 = 0;
			while (targetCitizens != 0)
			{
				ushort nextTargetInstance = instance.m_instances.m_buffer[(int)targetCitizens].m_nextTargetInstance;
				bool flag = instance.m_instances.m_buffer[(int)targetCitizens].Info.m_citizenAI.IsAnimal();
				if (flag)
				{
					num++;
				}
				targetCitizens = nextTargetInstance;
				if (++num2 > 65536)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
			return num;
		}

		/// <summary>
		/// The target is 5 percent of the lot cells plus a random 0..99, in hundredths, seeded by
		/// the building id. E.g. an 8 by 8 lot gives (320 + r) / 100, so 3 or 4, and it is always
		/// the same for a given building.
		/// </summary>
		private int TargetAnimals(ushort buildingID, ref Building data)
		{
			Randomizer randomizer = new Randomizer((int)buildingID);
			return ((int)data.Width * (int)data.Length * 5 + randomizer.Int32(100U)) / 100;
		}

		/// <summary>
		/// Workers are adult male beautification citizens drawn with the simulation randomizer.
		/// They are linked to the building as source and target, like animals.
		/// </summary>
		private void CreateWorker(ushort buildingID, ref Building data)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			CitizenInfo groupCitizenInfo = instance.GetGroupCitizenInfo(ref Singleton<SimulationManager>.instance.m_randomizer, ItemClass.Service.Beautification, Citizen.Gender.Male, Citizen.SubCulture.Generic, Citizen.AgePhase.Adult1);
			bool flag = groupCitizenInfo != null;
			if (flag)
			{
				ushort num;
				bool flag2 = instance.CreateCitizenInstance(out num, ref Singleton<SimulationManager>.instance.m_randomizer, groupCitizenInfo, 0U);
				if (flag2)
				{
					groupCitizenInfo.m_citizenAI.SetSource(num, ref instance.m_instances.m_buffer[(int)num], buildingID);
					groupCitizenInfo.m_citizenAI.SetTarget(num, ref instance.m_instances.m_buffer[(int)num], buildingID);
				}
			}
		}

		/// <summary>
		/// Releases only non-animal beautification instances from the source list, using the same
		/// test as CountWorkers.
		/// </summary>
		private void ReleaseWorkers(ushort buildingID, ref Building data)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			ushort sourceCitizens = data.m_sourceCitizens;
			int num = 0;
			while (sourceCitizens != 0)
			{
				ushort nextSourceInstance = instance.m_instances.m_buffer[(int)sourceCitizens].m_nextSourceInstance;
				CitizenInfo info = instance.m_instances.m_buffer[(int)sourceCitizens].Info;
				bool flag = !info.m_citizenAI.IsAnimal() && info.m_class.m_service == ItemClass.Service.Beautification;
				if (flag)
				{
					instance.ReleaseCitizenInstance(sourceCitizens);
				}
				sourceCitizens = nextSourceInstance;
				if (++num > 65536)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
		}

		private int CountWorkers(ushort buildingID, ref Building data)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			ushort sourceCitizens = data.m_sourceCitizens;
			int num = 0;
			int num2 = 0;
			while (sourceCitizens != 0)
			{
				ushort nextSourceInstance = instance.m_instances.m_buffer[(int)sourceCitizens].m_nextSourceInstance;
				CitizenInfo info = instance.m_instances.m_buffer[(int)sourceCitizens].Info;
				bool flag = !info.m_citizenAI.IsAnimal() && info.m_class.m_service == ItemClass.Service.Beautification;
				if (flag)
				{
					num++;
				}
				sourceCitizens = nextSourceInstance;
				if (++num2 > 65536)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
			return num;
		}

		/// <summary>
		/// Only amusement parks and zoos whose prefab has hang-around doors get workers. Their
		/// number follows the TargetAnimals formula.
		/// </summary>
		private int TargetWorkers(ushort buildingID, ref Building data)
		{
			bool flag = (this.m_info.m_doorMask & PropInfo.DoorType.HangAround) == PropInfo.DoorType.HangAround;
			if (flag)
			{
				bool flag2 = this.m_parkType == DistrictPark.ParkType.AmusementPark || this.m_parkType == DistrictPark.ParkType.Zoo;
				if (flag2)
				{
					Randomizer randomizer = new Randomizer((int)buildingID);
					return ((int)data.Width * (int)data.Length * 5 + randomizer.Int32(100U)) / 100;
				}
			}
			return 0;
		}

		/// <summary>
		/// Water and electricity consumption are shown multiplied by 16. Visitor capacity is the
		/// sum of the three bands, without the 1.5 cap.
		/// </summary>
		public override string GetLocalizedTooltip()
		{
			int num = this.m_visitPlaceCount0 + this.m_visitPlaceCount1 + this.m_visitPlaceCount2;
			string text = LocaleFormatter.FormatGeneric("AIINFO_WATER_CONSUMPTION", new object[]
			{
				this.GetWaterConsumption() * 16
			}) + Environment.NewLine + LocaleFormatter.FormatGeneric("AIINFO_ELECTRICITY_CONSUMPTION", new object[]
			{
				this.GetElectricityConsumption() * 16
			});
			string text2 = LocaleFormatter.FormatGeneric("AIINFO_ENTERTAINMENT_ACCUMULATION", new object[]
			{
				this.m_entertainmentAccumulation
			});
			return TooltipHelper.Append(base.GetLocalizedTooltip(), TooltipHelper.Format(new string[]
			{
				LocaleFormatter.Info1,
				text,
				LocaleFormatter.Info2,
				LocaleFormatter.FormatGeneric("AIINFO_VISITOR_CAPACITY", new object[]
				{
					num
				}),
				LocaleFormatter.Entertainment,
				text2
			}));
		}

		/// <summary>
		/// Tourists are the final share out of 255 applied to last period's visitor count, rounded
		/// up, e.g. share 128 and 100 visitors give 51.
		/// </summary>
		public override string GetLocalizedStats(ushort buildingID, ref Building data)
		{
			int num = (data.m_finalExport * data.m_customBuffer2 + 254) / 255;
			int num2 = (int)data.m_customBuffer2;
			string text = LocaleFormatter.FormatGeneric("AIINFO_VISITORS", new object[]
			{
				num2
			});
			text += Environment.NewLine;
			return text + LocaleFormatter.FormatGeneric("AIINFO_TOURISTS", new object[]
			{
				num
			});
		}

		/// <summary>
		/// Any nonzero visitor band makes road access required, even when the base class would not
		/// require it.
		/// </summary>
		public override bool RequireRoadAccess()
		{
			return base.RequireRoadAccess() || this.m_visitPlaceCount0 != 0 || this.m_visitPlaceCount1 != 0 || this.m_visitPlaceCount2 != 0;
		}
	}
