/*
 * Names each district policy twice: once as a Policies value for the whole set, and once as a bit
 * in its group's flags enum. Shifting a Policies value right by 5 gives its Types group. Masking
 * it with 31 gives the bit to test in that group's flags. Each policy carries two EnumPosition
 * attributes: one places it inside a named category, the other gives its place in one running
 * order over all policies.
 */
using System;
using ColossalFramework;

// A policy value packs its group (Types) in the bits above 5 and its bit index within the group's
// mask in the low 5 bits: Policies.X == ((int)Types.G << 5) | bit, and the group's flag is 1 << bit.
public static class DistrictPolicies
{
	/// <summary>
	/// The group numbers form the upper part of every Policies value. CityPlanning (3) and Special
	/// (4) have no entries in Policies, and their flags enums hold only None.
	/// </summary>
	public enum Types
	{
		[EnumPosition(0)]
		Specialization,
		[EnumPosition(1)]
		Services,
		[EnumPosition(2)]
		Taxation,
		[EnumPosition(3)]
		CityPlanning,
		[EnumPosition(4)]
		Special,
		[EnumPosition(5)]
		Event,
		[EnumPosition(6)]
		Park
	}

	public enum Policies
	{
		/// <summary>
		/// -1 lies outside the packed range. Every real policy is 0 or more, and Forest itself
		/// packs to 0 &lt;&lt; 5 | 0 = 0, so None cannot be 0.
		/// </summary>
		None = -1,
		/// <summary>
		/// The three-argument EnumPosition restarts at 0 for each category name ("Industry",
		/// "Commercial", and so on). The one-argument EnumPosition runs from 0 to 38 across every
		/// policy in declaration order.
		/// </summary>
		[EnumPosition("Industry", null, 0)]
		[EnumPosition(0)]
		Forest = ((int)Types.Specialization << 5) | 0,
		[EnumPosition("Industry", null, 1)]
		[EnumPosition(1)]
		Farming = ((int)Types.Specialization << 5) | 1,
		[EnumPosition("Industry", null, 2)]
		[EnumPosition(2)]
		Oil = ((int)Types.Specialization << 5) | 2,
		[EnumPosition("Industry", null, 3)]
		[EnumPosition(3)]
		Ore = ((int)Types.Specialization << 5) | 3,
		[EnumPosition("Commercial", null, 0)]
		[EnumPosition(4)]
		Leisure = ((int)Types.Specialization << 5) | 4,
		[EnumPosition("Commercial", null, 1)]
		[EnumPosition(5)]
		Tourist = ((int)Types.Specialization << 5) | 5,
		[EnumPosition("Commercial", null, 2)]
		[EnumPosition(6)]
		Organic = ((int)Types.Specialization << 5) | 6,
		[EnumPosition("Residential", null, 0)]
		[EnumPosition(7)]
		Selfsufficient = ((int)Types.Specialization << 5) | 7,
		/// <summary>
		/// Example: Specialization is 0, so Hightech packs to 0 &lt;&lt; 5 | 8 = 8, and 8 &amp; 31
		/// = 8 selects Specialization.Hightech = 1 &lt;&lt; 8 = 256.
		/// </summary>
		[EnumPosition("Office", null, 0)]
		[EnumPosition(8)]
		Hightech = ((int)Types.Specialization << 5) | 8,

