/*
 * Each step of a running building takes the stored production rate and sets it to zero while
 * evacuating. It then bends that rate through GetProductionRate by the service budget and cuts it
 * for missing workers. That rate scales utility use and upkeep, while the rate left after
 * HandleCommonConsumption sets the output and the Active flag. Cost getters multiply the
 * customizable costs by 100 and pass them through the economy wrapper, which may change them. The
 * summed workplace count feeds citizen units at creation, load and relocation, road access and the
 * worker factor. Subclasses hook in through ProduceGoods, the two Manual methods and GetBudget.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// A building the player places and pays for: construction and upkeep costs, budget-scaled
// production, workers, and utility consumption. The subclasses produce the actual service in
// ProduceGoods.
public class PlayerBuildingAI : CommonBuildingAI
{
	/// <summary>
	/// Multiplied by 100 in GetConstructionCost before the economy wrapper sees it.
	/// </summary>
	[CustomizableProperty("Construction Cost", "Gameplay common")]
	public int m_constructionCost = 1000;

	/// <summary>
	/// Multiplied by 100 in GetMaintenanceCost; SimulationStepActive divides that by 100 again
	/// before scaling it to the step.
	/// </summary>
	[CustomizableProperty("Maintenance Cost", "Gameplay common")]
	public int m_maintenanceCost = 100;

	/// <summary>
	/// Usage at a production rate of 100; each step scales this and the next three fields by the
	/// budget- and worker-adjusted rate.
	/// </summary>
	[CustomizableProperty("Electricity", "Electricity")]
	public int m_electricityConsumption = 10;

	[CustomizableProperty("Water", "Water")]
	public int m_waterConsumption = 10;

	[CustomizableProperty("Sewage", "Water")]
	public int m_sewageAccumulation = 10;

	[CustomizableProperty("Garbage", "Garbage")]
	public int m_garbageAccumulation = 10;

	[CustomizableProperty("Uneducated Workers", "Workers")]
	public int m_workPlaceCount0;

	[CustomizableProperty("Educated Workers", "Workers")]
	public int m_workPlaceCount1;

	[CustomizableProperty("Well Educated Workers", "Workers")]
	public int m_workPlaceCount2;

	[CustomizableProperty("Highly Educated Workers", "Workers")]
	public int m_workPlaceCount3;

	// Production under a budget: below 100% the output falls off faster than the budget, above it
	// the gain levels out. For example, 50% gives 25%, 150% gives 125%.
	public static int GetProductionRate(int productionRate, int budget)
	{
		// Below 100 the budget is squared and scaled down, rounding up: 80 gives (6400+99)/100 =
		// 64.
		if (budget < 100)
		{
			budget = (budget * budget + 99) / 100;
		}
		else if (budget > 150)
		{
			budget = 125;
		}
		else if (budget > 100)
		{
			// Between 101 and 150 the surplus is reduced by its own share of 100: 120 gives 120 -
			// 80*20/100 = 104.
			budget -= (100 - (budget - 100)) * (budget - 100) / 100;
		}
		// Rounds up, so any nonzero budget keeps a rate of at least 1 when productionRate is above
		// 0, and a rate of 0 stays 0.
		return (productionRate * budget + 99) / 100;
	}

	protected int GetWorkPlaceCount()
	{
		return m_workPlaceCount0 + m_workPlaceCount1 + m_workPlaceCount2 + m_workPlaceCount3;
	}

	/// <summary>
	/// Virtual so a subclass can give a building its own budget; the base uses the service class
	/// budget.
	/// </summary>
	protected virtual int GetBudget(ushort buildingID, ref Building buildingData)
	{
		return Singleton<EconomyManager>.instance.GetBudget(m_info.m_class);
	}

	protected override void GetConstructionCost(bool relocating, out int baseCost, out bool includePaths)
	{
		int cost = m_constructionCost * 100;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		// includePaths is set false for relocation below, so a move does not charge for attached
		// paths.
		if (relocating)
		{
			// Moving a building costs a fifth of building it anew.
			int relocationCost = cost / 5;
			Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetRelocationCost(cost, ref relocationCost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
			cost = relocationCost;
		}
		baseCost = cost;
		includePaths = !relocating;
	}

	public override int GetMaintenanceCost()
	{
		int cost = m_maintenanceCost * 100;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetMaintenanceCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return cost;
	}

	public override int GetRefundAmount(ushort buildingID, ref Building data)
	{
		int refund = base.GetRefundAmount(buildingID, ref data);
		// The wrapper receives the full construction cost as well as the base refund, so it can
		// adjust the refund against it.
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetRefundAmount(GetConstructionCost(), ref refund, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return refund;
	}

	public override int GetResourceRate(ushort buildingID, ref Building data, EconomyManager.Resource resource)
	{
		if (resource == EconomyManager.Resource.Maintenance)
		{
			// This uses the stored rate without the budget curve or the worker factor, unlike
			// SimulationStepActive. At a cost of 10000, rate 100 and budget 100, the result is
			// 10000.
			int rate = data.m_productionRate;
			if ((data.m_flags & Building.Flags.Evacuating) != Building.Flags.None)
			{
				rate = 0;
			}
			int budget = GetBudget(buildingID, ref data);
			return GetMaintenanceCost() * rate / 100 * budget / 100;
		}
		return base.GetResourceRate(buildingID, ref data, resource);
	}

	public override int GetElectricityConsumption()
	{
		return m_electricityConsumption;
	}

	public override int GetWaterConsumption()
	{
		return m_waterConsumption;
	}

	public override float ElectricityGridRadius()
	{
		// Any building on the grid passes power on within its own footprint.
		return Mathf.Max(m_info.m_cellWidth, m_info.m_cellLength) * 4f;
	}

	/// <summary>
	/// A building with no workplaces that is not placed roadside may stand without a road.
	/// </summary>
	public override bool RequireRoadAccess()
	{
		return GetWorkPlaceCount() != 0 || m_info.m_placementMode == BuildingInfo.PlacementMode.Roadside;
	}

	public override void SetProductionRate(ushort buildingID, ref Building data, byte rate)
	{
		data.m_productionRate = rate;
	}

	public override void CreateBuilding(ushort buildingID, ref Building data)
	{
		base.CreateBuilding(buildingID, ref data);
		// Player buildings stand at once and run at full rate.
		data.m_flags |= Building.Flags.Completed;
		data.m_productionRate = 100;
		int workCount = GetWorkPlaceCount();
		// Units are created only when the building has workplaces; with a count of 0,
		// m_citizenUnits is left as the base set it.
		if (workCount != 0)
		{
			Singleton<CitizenManager>.instance.CreateUnits(out data.m_citizenUnits, ref Singleton<SimulationManager>.instance.m_randomizer, buildingID, 0, 0, workCount, 0, 0, 0);
		}
	}

	public override void BuildingLoaded(ushort buildingID, ref Building data, uint version)
	{
		base.BuildingLoaded(buildingID, ref data, version);
		// Asks again for units for the current workplace total, as CreateBuilding did at
		// placement.
		EnsureCitizenUnits(buildingID, ref data, 0, GetWorkPlaceCount(), 0, 0);
	}

	public override void EndRelocating(ushort buildingID, ref Building data)
	{
		base.EndRelocating(buildingID, ref data);
		EnsureCitizenUnits(buildingID, ref data, 0, GetWorkPlaceCount(), 0, 0);
	}

	public override void BuildingDeactivated(ushort buildingID, ref Building data)
	{
		// The check makes the deactivation hook run once, even if this is called on a building
		// that already went inactive in SimulationStepActive.
		if ((data.m_flags & Building.Flags.Active) != Building.Flags.None)
		{
			data.m_flags &= ~Building.Flags.Active;
			ManualDeactivation(buildingID, ref data);
		}
		base.BuildingDeactivated(buildingID, ref data);
	}

	protected override void HandleWorkAndVisitPlaces(ushort buildingID, ref Building buildingData, ref Citizen.BehaviourData behaviour, ref int aliveWorkerCount, ref int totalWorkerCount, ref int workPlaceCount, ref int aliveVisitorCount, ref int totalVisitorCount, ref int visitPlaceCount)
	{
		// The building's own workplaces are added before the base runs, so the base works with the
		// full total.
		workPlaceCount += GetWorkPlaceCount();
		base.HandleWorkAndVisitPlaces(buildingID, ref buildingData, ref behaviour, ref aliveWorkerCount, ref totalWorkerCount, ref workPlaceCount, ref aliveVisitorCount, ref totalVisitorCount, ref visitPlaceCount);
	}

	// One step of a running service building: count staff and visitors, apply budget and
	// utilities to the production rate, pay upkeep, produce, and switch Active on or off.
	protected override void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		base.SimulationStepActive(buildingID, ref buildingData, ref frameData);
		DistrictManager districtManager = Singleton<DistrictManager>.instance;
		// The district at the building's position collects its consumption and supplies the
		// service policies passed to HandleCommonConsumption.
		byte district = districtManager.GetDistrict(buildingData.m_position);
		DistrictPolicies.Services policies = districtManager.m_districts.m_buffer[district].m_servicePolicies;
		Citizen.BehaviourData behaviour = default(Citizen.BehaviourData);
		int aliveWorkerCount = 0;
		int totalWorkerCount = 0;
		int workPlaceCount = 0;
		int aliveVisitorCount = 0;
		int totalVisitorCount = 0;
		int visitPlaceCount = 0;
		HandleWorkAndVisitPlaces(buildingID, ref buildingData, ref behaviour, ref aliveWorkerCount, ref totalWorkerCount, ref workPlaceCount, ref aliveVisitorCount, ref totalVisitorCount, ref visitPlaceCount);
		int productionRate = buildingData.m_productionRate;
		// A zero rate passes through GetProductionRate as 0, so an evacuating building also skips
		// upkeep below.
		if ((buildingData.m_flags & Building.Flags.Evacuating) != Building.Flags.None)
		{
			productionRate = 0;
		}
		int budget = GetBudget(buildingID, ref buildingData);
		productionRate = GetProductionRate(productionRate, budget);
		// Too few workers slow the building down in proportion.
		if (workPlaceCount != 0)
		{
			// The staffed share is rounded up and given 20 points of slack, capped at 100. With 10
			// places and 5 workers alive, (500+9)/10+20 = 70, so 70% of the rate remains, and 8 of
			// 10 workers already give full rate.
			productionRate = productionRate * Mathf.Min(100, (aliveWorkerCount * 100 + workPlaceCount - 1) / workPlaceCount + 20) / 100;
		}
		int electricityConsumption = m_electricityConsumption * productionRate / 100;
		// Heating demand is taken equal to electricity demand.
		int heatingConsumption = electricityConsumption;
		int waterConsumption = m_waterConsumption * productionRate / 100;
		int sewageAccumulation = m_sewageAccumulation * productionRate / 100;
		int garbageAccumulation = m_garbageAccumulation * productionRate / 100;
		int mailAccumulation = (aliveWorkerCount + aliveVisitorCount) * productionRate / 100;
		// Consumption is scaled by the rate before utilities. The rate returned here, out of 100,
		// is applied only to finalProductionRate.
		int utilityRate = HandleCommonConsumption(buildingID, ref buildingData, ref frameData, ref electricityConsumption, ref heatingConsumption, ref waterConsumption, ref sewageAccumulation, ref garbageAccumulation, ref mailAccumulation, (aliveWorkerCount + aliveVisitorCount + 1) * 50, policies);
		int finalProductionRate = productionRate * utilityRate / 100;
		// What the building used goes into its district's figures, which the info views show.
		districtManager.m_districts.m_buffer[district].m_playerConsumption.m_tempElectricityConsumption += (uint)electricityConsumption;
		districtManager.m_districts.m_buffer[district].m_playerConsumption.m_tempHeatingConsumption += (uint)heatingConsumption;
		districtManager.m_districts.m_buffer[district].m_playerConsumption.m_tempWaterConsumption += (uint)waterConsumption;
		districtManager.m_districts.m_buffer[district].m_playerConsumption.m_tempSewageAccumulation += (uint)sewageAccumulation;
		districtManager.m_districts.m_buffer[district].m_playerConsumption.m_tempGarbageAccumulation += (uint)garbageAccumulation;
		if (productionRate != 0)
		{
			// The maintenance cost comes back near m_maintenanceCost. It is scaled by the adjusted
			// rate and the raw budget. At cost 100, budget 50 and full staff, the rate is 25 and
			// the charge is 25*50/100*100/100 = 12.
			int maintenance = GetMaintenanceCost() / 100;
			maintenance = productionRate * budget / 100 * maintenance / 100;
			if (maintenance != 0)
			{
				Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Maintenance, maintenance, m_info.m_class);
			}
		}
		// ProduceGoods gets both rates: productionRate before utility shortages and
		// finalProductionRate after them.
		ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
		HandleCrime(buildingID, ref buildingData, (aliveWorkerCount + aliveVisitorCount) * 2, aliveWorkerCount + aliveVisitorCount);
		bool wasActive = (buildingData.m_flags & Building.Flags.Active) != Building.Flags.None;
		bool isActive = finalProductionRate != 0;
		// Flags, hooks and building colours change only on a switch, not on every step.
		if (isActive != wasActive)
		{
			if (isActive)
			{
				buildingData.m_flags |= Building.Flags.Active;
				ManualActivation(buildingID, ref buildingData);
			}
			else
			{
				buildingData.m_flags &= ~Building.Flags.Active;
				ManualDeactivation(buildingID, ref buildingData);
			}
			Singleton<BuildingManager>.instance.UpdateBuildingColors(buildingID);
		}
	}

	// The service itself; the base records how much of its capacity the building ran at.
	protected virtual void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
	{
		// Clamped because the frame keeps the state in a byte; rates above 255 are stored as 255.
		frameData.m_productionState = (byte)Mathf.Clamp(finalProductionRate, 0, 255);
	}

	// Called when the building switches on or off, for the one-off effects of that (notification
	// waves and the like).
	protected virtual void ManualActivation(ushort buildingID, ref Building buildingData)
	{
	}

	protected virtual void ManualDeactivation(ushort buildingID, ref Building buildingData)
	{
	}

	public override string GetLocalizedStats(ushort buildingID, ref Building data)
	{
		return LocaleFormatter.FormatGeneric("AIINFO_ELECTRICITY_CONSUMPTION", GetElectricityConsumption() * 16) + Environment.NewLine + LocaleFormatter.FormatGeneric("AIINFO_WATER_CONSUMPTION", GetWaterConsumption() * 16);
	}
}
