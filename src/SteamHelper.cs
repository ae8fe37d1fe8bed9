/*
 * Tells whether each downloadable content item is owned, mostly by asking the platform service
 * with the item's enum value as its id. Football2345 is not asked for directly but derived from
 * four store items. GetOwnedDLCMask packs the owned items into a DLC_BitMask through the kMaskBits
 * table. GetSteamTags separately builds workshop tag strings from a prefab's type and its service
 * and sub-service.
 */
using System;
using System.Collections.Generic;
using ColossalFramework.PlatformServices;

// The game's downloadable content. A DLC value is its store app id; ownership is asked of the
// platform service, which answers "not owned" unless a test says otherwise.
public static class SteamHelper
{
	public enum DLC : uint
	{
		None = 0u,
		BaseGameDLC = 255710u,
		DeluxeDLC = 346791u,
		AfterDarkDLC = 369150u,
		SnowFallDLC = 420610u,
		NaturalDisastersDLC = 515191u,
		InMotionDLC = 547502u,
		GreenCitiesDLC = 614580u,
		ParksDLC = 715191u,
		IndustryDLC = 715194u,
		Football = 456200u,
		Football2 = 525940u,
		Football3 = 526610u,
		Football4 = 526611u,
		Football5 = 526612u,
		RadioStation1 = 547501u,
		RadioStation2 = 614582u,
		RadioStation3 = 715193u,
		RadioStation4 = 815380u,
		RadioStation5 = 944070u,
		MusicFestival = 614581u,
		Christmas = 715192u,
		ModderPack1 = 515190u,
		ModderPack2 = 547500u,
		ModderPack3 = 715190u,
		OrientalBuildings = 563850u,
		// Not store items: the four later stadiums together, and content that no DLC unlocks.
		Football2345 = 0xFFFFFFFEu,
		NotAllowed = 0xFFFFFFFFu
	}

	/// <summary>
	/// One bit per item from bit 0 to bit 20; BaseGameDLC, Football2 to Football5 and the two
	/// non-store values have no bit of their own, the four later stadiums sharing the Football2345
	/// bit.
	/// </summary>
	[Flags]
	public enum DLC_BitMask
	{
		DeluxeDLC = 1 << 0,
		AfterDarkDLC = 1 << 1,
		SnowFallDLC = 1 << 2,
		NaturalDisastersDLC = 1 << 3,
		InMotionDLC = 1 << 4,
		GreenCitiesDLC = 1 << 5,
		ParksDLC = 1 << 6,
		IndustryDLC = 1 << 7,
		Football = 1 << 8,
		Football2345 = 1 << 9,
		RadioStation1 = 1 << 10,
		RadioStation2 = 1 << 11,
		RadioStation3 = 1 << 12,
		RadioStation4 = 1 << 13,
		RadioStation5 = 1 << 14,
		MusicFestival = 1 << 15,
		Christmas = 1 << 16,
		ModderPack1 = 1 << 17,
		ModderPack2 = 1 << 18,
		ModderPack3 = 1 << 19,
		OrientalBuildings = 1 << 20
	}