		/// <summary>
		/// Example: Services is 1, so PowerSaving is 1 &lt;&lt; 5 = 32, and 32 &amp; 31 = 0 selects
		/// Services.PowerSaving = 1 &lt;&lt; 0.
		/// </summary>
		[EnumPosition("Services", null, 0)]
		[EnumPosition(9)]
		PowerSaving = ((int)Types.Services << 5) | 0,
		[EnumPosition("Services", null, 1)]
		[EnumPosition(10)]
		WaterSaving = ((int)Types.Services << 5) | 1,
		[EnumPosition("Services", null, 2)]
		[EnumPosition(11)]
		PreferParks = ((int)Types.Services << 5) | 2,
		[EnumPosition("Services", null, 3)]
		[EnumPosition(12)]
		RecreationBoost = ((int)Types.Services << 5) | 3,
		[EnumPosition("Services", null, 4)]
		[EnumPosition(13)]
		NoElectricity = ((int)Types.Services << 5) | 4,
		[EnumPosition("Services", null, 5)]
		[EnumPosition(14)]
		OnlyElectricity = ((int)Types.Services << 5) | 5,
		[EnumPosition("Services", null, 6)]
		[EnumPosition(15)]
		ExtraInsulation = ((int)Types.Services << 5) | 6,
		[EnumPosition("Services", null, 7)]
		[EnumPosition(16)]
		HelicopterPriority = ((int)Types.Services << 5) | 7,

		/// <summary>
		/// Taxation is 2, so TaxRaiseResLow is 64 and DontTaxLeisure is 64 | 10 = 74. Bit 10 is the
		/// highest bit any group uses, well inside the 5-bit field that allows up to 31.
		/// </summary>
		[EnumPosition("Taxation", null, 0)]
		[EnumPosition(17)]
		TaxRaiseResLow = ((int)Types.Taxation << 5) | 0,
		[EnumPosition("Taxation", null, 1)]
		[EnumPosition(18)]
		TaxRaiseResHigh = ((int)Types.Taxation << 5) | 1,
		[EnumPosition("Taxation", null, 2)]
		[EnumPosition(19)]
		TaxRaiseComLow = ((int)Types.Taxation << 5) | 2,
		[EnumPosition("Taxation", null, 3)]
		[EnumPosition(20)]
		TaxRaiseComHigh = ((int)Types.Taxation << 5) | 3,
		[EnumPosition("Taxation", null, 4)]
		[EnumPosition(21)]
		TaxRaiseOffice = ((int)Types.Taxation << 5) | 4,
		[EnumPosition("Taxation", null, 5)]
		[EnumPosition(22)]
		TaxLowerResLow = ((int)Types.Taxation << 5) | 5,
		[EnumPosition("Taxation", null, 6)]
		[EnumPosition(23)]
		TaxLowerResHigh = ((int)Types.Taxation << 5) | 6,
		[EnumPosition("Taxation", null, 7)]
		[EnumPosition(24)]
		TaxLowerComLow = ((int)Types.Taxation << 5) | 7,
		[EnumPosition("Taxation", null, 8)]
		[EnumPosition(25)]
		TaxLowerComHigh = ((int)Types.Taxation << 5) | 8,
		[EnumPosition("Taxation", null, 9)]
		[EnumPosition(26)]
		TaxLowerOffice = ((int)Types.Taxation << 5) | 9,
		[EnumPosition("Taxation", null, 10)]
		[EnumPosition(27)]
		DontTaxLeisure = ((int)Types.Taxation << 5) | 10,

		/// <summary>
		/// Event is 5, so PremiumStudio is 5 &lt;&lt; 5 = 160, MatchSecurity is 162, and their bits
		/// 0 to 2 match Event.PremiumStudio to Event.MatchSecurity.
		/// </summary>
		[EnumPosition("Event", null, 0)]
		[EnumPosition(28)]
		PremiumStudio = ((int)Types.Event << 5) | 0,
		[EnumPosition("Event", null, 1)]
		[EnumPosition(29)]
		BandAdvertisement = ((int)Types.Event << 5) | 1,
		[EnumPosition("Event", null, 2)]
		[EnumPosition(30)]
		MatchSecurity = ((int)Types.Event << 5) | 2,

