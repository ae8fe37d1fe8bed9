/*
 * Problem is a 64-bit flag set for buildings, nodes and segments, in which bits 0 to 17 are single
 * problems and the top two bits give one severity for the whole set. AddProblems joins two sets,
 * and RemoveProblems clears problems and drops a severity bit once no problem bit is left, so no
 * value ever holds a severity alone after removal. The EnumPosition attributes tie each problem to
 * its icon names and text entry.
 */
using System;
using ColossalFramework;

// The problems shown over buildings, nodes and segments. The problem bits are combined with one
// severity bit (MajorProblem, FatalProblem); each problem has an icon per severity, listed in the
// "Normal", "Major" and "Fatal" positions, and its text key in "Text".
public static class Notification
{
	/// <summary>
	/// The enum is based on ulong because the severity flags sit at bits 62 and 63.
	/// </summary>
	[Flags]
	public enum Problem : ulong
	{
		None = 0uL,
		/// <summary>
		/// Each problem carries the same index, equal to its bit number, in all four positions;
		/// Flood is bit 7 and has index 7 in Text, Normal, Major and Fatal. The Text position names
		/// no sprite.
		/// </summary>
		[EnumPosition("Text", null, 0)]
		[EnumPosition("Normal", "BuildingNotificationElectricity", 0)]
		[EnumPosition("Major", "BuildingNotificationElectricityCritical", 0)]
		[EnumPosition("Fatal", "BuildingNotificationElectricityFatal", 0)]
		Electricity = 1uL << 0,
		[EnumPosition("Text", null, 1)]
		[EnumPosition("Normal", "BuildingNotificationWater", 1)]
		[EnumPosition("Major", "BuildingNotificationWaterCritical", 1)]
		[EnumPosition("Fatal", "BuildingNotificationWaterFatal", 1)]
		Water = 1uL << 1,
		[EnumPosition("Text", null, 2)]
		[EnumPosition("Normal", "BuildingNotificationSewage", 2)]
		[EnumPosition("Major", "BuildingNotificationSewageCritical", 2)]
		[EnumPosition("Fatal", "BuildingNotificationSewageFatal", 2)]
		Sewage = 1uL << 2,
		[EnumPosition("Text", null, 3)]
		[EnumPosition("Normal", "BuildingNotificationHeating", 3)]
		[EnumPosition("Major", "BuildingNotificationHeatingCritical", 3)]
		[EnumPosition("Fatal", "BuildingNotificationHeatingFatal", 3)]
		Heating = 1uL << 3,
		[EnumPosition("Text", null, 4)]
		[EnumPosition("Normal", "BuildingNotificationGarbage", 4)]
		[EnumPosition("Major", "BuildingNotificationGarbageCritical", 4)]
		[EnumPosition("Fatal", "BuildingNotificationGarbageFatal", 4)]
		Garbage = 1uL << 4,
		[EnumPosition("Text", null, 5)]
		[EnumPosition("Normal", "BuildingNotificationCrime", 5)]
		[EnumPosition("Major", "BuildingNotificationCrimeCritical", 5)]
		[EnumPosition("Fatal", "BuildingNotificationCrimeFatal", 5)]
		Crime = 1uL << 5,
		[EnumPosition("Text", null, 6)]
		[EnumPosition("Normal", "BuildingNotificationDeath", 6)]
		[EnumPosition("Major", "BuildingNotificationDeathCritical", 6)]
		[EnumPosition("Fatal", "BuildingNotificationDeathFatal", 6)]
		Death = 1uL << 6,
		[EnumPosition("Text", null, 7)]
		[EnumPosition("Normal", "BuildingNotificationFlood", 7)]
		[EnumPosition("Major", "BuildingNotificationFloodCritical", 7)]
		[EnumPosition("Fatal", "BuildingNotificationFloodFatal", 7)]
		Flood = 1uL << 7,
		[EnumPosition("Text", null, 8)]
		[EnumPosition("Normal", "BuildingNotificationRoadNotConnected", 8)]
		[EnumPosition("Major", "BuildingNotificationRoadNotConnectedCritical", 8)]
		[EnumPosition("Fatal", "BuildingNotificationRoadNotConnectedFatal", 8)]
		RoadNotConnected = 1uL << 8,
		[EnumPosition("Text", null, 9)]
		[EnumPosition("Normal", "BuildingNotificationPathNotConnected", 9)]
		[EnumPosition("Major", "BuildingNotificationPathNotConnectedCritical", 9)]
		[EnumPosition("Fatal", "BuildingNotificationPathNotConnectedFatal", 9)]
		PathNotConnected = 1uL << 9,
		[EnumPosition("Text", null, 10)]
		[EnumPosition("Normal", "BuildingNotificationNoResources", 10)]
		[EnumPosition("Major", "BuildingNotificationNoResourcesCritical", 10)]
		[EnumPosition("Fatal", "BuildingNotificationNoResourcesFatal", 10)]
		NoResources = 1uL << 10,
		[EnumPosition("Text", null, 11)]
		[EnumPosition("Normal", "BuildingNotificationLandValueLow", 11)]
		[EnumPosition("Major", "BuildingNotificationLandValueLowCritical", 11)]
		[EnumPosition("Fatal", "BuildingNotificationLandValueLowFatal", 11)]
		LandValueLow = 1uL << 11,
		[EnumPosition("Text", null, 12)]
		[EnumPosition("Normal", "BuildingNotificationStructureDamaged", 12)]
		[EnumPosition("Major", "BuildingNotificationStructureDamagedCritical", 12)]
		[EnumPosition("Fatal", "BuildingNotificationStructureDamagedFatal", 12)]
		StructureDamaged = 1uL << 12,
		[EnumPosition("Text", null, 13)]
		[EnumPosition("Normal", "BuildingNotificationTooLong", 13)]
		[EnumPosition("Major", "BuildingNotificationTooLongCritical", 13)]
		[EnumPosition("Fatal", "BuildingNotificationTooLongFatal", 13)]
		TooLong = 1uL << 13,
		[EnumPosition("Text", null, 14)]
		[EnumPosition("Normal", "BuildingNotificationNoPark", 14)]
		[EnumPosition("Major", "BuildingNotificationNoParkCritical", 14)]
		[EnumPosition("Fatal", "BuildingNotificationNoParkFatal", 14)]
		NoPark = 1uL << 14,
		[EnumPosition("Text", null, 15)]
		[EnumPosition("Normal", "BuildingNotificationNoMainGate", 15)]
		[EnumPosition("Major", "BuildingNotificationNoMainGateCritical", 15)]
		[EnumPosition("Fatal", "BuildingNotificationNoMainGateFatal", 15)]
		NoMainGate = 1uL << 15,
		[EnumPosition("Text", null, 16)]
		[EnumPosition("Normal", "BuildingNotificationWrongAreaType", 16)]
		[EnumPosition("Major", "BuildingNotificationWrongAreaTypeCritical", 16)]
		[EnumPosition("Fatal", "BuildingNotificationWrongAreaTypeFatal", 16)]
		WrongAreaType = 1uL << 16,
		[EnumPosition("Text", null, 17)]
		[EnumPosition("Normal", "BuildingNotificationNotInIndustryArea", 17)]
		[EnumPosition("Major", "BuildingNotificationNotInIndustryAreaCritical", 17)]
		[EnumPosition("Fatal", "BuildingNotificationNotInIndustryAreaFatal", 17)]
		NotInIndustryArea = 1uL << 17,
		/// <summary>
		/// Bits 18 to 61 have no named value; severity bits are kept apart from the problem bits so
		/// masking with kSeverity separates them.
		/// </summary>
		MajorProblem = 1uL << 62,
		FatalProblem = 1uL << 63
	}

	// The severity bits are not problems themselves.
	private const Problem kSeverity = Problem.MajorProblem | Problem.FatalProblem;

	/// <summary>
	/// A plain union, so severity bits from either side carry over to the whole result: Crime added
	/// to Water|MajorProblem gives Water|Crime|MajorProblem, and Crime now also shows as major.
	/// </summary>
	public static Problem AddProblems(Problem problems1, Problem problems2)
	{
		return problems1 | problems2;
	}

	// Removes the given problems; when no problem is left, the severity goes too.
	public static Problem RemoveProblems(Problem problems1, Problem problems2)
	{
		// Passing only MajorProblem as problems2 clears that severity and keeps every problem bit.
		Problem result = problems1 & ~problems2;
		// Worked case: Water|MajorProblem minus Water leaves MajorProblem, which has no problem
		// bit, so None is returned; Water|Crime|MajorProblem minus Water keeps Crime|MajorProblem.
		if ((result & ~kSeverity) == Problem.None)
		{
			result = Problem.None;
		}
		return result;
	}
}