	/// <summary>
	/// Pairs each DLC with its bit for GetOwnedDLCMask; an item left out of this table never shows
	/// in the mask even when owned.
	/// </summary>
	private static readonly KeyValuePair<DLC, DLC_BitMask>[] kMaskBits = new KeyValuePair<DLC, DLC_BitMask>[]
	{
		new KeyValuePair<DLC, DLC_BitMask>(DLC.DeluxeDLC, DLC_BitMask.DeluxeDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.AfterDarkDLC, DLC_BitMask.AfterDarkDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.SnowFallDLC, DLC_BitMask.SnowFallDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.NaturalDisastersDLC, DLC_BitMask.NaturalDisastersDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.InMotionDLC, DLC_BitMask.InMotionDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.GreenCitiesDLC, DLC_BitMask.GreenCitiesDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.ParksDLC, DLC_BitMask.ParksDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.IndustryDLC, DLC_BitMask.IndustryDLC),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.Football, DLC_BitMask.Football),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.Football2345, DLC_BitMask.Football2345),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.RadioStation1, DLC_BitMask.RadioStation1),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.RadioStation2, DLC_BitMask.RadioStation2),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.RadioStation3, DLC_BitMask.RadioStation3),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.RadioStation4, DLC_BitMask.RadioStation4),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.RadioStation5, DLC_BitMask.RadioStation5),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.MusicFestival, DLC_BitMask.MusicFestival),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.Christmas, DLC_BitMask.Christmas),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.ModderPack1, DLC_BitMask.ModderPack1),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.ModderPack2, DLC_BitMask.ModderPack2),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.ModderPack3, DLC_BitMask.ModderPack3),
		new KeyValuePair<DLC, DLC_BitMask>(DLC.OrientalBuildings, DLC_BitMask.OrientalBuildings)
	};

	public static bool IsDLCOwned(DLC dlc)
	{
		switch (dlc)
		{
		case DLC.None:
			// Nothing to own: content without a DLC (e.g. a key binding's appID 0).
			return true;
		case DLC.NotAllowed:
			return false;
		// The base game is checked as an owned app, every other store item as an installed DLC.
		case DLC.BaseGameDLC:
			return PlatformService.IsAppOwned((uint)dlc);
		case DLC.Football2345:
			// True only when all four stadiums are owned; three of them are not enough.
			return IsDLCOwned(DLC.Football2) && IsDLCOwned(DLC.Football3) && IsDLCOwned(DLC.Football4) && IsDLCOwned(DLC.Football5);
		default:
			return PlatformService.IsDlcInstalled((uint)dlc);
		}
	}

	public static bool IsAppOwned(uint appID)
	{
		return PlatformService.IsAppOwned(appID);
	}

	// A DLC is available once the platform knows the DLC states; None and NotAllowed never are.
	public static bool IsDLCAvailable(DLC dlc)
	{
		return dlc != DLC.None && dlc != DLC.NotAllowed && PlatformService.IsDLCStateReady();
	}

	public static bool IsSomeStadiumDLCOwned()
	{
		// Unlike Football2345, any one of the five stadiums suffices here.
		return IsDLCOwned(DLC.Football) || IsDLCOwned(DLC.Football2) || IsDLCOwned(DLC.Football3) || IsDLCOwned(DLC.Football4) || IsDLCOwned(DLC.Football5);
	}

	public static DLC_BitMask GetOwnedDLCMask()
	{
		// Starts with no bits; e.g. owning only DeluxeDLC and Football2 through Football5 gives
		// bits 0 and 9.
		DLC_BitMask mask = (DLC_BitMask)0;
		for (int i = 0; i < kMaskBits.Length; i++)
		{
			if (IsDLCOwned(kMaskBits[i].Key))
			{
				mask |= kMaskBits[i].Value;
			}
		}
		return mask;
	}

	// The workshop tags of an asset: its kind, then its service and sub-service when it has them.
	public static string[] GetSteamTags(PrefabInfo info)
	{
		List<string> tags = new List<string>();
		// The else-if chain adds at most one kind tag, tested in this order, so a prefab matching
		// none of these types gets only its service tags.
		if (info is BuildingInfo)
		{
			tags.Add("Building");
		}
		else if (info is PropInfo)
		{
			tags.Add("Prop");
		}
		else if (info is TreeInfo)
		{
			tags.Add("Tree");
		}
		else if (info is VehicleInfo)
		{
			tags.Add("Vehicle");
		}
		else if (info is CitizenInfo)
		{
			tags.Add("Citizen");
		}
		else if (info is NetInfo)
		{
			tags.Add("Road");
		}
		// A null prefab returns an empty array.
		if (info != null)
		{
			ItemClass.Service service = info.GetService();
			ItemClass.SubService subService = info.GetSubService();
			// Tags are the enum member names, and None is left out, so e.g. a building with a
			// service but no sub-service gets two tags: its kind, then its service.
			if (service != ItemClass.Service.None)
			{
				tags.Add(service.ToString());
			}
			if (subService != ItemClass.SubService.None)
			{
				tags.Add(subService.ToString());
			}
		}
		return tags.ToArray();
	}
}
