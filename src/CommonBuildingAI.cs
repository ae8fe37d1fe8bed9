/*
 * Runs the per-step life of a building. SimulationStep raises the construct state until the
 * building is completed, calls SimulationStepActive while it is neither abandoned nor collapsed,
 * and calls HandleFire in every state. Subclasses build their own steps from the protected
 * helpers, which read and write the building's buffers, problem timers and flags, so those values
 * carry over from one step to the next. Utilities are fetched through the managers, collection is
 * requested with TransferManager offers, and fire, deep flood and disasters can end in
 * CollapseBuilding, which empties and deactivates the building. The info view colours, the fire
 * sound and event render settings are chosen here too.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Behaviour shared by all real buildings: construction, utilities (electricity, heating, water,
// sewage), garbage and mail, crime, the dead, fire and collapse, and the citizens inside.
public class CommonBuildingAI : BuildingAI
{
	/// <summary>
	/// Only tested against zero, in GetFireParameters. Zero means the building never burns; the
	/// hazard actually used is the building's own m_fireHazard.
	/// </summary>
	public int m_fireHazard = 1;

	/// <summary>
	/// The chance out of 256, rolled each burning step, that the fire weakens instead of growing.
	/// The default of 20 gives about 8%.
	/// </summary>
	public int m_fireTolerance = 20;

	/// <summary>
	/// Uses the tourism view's active colour: 50 points give the colour halfway between neutral and
	/// active.
	/// </summary>
	public static Color GetAttractivenessColor(int attractiveness)
	{
		InfoProperties properties = Singleton<InfoManager>.instance.m_properties;
		// Full colour from 100 points of attractiveness up.
		return Color.Lerp(properties.m_neutralColor, properties.m_modeProperties[(int)InfoManager.InfoMode.Tourism].m_activeColor, Mathf.Clamp01(attractiveness * 0.01f));
	}

	/// <summary>
	/// A share of 128 gives about half the active colour.
	/// </summary>
	public static Color GetTourismColor(int touristShare)
	{
		InfoProperties properties = Singleton<InfoManager>.instance.m_properties;
		// The share is on a scale of 0 to 255.
		return Color.Lerp(properties.m_neutralColor, properties.m_modeProperties[(int)InfoManager.InfoMode.Tourism].m_activeColor, Mathf.Clamp01(touristShare / 255f));
	}

	/// <summary>
	/// 100 points of noise or more give the full colour, and 25 give a quarter of the way.
	/// </summary>
	public static Color GetNoisePollutionColor(int noiseAccumulation)
	{
		InfoProperties properties = Singleton<InfoManager>.instance.m_properties;
		return Color.Lerp(properties.m_neutralColor, properties.m_modeProperties[(int)InfoManager.InfoMode.NoisePollution].m_activeColor, Mathf.Clamp01(noiseAccumulation * 0.01f));
	}

	/// <summary>
	/// The electricity, water and heating views show the active colour only while the matching
	/// problem timer is 0, so a single short step turns the building to the inactive colour.
	/// Construction sites stay neutral through ShowConsumption.
	/// </summary>
	public override Color GetColor(ushort buildingID, ref Building data, InfoManager.InfoMode infoMode)
	{
		InfoProperties properties = Singleton<InfoManager>.instance.m_properties;
		switch (infoMode)
		{
		case InfoManager.InfoMode.Electricity:
			if (!ShowConsumption(buildingID, ref data))
			{
				return properties.m_neutralColor;
			}
			return (data.m_electricityProblemTimer == 0) ? properties.m_modeProperties[(int)infoMode].m_activeColor : properties.m_modeProperties[(int)infoMode].m_inactiveColor;
		case InfoManager.InfoMode.Water:
			if (!ShowConsumption(buildingID, ref data))
			{
				return properties.m_neutralColor;
			}
			return (data.m_waterProblemTimer == 0) ? properties.m_modeProperties[(int)infoMode].m_activeColor : properties.m_modeProperties[(int)infoMode].m_inactiveColor;
		case InfoManager.InfoMode.Heating:
			if (!ShowConsumption(buildingID, ref data))
			{
				return properties.m_neutralColor;
			}
			return (data.m_heatingProblemTimer == 0) ? properties.m_modeProperties[(int)infoMode].m_activeColor : properties.m_modeProperties[(int)infoMode].m_inactiveColor;
		case InfoManager.InfoMode.Garbage:
			if (!ShowConsumption(buildingID, ref data))
			{
				return properties.m_neutralColor;
			}
			// Fully coloured at 3000 units of waste waiting for pickup.
			return Color.Lerp(properties.m_modeProperties[(int)infoMode].m_targetColor, properties.m_modeProperties[(int)infoMode].m_negativeColor, Mathf.Clamp01(data.m_garbageBuffer / 3000f));
		case InfoManager.InfoMode.CrimeRate:
			if (!ShowConsumption(buildingID, ref data))
			{
				return properties.m_neutralColor;
			}
			// The colour is full at 1000 in the crime buffer, and 500 gives the halfway colour.
			return Color.Lerp(properties.m_modeProperties[(int)infoMode].m_targetColor, properties.m_modeProperties[(int)infoMode].m_negativeColor, Mathf.Clamp01(data.m_crimeBuffer / 1000f));
		case InfoManager.InfoMode.NoisePollution:
		{
			// The noise comes from GetPollutionAccumulation, which takes no building, so every
			// building of this AI gets the same colour, completed or not.
			int ground;
			int noise;
			GetPollutionAccumulation(out ground, out noise);
			return GetNoisePollutionColor(noise);
		}
		case InfoManager.InfoMode.Destruction:
			if ((data.m_flags & Building.Flags.Collapsed) != Building.Flags.None)
			{
				return properties.m_modeProperties[(int)infoMode].m_negativeColor;
			}
			return properties.m_neutralColor;
		}
		// Any other view falls back to BuildingAI's colours.
		return base.GetColor(buildingID, ref data, infoMode);
	}

	// Whether the info views show this building's consumption at all.
	protected virtual bool ShowConsumption(ushort buildingID, ref Building data)
	{
		return (data.m_flags & Building.Flags.Completed) != Building.Flags.None;
	}

	public override void CreateBuilding(ushort buildingID, ref Building data)
	{
		// A new building starts with no fire hazard and no fire.
		base.CreateBuilding(buildingID, ref data);
		data.m_fireHazard = 0;
		data.m_fireIntensity = 0;
	}

	public override void ReleaseBuilding(ushort buildingID, ref Building data)
	{
		// Every citizen is detached first, since a percentage of 100 always passes the roll, and
		// only then is the unit chain freed. The field is zeroed so no freed unit stays linked.
		RemovePeople(buildingID, ref data, 100);
		Singleton<CitizenManager>.instance.ReleaseUnits(data.m_citizenUnits);
		data.m_citizenUnits = 0u;
		base.ReleaseBuilding(buildingID, ref data);
	}

	public override void BuildingDeactivated(ushort buildingID, ref Building data)
	{
		// Withdraws the building's open requests for garbage, mail, police and hearses, so none of
		// them is matched to it any more.
		TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
		offer.Building = buildingID;
		TransferManager transferManager = Singleton<TransferManager>.instance;
		transferManager.RemoveOutgoingOffer(TransferManager.TransferReason.Garbage, offer);
		transferManager.RemoveOutgoingOffer(TransferManager.TransferReason.Mail, offer);
		transferManager.RemoveOutgoingOffer(TransferManager.TransferReason.Crime, offer);
		transferManager.RemoveOutgoingOffer(TransferManager.TransferReason.Dead, offer);
		base.BuildingDeactivated(buildingID, ref data);
	}

	public override void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		base.SimulationStep(buildingID, ref buildingData, ref frameData);
		// Each step adds max(1, 1088 / GetConstructionTime()). With the default of 30 that is 36,
		// so a site starting at 0 reaches 252 after seven steps and completes on the eighth. A
		// construction time above 1088 gives the minimum of 1 per step.
		if ((buildingData.m_flags & Building.Flags.Completed) == Building.Flags.None)
		{
			// Construction: the construct state climbs to 255, then the building is finished.
			int state = frameData.m_constructState + Mathf.Max(1, 1088 / GetConstructionTime());
			if (state >= 255)
			{
				frameData.m_constructState = byte.MaxValue;
				BuildingCompleted(buildingID, ref buildingData);
			}
			else
			{
				frameData.m_constructState = (byte)state;
			}
		}
		else if ((buildingData.m_flags & (Building.Flags.Abandoned | Building.Flags.Collapsed)) == Building.Flags.None)
		{
			SimulationStepActive(buildingID, ref buildingData, ref frameData);
		}
		// HandleFire is called in every state. Whether anything burns depends on GetFireParameters
		// and the current fire intensity.
		HandleFire(buildingID, ref buildingData, ref frameData);
	}

	// Number of simulation steps a building stands as a construction site.
	protected virtual int GetConstructionTime()
	{
		return 30;
	}

	// Number of steps a flooded or burning building takes to fall down.
	protected virtual int GetCollapseTime()
	{
		// Twice the footprint's cell width plus length, kept within 4 to 64. A 4 by 4 building
		// gives 16, so a deep flood takes 1088 / 16 = 68 construct state per step and brings a
		// full 255 down on the fourth step.
		return Mathf.Clamp((m_info.m_cellWidth + m_info.m_cellLength) * 2, 4, 64);
	}

	protected virtual void BuildingCompleted(ushort buildingID, ref Building buildingData)
	{
		// The renderer is updated after the flag is set, so it draws the completed state.
		buildingData.m_flags |= Building.Flags.Completed;
		Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
	}

	// The part of the step that runs while the building stands and is not abandoned. The
	// subclasses add their consumption and production; here waste, mail and the dead are sent
	// for.
	protected virtual void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		// The problems are copied first, so the notification is updated only when this step
		// changed them.
		Notification.Problem problems = buildingData.m_problems;
		// Garbage becomes a problem from 2000 up, but pickup is requested from 200 once the
		// garbage service is unlocked. The priority is the number of thousands, so 2500 gives 2.
		if (buildingData.m_garbageBuffer >= 2000)
		{
			buildingData.m_problems = Notification.AddProblems(buildingData.m_problems, Notification.Problem.Garbage);
		}
		else
		{
			buildingData.m_problems = Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.Garbage);
		}
		if (buildingData.m_garbageBuffer >= 200 && Singleton<UnlockManager>.instance.Unlocked(ItemClass.Service.Garbage))
		{
			TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
			offer.Priority = buildingData.m_garbageBuffer / 1000;
			offer.Building = buildingID;
			offer.Position = buildingData.m_position;
			offer.Amount = 1;
			Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Garbage, offer);
		}
		// Mail works the same way, gated on the post sub-service, and sets no problem flag.
		if (buildingData.m_mailBuffer >= 200 && Singleton<UnlockManager>.instance.Unlocked(ItemClass.SubService.PublicTransportPost))
		{
			TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
			offer.Priority = buildingData.m_mailBuffer / 1000;
			offer.Building = buildingID;
			offer.Position = buildingData.m_position;
			offer.Amount = 1;
			Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Mail, offer);
		}
		if (buildingData.m_problems != problems)
		{
			Singleton<BuildingManager>.instance.UpdateNotifications(buildingID, problems, buildingData.m_problems);
		}
	}

	// Workers and visitors of the building; the base counts the citizens in its units.
	protected virtual void HandleWorkAndVisitPlaces(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, ref int aliveWorkerCount, ref int totalWorkerCount, ref int workPlaceCount, ref int aliveVisitorCount, ref int totalVisitorCount, ref int visitPlaceCount)
	{
		// The place counts are left untouched here, and every counter is added to, so callers
		// start them at zero.
		GetWorkBehaviour(buildingID, ref buildingData, ref behaviour, ref aliveWorkerCount, ref totalWorkerCount);
		GetVisitBehaviour(buildingID, ref buildingData, ref behaviour, ref aliveVisitorCount, ref totalVisitorCount);
	}

	protected void GetWorkBehaviour(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, ref int aliveCount, ref int totalCount)
	{
		CountCitizens(buildingID, ref buildingData, CitizenUnit.Flags.Work, ref behaviour, ref aliveCount, ref totalCount);
	}

	protected void GetVisitBehaviour(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, ref int aliveCount, ref int totalCount)
	{
		CountCitizens(buildingID, ref buildingData, CitizenUnit.Flags.Visit, ref behaviour, ref aliveCount, ref totalCount);
	}

	// Walks the building's citizen units of one kind: the dead and tourists go into the
	// behaviour record, the rest count as alive.
	private static void CountCitizens(ushort buildingID, ref Building buildingData, CitizenUnit.Flags kind, ref Citizen.BehaviourData behaviour, ref int aliveCount, ref int totalCount)
	{
		// Walks the whole chain but looks only at units with the requested flag. Each filled seat
		// counts in totalCount. A dead citizen adds to m_deadCount but not to aliveCount, while a
		// living tourist adds to both aliveCount and m_touristCount. The guard equals the unit
		// capacity, so reaching it means the chain loops.
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		uint unit = buildingData.m_citizenUnits;
		int guard = 0;
		while (unit != 0)
		{
			if ((citizenManager.m_units.m_buffer[unit].m_flags & kind) != CitizenUnit.Flags.None)
			{
				for (int i = 0; i < 5; i++)
				{
					uint citizen = citizenManager.m_units.m_buffer[unit].GetCitizen(i);
					if (citizen == 0)
					{
						continue;
					}
					totalCount++;
					if (citizenManager.m_citizens.m_buffer[citizen].Dead)
					{
						behaviour.m_deadCount++;
					}
					else
					{
						aliveCount++;
						if ((citizenManager.m_citizens.m_buffer[citizen].m_flags & Citizen.Flags.Tourist) != Citizen.Flags.None)
						{
							behaviour.m_touristCount++;
						}
					}
				}
			}
			unit = citizenManager.m_units.m_buffer[unit].m_nextUnit;
			if (++guard > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// Makes sure the building holds units for at least the given numbers of homes, workers,
	// visitors and students; missing ones are appended to its chain.
	protected void EnsureCitizenUnits(ushort buildingID, ref Building data, int homeCount, int workCount, int visitCount, int studentCount)
	{
		// Abandoned and collapsed buildings get no new units.
		if ((data.m_flags & (Building.Flags.Abandoned | Building.Flags.Collapsed)) != Building.Flags.None)
		{
			return;
		}
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		uint unit = data.m_citizenUnits;
		uint last = 0u;
		int guard = 0;
		while (unit != 0)
		{
			CitizenUnit.Flags flags = citizenManager.m_units.m_buffer[unit].m_flags;
			// A home unit covers one household and every other unit five people, so a unit with
			// several flags counts toward each of them. Example: 12 workers with 2 work units
			// already present gives 12 - 10 = 2, which CreateUnits rounds up to one more unit.
			if ((flags & CitizenUnit.Flags.Home) != CitizenUnit.Flags.None)
			{
				homeCount--;
			}
			if ((flags & CitizenUnit.Flags.Work) != CitizenUnit.Flags.None)
			{
				workCount -= 5;
			}
			if ((flags & CitizenUnit.Flags.Visit) != CitizenUnit.Flags.None)
			{
				visitCount -= 5;
			}
			if ((flags & CitizenUnit.Flags.Student) != CitizenUnit.Flags.None)
			{
				studentCount -= 5;
			}
			last = unit;
			unit = citizenManager.m_units.m_buffer[unit].m_nextUnit;
			if (++guard > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		// Having more units than needed drives a count below zero. It is clamped here, and surplus
		// units are never removed.
		homeCount = Mathf.Max(0, homeCount);
		workCount = Mathf.Max(0, workCount);
		visitCount = Mathf.Max(0, visitCount);
		studentCount = Mathf.Max(0, studentCount);
		if (homeCount == 0 && workCount == 0 && visitCount == 0 && studentCount == 0)
		{
			return;
		}
		uint firstNew;
		// The new units belong to this building, with no vehicle and no passengers. They are
		// linked after the old tail, or become the whole chain if there was none. If creation
		// fails, CreateUnits has already freed them and the chain is unchanged.
		if (citizenManager.CreateUnits(out firstNew, ref Singleton<SimulationManager>.instance.m_randomizer, buildingID, 0, homeCount, workCount, visitCount, 0, studentCount))
		{
			if (last != 0)
			{
				citizenManager.m_units.m_buffer[last].m_nextUnit = firstNew;
			}
			else
			{
				data.m_citizenUnits = firstNew;
			}
		}
	}

	// Sends away the given share (percent) of the citizens in the building: they lose this
	// building as home, work place or visit target.
	protected void RemovePeople(ushort buildingID, ref Building data, int killPercentage)
	{
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		uint unit = data.m_citizenUnits;
		int guard = 0;
		while (unit != 0)
		{
			// The next link is read before this unit's citizens are touched, so the walk continues
			// along the chain as it was.
			uint next = citizenManager.m_units.m_buffer[unit].m_nextUnit;
			for (int i = 0; i < 5; i++)
			{
				uint citizen = citizenManager.m_units.m_buffer[unit].GetCitizen(i);
				// A citizen is picked when Int32(100), a value from 0 to 99, is below the
				// percentage: 90 takes about nine in ten and 100 takes all. Only picked citizens
				// currently in this building are set moving, but every picked one leaves this
				// chain's home, work, visit and student units.
				if (citizen == 0 || Singleton<SimulationManager>.instance.m_randomizer.Int32(100u) >= killPercentage)
				{
					continue;
				}
				if (citizenManager.m_citizens.m_buffer[citizen].GetBuildingByLocation() == buildingID)
				{
					citizenManager.m_citizens.m_buffer[citizen].CurrentLocation = Citizen.Location.Moving;
				}
				citizenManager.m_citizens.m_buffer[citizen].RemoveFromUnits(citizen, data.m_citizenUnits, CitizenUnit.Flags.Home | CitizenUnit.Flags.Work | CitizenUnit.Flags.Visit | CitizenUnit.Flags.Student);
			}
			unit = next;
			if (++guard > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// Counts the vehicles of the given transfer heading to the building (guest vehicles):
	// how many, how much they carry, and how much they can carry.
	protected void CalculateGuestVehicles(ushort buildingID, ref Building data, TransferManager.TransferReason material, ref int count, ref int cargo, ref int capacity, ref int inbound)
	{
		// Only vehicles whose transfer type equals the material are counted. Cargo adds at most
		// the capacity, so an overfull vehicle counts as full, and inbound counts those with
		// Importing or TransferToTarget set. The results are added to the values passed in, and
		// the guard stops after 16384 steps.
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		ushort vehicle = data.m_guestVehicles;
		int guard = 0;
		while (vehicle != 0)
		{
			if ((TransferManager.TransferReason)vehicleManager.m_vehicles.m_buffer[vehicle].m_transferType == material)
			{
				VehicleInfo info = vehicleManager.m_vehicles.m_buffer[vehicle].Info;
				int size;
				int max;
				info.m_vehicleAI.GetSize(vehicle, ref vehicleManager.m_vehicles.m_buffer[vehicle], out size, out max);
				cargo += Mathf.Min(size, max);
				capacity += max;
				count++;
				if ((vehicleManager.m_vehicles.m_buffer[vehicle].m_flags & (Vehicle.Flags.Importing | Vehicle.Flags.TransferToTarget)) != (Vehicle.Flags)0)
				{
					inbound++;
				}
			}
			vehicle = vehicleManager.m_vehicles.m_buffer[vehicle].m_nextGuestVehicle;
			if (++guard > 16384)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// Whether the building keeps a reserve of electricity or water, and how big and how fast it
	// fills.
	protected virtual bool CanStockpileElectricity(ushort buildingID, ref Building data, out int stockpileAmount, out int stockpileRate)
	{
		// With false here, HandleCommonConsumption fetches only enough for two steps of use.
		stockpileAmount = 0;
		stockpileRate = 0;
		return false;
	}

	protected virtual bool CanStockpileWater(ushort buildingID, ref Building data, out int stockpileAmount, out int stockpileRate)
	{
		stockpileAmount = 0;
		stockpileRate = 0;
		return false;
	}

	protected virtual bool CanSufferFromFlood(out bool onlyCollapse)
	{
		// In the base, a flood stops the building working as well as damaging it. With
		// onlyCollapse true, only the damage would remain.
		onlyCollapse = false;
		return true;
	}

	// Utilities and waste of one step. The return value is the share (percent) of normal
	// operation the utilities allow; the problem flags and timers are updated on the way.
	protected virtual int HandleCommonConsumption(ushort buildingID, ref Building data, ref Building.Frame frameData, ref int electricityConsumption, ref int heatingConsumption, ref int waterConsumption, ref int sewageAccumulation, ref int garbageAccumulation, ref int mailAccumulation, int maxMail, DistrictPolicies.Services policies)
	{
		// Starts at full rate. Each utility short for 3 to 64 steps in a row halves the rate, and
		// one short for 65 steps or more sets it to 0, so two utilities short for five steps give
		// 25. The electricity, water, sewage, flood and heating problems are cleared here and set
		// again below; other problem flags pass through.
		int rate = 100;
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		Notification.Problem problem = Notification.RemoveProblems(data.m_problems, Notification.Problem.Electricity | Notification.Problem.Water | Notification.Problem.Sewage | Notification.Problem.Flood | Notification.Problem.Heating);
		bool electricityShort = false;
		bool heatingShort = false;
		bool waterShort = false;
		// Heating and electricity are handled only for a building that uses electricity.
		if (electricityConsumption != 0)
		{
			// Heat demand grows by 8% for each degree below 20.
			int heatFactor = Mathf.Clamp(Mathf.RoundToInt((20f - Singleton<WeatherManager>.instance.SampleTemperature(data.m_position, false)) * 8f), 0, 400);
			int baseHeating = heatingConsumption;
			// heatFactor is a percentage of the base heating. At 10 degrees it is (20 - 10) * 8 =
			// 80, at 20 degrees or warmer it is 0, and it stops at 400 from -30 degrees down. The
			// random 0 to 99 added before dividing rounds the result up at random.
			heatingConsumption = (baseHeating * heatFactor + simulationManager.m_randomizer.Int32(100u)) / 100;
			if ((policies & DistrictPolicies.Services.PowerSaving) != DistrictPolicies.Services.None)
			{
				// Power saving cuts 10% but never goes below 1, and costs 32 in policy cost each
				// step.
				electricityConsumption = Mathf.Max(1, electricityConsumption * 90 / 100);
				Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 32, m_info.m_class);
			}
			bool heatingConnected = false;
			// A buffer holds up to two steps of use. Only the gap to twice the consumption is
			// requested, so a full buffer fetches nothing. With OnlyElectricity, no heating is
			// fetched at all.
			int heatingNeed = heatingConsumption * 2 - data.m_heatingBuffer;
			if (heatingNeed > 0 && (policies & DistrictPolicies.Services.OnlyElectricity) == DistrictPolicies.Services.None)
			{
				data.m_heatingBuffer += (ushort)Singleton<WaterManager>.instance.TryFetchHeating(data.m_position, heatingConsumption, heatingNeed, out heatingConnected);
			}
			if (data.m_heatingBuffer < heatingConsumption)
			{
				// With NoElectricity, missing heat is a problem like the other utilities, with the
				// same 3 and 65 step limits.
				if ((policies & DistrictPolicies.Services.NoElectricity) != DistrictPolicies.Services.None)
				{
					heatingShort = true;
					data.m_heatingProblemTimer = (byte)Mathf.Min(255, data.m_heatingProblemTimer + 1);
					if (data.m_heatingProblemTimer >= 65)
					{
						rate = 0;
						problem = Notification.AddProblems(problem, Notification.Problem.Heating | Notification.Problem.MajorProblem);
					}
					else if (data.m_heatingProblemTimer >= 3)
					{
						rate /= 2;
						problem = Notification.AddProblems(problem, Notification.Problem.Heating);
					}
				}
				else
				{
					// Missing heat is made up with extra electricity.
					heatFactor = ((heatFactor + 50) * (heatingConsumption - data.m_heatingBuffer) + heatingConsumption - 1) / heatingConsumption;
					// The new factor scales heatFactor + 50 by the missing share, rounded up.
					// Factor 80, consumption 10 and 4 in the buffer give (130 * 6 + 9) / 10 = 78,
					// so electricity grows by 78% of the base heating. The heating problem shows
					// only if the building is connected to heating, and it never lowers the rate.
					electricityConsumption += (baseHeating * heatFactor + simulationManager.m_randomizer.Int32(100u)) / 100;
					if (heatingConnected)
					{
						heatingShort = true;
						data.m_heatingProblemTimer = (byte)Mathf.Min(255, data.m_heatingProblemTimer + 1);
						if (data.m_heatingProblemTimer >= 3)
						{
							problem = Notification.AddProblems(problem, Notification.Problem.Heating);
						}
					}
				}
				// A shortage uses up whatever was left in the buffer.
				data.m_heatingBuffer = 0;
			}
			else
			{
				data.m_heatingBuffer -= (ushort)heatingConsumption;
			}
			int stockpileAmount;
			int stockpileRate;
			int electricityNeed;
			if (CanStockpileElectricity(buildingID, ref data, out stockpileAmount, out stockpileRate))
			{
				// A reserve adds its size to the target, and while the buffer is below it up to
				// stockpileRate more is fetched per step.
				electricityNeed = stockpileAmount + electricityConsumption * 2 - data.m_electricityBuffer;
				if (electricityNeed > 0)
				{
					int fetchRate = electricityConsumption;
					if (data.m_electricityBuffer < stockpileAmount)
					{
						fetchRate += Mathf.Min(stockpileRate, stockpileAmount - data.m_electricityBuffer);
					}
					data.m_electricityBuffer += (ushort)Singleton<ElectricityManager>.instance.TryFetchElectricity(data.m_position, fetchRate, electricityNeed);
				}
			}
			else
			{
				electricityNeed = electricityConsumption * 2 - data.m_electricityBuffer;
				if (electricityNeed > 0)
				{
					data.m_electricityBuffer += (ushort)Singleton<ElectricityManager>.instance.TryFetchElectricity(data.m_position, electricityConsumption, electricityNeed);
				}
			}
			// An electricity shortage follows the same 3 and 65 step ladder, and the buffer is
			// emptied.
			if (data.m_electricityBuffer < electricityConsumption)
			{
				electricityShort = true;
				data.m_electricityProblemTimer = (byte)Mathf.Min(255, data.m_electricityProblemTimer + 1);
				if (data.m_electricityProblemTimer >= 65)
				{
					rate = 0;
					problem = Notification.AddProblems(problem, Notification.Problem.Electricity | Notification.Problem.MajorProblem);
				}
				else if (data.m_electricityProblemTimer >= 3)
				{
					rate /= 2;
					problem = Notification.AddProblems(problem, Notification.Problem.Electricity);
				}
				data.m_electricityBuffer = 0;
			}
			else
			{
				data.m_electricityBuffer -= (ushort)electricityConsumption;
			}
		}
		// The timers count consecutive short steps, so any step without a shortage resets them,
		// including a step with no consumption.
		if (!electricityShort)
		{
			data.m_electricityProblemTimer = 0;
		}
		if (!heatingShort)
		{
			data.m_heatingProblemTimer = 0;
		}
		int sewage = sewageAccumulation;
		if (waterConsumption != 0)
		{
			if ((policies & DistrictPolicies.Services.WaterSaving) != DistrictPolicies.Services.None)
			{
				// Water saving cuts water and sewage by 15%, each kept at least 1, for 32 in
				// policy cost.
				waterConsumption = Mathf.Max(1, waterConsumption * 85 / 100);
				if (sewageAccumulation != 0)
				{
					sewageAccumulation = Mathf.Max(1, sewageAccumulation * 85 / 100);
				}
				Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 32, m_info.m_class);
			}
			int waterNeed = waterConsumption * 2 - data.m_waterBuffer;
			if (waterNeed > 0)
			{
				data.m_waterBuffer += (ushort)Singleton<WaterManager>.instance.TryFetchWater(data.m_position, waterConsumption, waterNeed, ref data.m_waterPollution);
			}
			// When water is short, sewage is scaled by (buffer + use) / (2 * use). An empty buffer
			// halves it, and a buffer just under the use leaves almost all of it.
			if (data.m_waterBuffer < waterConsumption)
			{
				waterShort = true;
				data.m_waterProblemTimer = (byte)Mathf.Min(255, data.m_waterProblemTimer + 1);
				if (data.m_waterProblemTimer >= 65)
				{
					rate = 0;
					problem = Notification.AddProblems(problem, Notification.Problem.Water | Notification.Problem.MajorProblem);
				}
				else if (data.m_waterProblemTimer >= 3)
				{
					rate /= 2;
					problem = Notification.AddProblems(problem, Notification.Problem.Water);
				}
				// Without the water that came in, less sewage goes out.
				sewage = sewageAccumulation * (data.m_waterBuffer + waterConsumption) / (waterConsumption * 2);
				data.m_waterBuffer = 0;
			}
			else
			{
				sewage = sewageAccumulation;
				data.m_waterBuffer -= (ushort)waterConsumption;
			}
		}
		if (sewage != 0)
		{
			// The sewage buffer holds up to two steps of sewage. When it would overflow, it is
			// capped there, and unless water is already a problem the overflow counts on the water
			// timer but shows as a sewage problem.
			int space = Mathf.Max(0, sewage * 2 - data.m_sewageBuffer);
			if (space < sewage)
			{
				if (!waterShort && (data.m_problems & Notification.Problem.Water) == Notification.Problem.None)
				{
					waterShort = true;
					data.m_waterProblemTimer = (byte)Mathf.Min(255, data.m_waterProblemTimer + 1);
					if (data.m_waterProblemTimer >= 65)
					{
						rate = 0;
						problem = Notification.AddProblems(problem, Notification.Problem.Sewage | Notification.Problem.MajorProblem);
					}
					else if (data.m_waterProblemTimer >= 3)
					{
						rate /= 2;
						problem = Notification.AddProblems(problem, Notification.Problem.Sewage);
					}
				}
				data.m_sewageBuffer = (ushort)(sewage * 2);
			}
			else
			{
				data.m_sewageBuffer += (ushort)sewage;
			}
			// TryDumpSewage returns the amount taken, at most two steps' worth, and only that
			// amount leaves the buffer.
			int dump = Mathf.Min(sewage * 2, data.m_sewageBuffer);
			if (dump > 0)
			{
				data.m_sewageBuffer -= (ushort)Singleton<WaterManager>.instance.TryDumpSewage(data.m_position, sewage * 2, dump);
			}
		}
		if (!waterShort)
		{
			data.m_waterProblemTimer = 0;
		}
		if (garbageAccumulation != 0)
		{
			// Garbage is capped at 65535, the most the buffer can hold.
			data.m_garbageBuffer = (ushort)Mathf.Min(65535, data.m_garbageBuffer + garbageAccumulation);
		}
		if (mailAccumulation != 0)
		{
			// A quarter of the mail written, randomly rounded, ends up in the box.
			mailAccumulation = (mailAccumulation + simulationManager.m_randomizer.Int32(4u)) >> 2;
			// A mailAccumulation of 10 becomes (10 + 0..3) >> 2, which is 2 or 3 with equal
			// chance. The box never holds more than maxMail.
			int limit = Mathf.Min(maxMail, 65535);
			data.m_mailBuffer = (ushort)Mathf.Min(limit, data.m_mailBuffer + mailAccumulation);
		}
		bool onlyCollapse;
		if (CanSufferFromFlood(out onlyCollapse))
		{
			float waterLevel = Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(data.m_position));
			// Flooded means the water surface at the building's spot is above its base height.
			// Unless onlyCollapse is set, operation stops.
			if (waterLevel > data.m_position.y)
			{
				if (!onlyCollapse)
				{
					rate = 0;
					problem = Notification.AddProblems(problem, Notification.Problem.Flood | Notification.Problem.MajorProblem);
				}
				if ((data.m_flags & Building.Flags.Flooded) == Building.Flags.None)
				{
					data.m_flags |= Building.Flags.Flooded;
				}
				// Water above the roof brings the building down over its collapse time.
				if (waterLevel > data.m_position.y + Mathf.Max(4f, m_info.m_collisionHeight))
				{
					frameData.m_constructState = (byte)Mathf.Max(0, frameData.m_constructState - 1088 / GetCollapseTime());
					if (frameData.m_constructState == 0)
					{
						CollapseBuilding(buildingID, ref data, null, false, false, 0);
					}
				}
			}
			else if ((data.m_flags & Building.Flags.Flooded) != Building.Flags.None)
			{
				data.m_flags &= ~Building.Flags.Flooded;
			}
		}
		// The problems are stored once at the end. Every branch above worked on the local copy and
		// read only the old stored value.
		data.m_problems = problem;
		return rate;
	}

	// Crime grows with the citizens inside; a police car is called when it gets high.
	protected virtual void HandleCrime(ushort buildingID, ref Building data, int crimeAccumulation, int citizenCount)
	{
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		// At night the accumulation grows by a quarter (8 becomes 10), and an event at the
		// building may change it. Then a random value below it is what gets added, and nothing is
		// added until police are unlocked.
		if (crimeAccumulation != 0)
		{
			if (simulationManager.m_isNightTime)
			{
				crimeAccumulation = crimeAccumulation * 5 >> 2;
			}
			if (data.m_eventIndex != 0)
			{
				EventManager eventManager = Singleton<EventManager>.instance;
				EventInfo info = eventManager.m_events.m_buffer[data.m_eventIndex].Info;
				crimeAccumulation = info.m_eventAI.GetCrimeAccumulation(data.m_eventIndex, ref eventManager.m_events.m_buffer[data.m_eventIndex], crimeAccumulation);
			}
			crimeAccumulation = simulationManager.m_randomizer.Int32((uint)crimeAccumulation);
			if (!Singleton<UnlockManager>.instance.Unlocked(ItemClass.Service.PoliceDepartment))
			{
				crimeAccumulation = 0;
			}
		}
		// The buffer is capped at 100 per citizen, so with no citizens it drops to 0. crimeRate is
		// the buffer per citizen, rounded: 700 for 10 citizens gives (700 + 5) / 10 = 70, which is
		// a crime problem (above 60) and a police request of priority 70 / 15 = 4, capped at 7. A
		// request needs a rate of at least 25 and a buffer of at least 200.
		data.m_crimeBuffer = (ushort)Mathf.Min(citizenCount * 100, data.m_crimeBuffer + crimeAccumulation);
		int crimeRate = (citizenCount != 0) ? (data.m_crimeBuffer + citizenCount / 2) / citizenCount : 0;
		if (crimeRate >= 25 && data.m_crimeBuffer >= 200)
		{
			TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
			offer.Priority = Mathf.Min(7, crimeRate / 15);
			offer.Building = buildingID;
			offer.Position = data.m_position;
			offer.Amount = 1;
			Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Crime, offer);
		}
		Notification.Problem problem = Notification.RemoveProblems(data.m_problems, Notification.Problem.Crime);
		if (crimeRate > 90)
		{
			problem = Notification.AddProblems(problem, Notification.Problem.Crime | Notification.Problem.MajorProblem);
		}
		else if (crimeRate > 60)
		{
			problem = Notification.AddProblems(problem, Notification.Problem.Crime);
		}
		data.m_problems = problem;
	}

	// Dead citizens inside call for a hearse; left too long they become a problem.
	protected void HandleDead(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, int citizenCount)
	{
		// The timer rises by one each step while dead citizens are inside and health care is
		// unlocked, and resets otherwise. At 64 steps the problem appears and at 128 the major
		// one. The hearse priority is timer * 7 >> 7, which is 3 at 64 and 7 from 128 on, and the
		// request asks for as many as there are dead.
		Notification.Problem problem = Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.Death);
		if (behaviour.m_deadCount != 0 && Singleton<UnlockManager>.instance.Unlocked(ItemClass.Service.HealthCare))
		{
			buildingData.m_deathProblemTimer = (byte)Mathf.Min(255, buildingData.m_deathProblemTimer + 1);
			if (buildingData.m_deathProblemTimer >= 128)
			{
				problem = Notification.AddProblems(problem, Notification.Problem.Death | Notification.Problem.MajorProblem);
			}
			else if (buildingData.m_deathProblemTimer >= 64)
			{
				problem = Notification.AddProblems(problem, Notification.Problem.Death);
			}
			TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
			offer.Priority = Mathf.Min(7, buildingData.m_deathProblemTimer * 7 >> 7);
			offer.Building = buildingID;
			offer.Position = buildingData.m_position;
			offer.Amount = behaviour.m_deadCount;
			Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Dead, offer);
		}
		else
		{
			buildingData.m_deathProblemTimer = 0;
		}
		buildingData.m_problems = problem;
	}

	public override bool GetFireParameters(ushort buildingID, ref Building buildingData, out int fireHazard, out int fireSize, out int fireTolerance)
	{
		// Only an active building passes on its hazard. The fire size is always 127, and the
		// result says whether the prefab can burn at all (m_fireHazard not zero).
		fireHazard = ((buildingData.m_flags & Building.Flags.Active) != Building.Flags.None) ? buildingData.m_fireHazard : 0;
		fireSize = 127;
		fireTolerance = m_fireTolerance;
		return m_fireHazard != 0;
	}

	// A burning building loses construct state until it falls; fire spreads its hazard each
	// step.
	protected void HandleFire(ushort buildingID, ref Building data, ref Building.Frame frameData)
	{
		int fireHazard;
		int fireSize;
		int fireTolerance;
		if (!GetFireParameters(buildingID, ref data, out fireHazard, out fireSize, out fireTolerance))
		{
			data.m_fireIntensity = 0;
			return;
		}
		// While not burning, the hazard rises by a tenth of the value returned above, which is the
		// building's own hazard while active. So 50 becomes 55 and then 60, a hazard under 10
		// stays where it is, and an inactive building gains nothing.
		if (data.m_fireIntensity == 0)
		{
			data.m_fireHazard = (byte)Mathf.Min(255, data.m_fireHazard + fireHazard / 10);
			return;
		}
		// While burning, damage rises by intensity / 16 + 1 each step: 4 at the starting 63 and 8
		// at the top of 127. Full damage collapses the building. Otherwise a roll below the
		// tolerance lowers the intensity by 16, and at 0 the fire is out; if the roll fails, the
		// intensity grows by 8 up to the fire size.
		frameData.m_fireDamage = (byte)Mathf.Min(255, frameData.m_fireDamage + data.m_fireIntensity / 16 + 1);
		if (frameData.m_fireDamage == byte.MaxValue)
		{
			data.m_fireIntensity = 0;
			CollapseBuilding(buildingID, ref data, null, false, false, 255);
		}
		else if (Singleton<SimulationManager>.instance.m_randomizer.Int32(256u) < fireTolerance)
		{
			// The fire dies down on its own now and then.
			data.m_fireIntensity = (byte)Mathf.Max(0, data.m_fireIntensity - 16);
		}
		else
		{
			data.m_fireIntensity = (byte)Mathf.Min(fireSize, data.m_fireIntensity + 8);
		}
	}

	public override bool BurnBuilding(ushort buildingID, ref Building data, InstanceManager.Group group, bool testOnly)
	{
		// Refuses buildings that cannot burn, already burn, or are collapsed or abandoned, and
		// testOnly only reports that check. A fire starts at half the fire size, which is 63,
		// resets the hazard and puts the building in the group.
		int fireHazard;
		int fireSize;
		int fireTolerance;
		if (!GetFireParameters(buildingID, ref data, out fireHazard, out fireSize, out fireTolerance) || data.m_fireIntensity != 0 || (data.m_flags & (Building.Flags.Collapsed | Building.Flags.Abandoned)) != Building.Flags.None)
		{
			return false;
		}
		if (!testOnly)
		{
			data.m_fireIntensity = (byte)Mathf.Max(1, fireSize / 2);
			data.m_fireHazard = 0;
			InstanceID id = default(InstanceID);
			id.Building = buildingID;
			Singleton<InstanceManager>.instance.SetGroup(id, group);
			Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
		}
		return true;
	}

	public override bool CollapseBuilding(ushort buildingID, ref Building data, InstanceManager.Group group, bool testOnly, bool demolish, int burnAmount)
	{
		// A collapsed or untouchable building cannot collapse again. testOnly returns before
		// anything changes, including the disaster's count.
		if ((data.m_flags & (Building.Flags.Collapsed | Building.Flags.Untouchable)) != Building.Flags.None)
		{
			return false;
		}
		if (testOnly)
		{
			return true;
		}
		// What a disaster brings down counts on the disaster's report.
		if (group != null && group.m_ownerInstance.Disaster != 0)
		{
			Singleton<DisasterManager>.instance.m_disasters.m_buffer[group.m_ownerInstance.Disaster].m_collapsedCount++;
		}
		// With demolish set, the building is only marked as demolishing and none of the steps
		// below run.
		if (demolish)
		{
			data.m_flags |= Building.Flags.Demolishing;
			return true;
		}
		InstanceID id = default(InstanceID);
		id.Building = buildingID;
		Singleton<InstanceManager>.instance.SetGroup(id, group);
		// About nine in ten citizens are sent away and the open requests are withdrawn. Active,
		// Abandoned and Flooded are swapped for Collapsed, and all problems are replaced by the
		// structure damage ones.
		RemovePeople(buildingID, ref data, 90);
		BuildingDeactivated(buildingID, ref data);
		data.m_flags = (data.m_flags & ~(Building.Flags.Active | Building.Flags.Abandoned | Building.Flags.Flooded)) | Building.Flags.Collapsed;
		data.m_fireIntensity = 0;
		data.m_garbageBuffer = 0;
		Notification.Problem problems = data.m_problems;
		data.m_problems = Notification.Problem.StructureDamaged | Notification.Problem.FatalProblem;
		Singleton<BuildingManager>.instance.UpdateNotifications(buildingID, problems, data.m_problems);
		// Parking spaces are refreshed only for buildings that have them.
		if (m_info.m_hasParkingSpaces != VehicleInfo.VehicleType.None)
		{
			Singleton<BuildingManager>.instance.UpdateParkingSpaces(buildingID, ref data);
		}
		Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
		Singleton<BuildingManager>.instance.UpdateBuildingColors(buildingID);
		return true;
	}

	// Animals of the building walk inside its footprint; false when it has no place for them.
	protected bool CalculateAnimalPosition(ushort buildingID, ref Building data, ref Randomizer randomizer, CitizenInfo info, out Vector3 position, out Vector3 target, out Vector2 direction, out CitizenInstance.Flags specialFlags)
	{
		// HangAround is set even when no place exists. Otherwise a random place is taken, a random
		// whole-degree angle is turned into radians, and the target is set that place's radius
		// away in that direction.
		specialFlags = CitizenInstance.Flags.HangAround;
		if (m_info.m_animalPlaces == null || m_info.m_animalPlaces.Length == 0)
		{
			position = data.m_position;
			target = data.m_position;
			direction = Vector2.zero;
			return false;
		}
		BuildingInfo.AnimalPlace place = m_info.m_animalPlaces[randomizer.Int32((uint)m_info.m_animalPlaces.Length)];
		position = data.CalculatePosition(place.m_position);
		float angle = randomizer.Int32(360u) * 0.0174532924f;
		direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
		target = position + new Vector3(direction.x, 0f, direction.y) * place.m_radius;
		return true;
	}

	// Keeps the building's animal places filled: one animal is created per step while there are
	// fewer than places.
	protected void SpawnAnimals(ushort buildingID, ref Building data)
	{
		if (m_info.m_animalPlaces == null || m_info.m_animalPlaces.Length == 0)
		{
			return;
		}
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		// Animals already present are counted on the chain of instances targeting this building,
		// and the next place filled is the one at that count, so places fill in order at one
		// animal per step. A place without an animal prefab stops the filling. The new animal has
		// no citizen, and its source and target are this building.
		int count = 0;
		ushort instance = data.m_targetCitizens;
		int guard = 0;
		while (instance != 0)
		{
			if (citizenManager.m_instances.m_buffer[instance].Info.m_citizenAI.IsAnimal())
			{
				count++;
			}
			instance = citizenManager.m_instances.m_buffer[instance].m_nextTargetInstance;
			if (++guard > 65536)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		if (count >= m_info.m_animalPlaces.Length)
		{
			return;
		}
		BuildingInfo.AnimalPlace place = m_info.m_animalPlaces[count];
		CitizenInfo animal = place.m_animal;
		if ((object)animal == null)
		{
			return;
		}
		ushort newInstance;
		if (citizenManager.CreateCitizenInstance(out newInstance, ref Singleton<SimulationManager>.instance.m_randomizer, animal, 0u))
		{
			animal.m_citizenAI.SetSource(newInstance, ref citizenManager.m_instances.m_buffer[newInstance], buildingID);
			animal.m_citizenAI.SetTarget(newInstance, ref citizenManager.m_instances.m_buffer[newInstance], buildingID, false);
		}
	}

	public override void PlayAudio(AudioManager.ListenerInfo listenerInfo, ushort buildingID, ref Building data)
	{
		// A burning building plays the fire sound, when the building properties have one, instead
		// of the base sound. The last argument grows with the fire: 100 plus half the intensity.
		if (data.m_fireIntensity != 0 && Singleton<BuildingManager>.instance.m_properties != null && (object)Singleton<BuildingManager>.instance.m_properties.m_fireSound != null)
		{
			PlayAudio(listenerInfo, buildingID, ref data, 1f, Singleton<BuildingManager>.instance.m_properties.m_fireSound, 100f + data.m_fireIntensity * 0.5f);
			return;
		}
		base.PlayAudio(listenerInfo, buildingID, ref data);
	}

	public override void SetRenderParameters(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, Vector3 position, Quaternion rotation, Vector4 buildingState, Vector4 objectIndex, Color color)
	{
		// A building that hosts an event lets the event set its animation and colours.
		if (data.m_eventIndex != 0)
		{
			EventManager eventManager = Singleton<EventManager>.instance;
			EventInfo info = eventManager.m_events.m_buffer[data.m_eventIndex].Info;
			if ((object)info != null)
			{
				// The event's AI gets the active state, a starting variation, the prop colouring
				// flag and both colours by reference, and may change them before they reach the
				// prefab. An event without an info falls back to the base render settings.
				float activeState = ((data.m_flags & Building.Flags.Active) != Building.Flags.None) ? 1f : 0f;
				int variation = -1000000;
				bool colorizeProps = true;
				Color secondary = color;
				info.m_eventAI.GetAnimationState(data.m_eventIndex, ref eventManager.m_events.m_buffer[data.m_eventIndex], ref activeState, ref variation, ref colorizeProps, ref color, ref secondary);
				m_info.SetRenderParameters(buildingID, position, rotation, buildingState, objectIndex, activeState, variation, colorizeProps, color, secondary);
				return;
			}
		}
		base.SetRenderParameters(cameraInfo, buildingID, ref data, position, rotation, buildingState, objectIndex, color);
	}

	public override bool CanUseGroupMesh(ushort buildingID, ref Building buildingData)
	{
		// Burning and flooded buildings change their look every frame, so they are drawn alone.
		return buildingData.m_fireIntensity == 0 && (buildingData.m_flags & Building.Flags.Flooded) == Building.Flags.None && base.CanUseGroupMesh(buildingID, ref buildingData);
	}

	public override bool ClearOccupiedZoning()
	{
		return true;
	}
}