		/// <summary>
		/// Park is 6, so ParkAdvertisement is 192 and FireworksBoost is 199, matching Park flags
		/// bits 0 to 7.
		/// </summary>
		[EnumPosition("Park", null, 0)]
		[EnumPosition(31)]
		ParkAdvertisement = ((int)Types.Park << 5) | 0,
		[EnumPosition("Park", null, 1)]
		[EnumPosition(32)]
		MainPark = ((int)Types.Park << 5) | 1,
		[EnumPosition("Park", null, 2)]
		[EnumPosition(33)]
		NightTours = ((int)Types.Park << 5) | 2,
		[EnumPosition("Park", null, 3)]
		[EnumPosition(34)]
		EvenMoreFun = ((int)Types.Park << 5) | 3,
		[EnumPosition("Park", null, 4)]
		[EnumPosition(35)]
		AnimalEthics = ((int)Types.Park << 5) | 4,
		[EnumPosition("Park", null, 5)]
		[EnumPosition(36)]
		NatureRecycle = ((int)Types.Park << 5) | 5,
		[EnumPosition("Park", null, 6)]
		[EnumPosition(37)]
		FireworksBan = ((int)Types.Park << 5) | 6,
		[EnumPosition("Park", null, 7)]
		[EnumPosition(38)]
		FireworksBoost = ((int)Types.Park << 5) | 7
	}

	/// <summary>
	/// Bit n in each flags enum must equal the low 5 bits of the Policies value with the same name.
	/// A new policy needs an entry in both enums with the same bit, or decoding lands on the wrong
	/// flag.
	/// </summary>
	[Flags]
	public enum Specialization
	{
		None = 0,
		Forest = 1 << 0,
		Farming = 1 << 1,
		Oil = 1 << 2,
		Ore = 1 << 3,
		Leisure = 1 << 4,
		Tourist = 1 << 5,
		Organic = 1 << 6,
		Selfsufficient = 1 << 7,
		Hightech = 1 << 8
	}

	[Flags]
	public enum Services
	{
		None = 0,
		PowerSaving = 1 << 0,
		WaterSaving = 1 << 1,
		PreferParks = 1 << 2,
		RecreationBoost = 1 << 3,
		NoElectricity = 1 << 4,
		OnlyElectricity = 1 << 5,
		ExtraInsulation = 1 << 6,
		HelicopterPriority = 1 << 7
	}

	[Flags]
	public enum Taxation
	{
		None = 0,
		TaxRaiseResLow = 1 << 0,
		TaxRaiseResHigh = 1 << 1,
		TaxRaiseComLow = 1 << 2,
		TaxRaiseComHigh = 1 << 3,
		TaxRaiseOffice = 1 << 4,
		TaxLowerResLow = 1 << 5,
		TaxLowerResHigh = 1 << 6,
		TaxLowerComLow = 1 << 7,
		TaxLowerComHigh = 1 << 8,
		TaxLowerOffice = 1 << 9,
		DontTaxLeisure = 1 << 10
	}

	[Flags]
	public enum CityPlanning
	{
		None = 0
	}

	[Flags]
	public enum Special
	{
		None = 0
	}

	// The first three bits follow Policies (PremiumStudio, BandAdvertisement, MatchSecurity); the
	// advertisement bits are set by the district manager from the parks that exist.
	[Flags]
	public enum Event
	{
		None = 0,
		PremiumStudio = 1 << 0,
		BandAdvertisement = 1 << 1,
		MatchSecurity = 1 << 2,
		/// <summary>
		/// Bits 3 to 6 have no matching Policies value, so no packed policy decodes to them.
		/// </summary>
		CityParkAd = 1 << 3,
		AmusementParkAd = 1 << 4,
		NatureReserveAd = 1 << 5,
		ZooAd = 1 << 6
	}

	[Flags]
	public enum Park
	{
		None = 0,
		ParkAdvertisement = 1 << 0,
		MainPark = 1 << 1,
		NightTours = 1 << 2,
		EvenMoreFun = 1 << 3,
		AnimalEthics = 1 << 4,
		NatureRecycle = 1 << 5,
		FireworksBan = 1 << 6,
		FireworksBoost = 1 << 7
	}
}
