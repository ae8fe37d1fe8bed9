/*
 * Keeps queues of incoming and outgoing transfer offers for each reason and pairs them during
 * simulation steps. Each offer is a packed struct holding flags, a priority, an amount, a coarse
 * map position and the posting instance. Callers post offers with AddIncomingOffer or
 * AddOutgoingOffer. SimulationStepImpl maps the low byte of the frame index to at most one reason,
 * and MatchOffers pairs that reason's offers by priority and distance, hands each pair to
 * StartTransfer (which calls a vehicle, citizen or building AI), then empties that reason's
 * queues. UpdateData drops offers whose object has no Info, and the nested Data class saves and
 * restores the queues field by field.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Threading;
using UnityEngine;

/// <summary>
/// Offers live in flat arrays split into blocks of TRANSFER_OFFER_COUNT slots, one block per
/// (reason, priority) pair; the block number is reason * TRANSFER_PRIORITY_COUNT + priority, and a
/// slot is block * TRANSFER_OFFER_COUNT + index. For example, Crime (1) at priority 3 is block 11,
/// and its slots start at 2816.
/// </summary>
public class TransferManager : SimulationManagerBase<TransferManager, TransferProperties>, ISimulationManager
{
	/// <summary>
	/// Packs one offer into a 32-bit flag word plus the InstanceID of the posting object. Bit 0 is
	/// active, bit 1 selects the large position grid, bit 2 is exclude, bits 4-7 hold the priority,
	/// bits 8-15 the amount, bits 16-23 the X cell and bits 24-31 the Z cell.
	/// </summary>
	public struct TransferOffer
	{
		public const uint FLAG_ACTIVE = 1U;

		public const uint FLAG_LARGE_POS = 2U;

		public const uint FLAG_EXCLUDE = 4U;

		/// <summary>
		/// Mask 0xF0, bits 4-7; the Priority setter clamps to 0..7, so bit 7 stays clear.
		/// </summary>
		public const uint FLAG_PRIORITY = 240U;

		/// <summary>
		/// Mask 0xFF00, bits 8-15, so an amount ranges over 0..255.
		/// </summary>
		public const uint FLAG_AMOUNT = 65280U;

		/// <summary>
		/// Bits 16-23 hold the X cell and bits 24-31 (next constant) hold the Z cell, each 0..255
		/// on the grid chosen by FLAG_LARGE_POS.
		/// </summary>
		public const uint FLAG_POSITION_X = 16711680U;

		public const uint FLAG_POSITION_Z = 4278190080U;

		/// <summary>
		/// These are single bits in the top byte (bits 24, 25, 26 and 27). OBJECT_TYPE masks the
		/// whole top byte, the same bits as FLAG_POSITION_Z, and OBJECT_INDEX masks the low 24
		/// bits.
		/// </summary>
		public const uint OBJECT_BUILDING = 16777216U;

		public const uint OBJECT_VEHICLE = 33554432U;

		public const uint OBJECT_CITIZEN = 67108864U;

		public const uint OBJECT_TRANSPORT = 134217728U;

		public const uint OBJECT_TYPE = 4278190080U;

		public const uint OBJECT_INDEX = 16777215U;

		/// <summary>
		/// All packed fields share this word. Each setter first masks out only its own bits and
		/// then ORs in the new value, so setting one field leaves the others intact.
		/// </summary>
		public uint m_flags;

		/// <summary>
		/// Identifies who posted the offer. MatchOffers never pairs two offers with equal m_object.
		/// The Remove methods and UpdateData find offers by this value, and StartTransfer reads its
		/// vehicle, citizen or building index.
		/// </summary>
		public InstanceID m_object;

		/// <summary>
		/// StartTransfer only calls back the object of an active offer. If neither offer in a pair
		/// is active, the match still uses up both amounts but no AI is told.
		/// </summary>
		public bool Active
		{
			get
			{
				return (m_flags & FLAG_ACTIVE) != 0U;
			}
			set
			{
				if (value)
				{
					m_flags |= FLAG_ACTIVE;
				}
				else
				{
					m_flags &= ~FLAG_ACTIVE;
				}
			}
		}

		/// <summary>
		/// An exclude offer restricts which other exclude offers it may pair with; see the
		/// excludePriority rule in MatchOffers.
		/// </summary>
		public bool Exclude
		{
			get
			{
				return (m_flags & FLAG_EXCLUDE) != 0U;
			}
			set
			{
				if (value)
				{
					m_flags |= FLAG_EXCLUDE;
				}
				else
				{
					m_flags &= ~FLAG_EXCLUDE;
				}
			}
		}

		/// <summary>
		/// Out-of-range input is clamped rather than rejected: setting 9 stores 7 and setting -1
		/// stores 0.
		/// </summary>
		public int Priority
		{
			get
			{
				return (int)(m_flags & FLAG_PRIORITY) >> 4;
			}
			set
			{
				m_flags = ((m_flags & ~FLAG_PRIORITY) | (uint)(Mathf.Clamp(value, 0, 7) << 4));
			}
		}

		/// <summary>
		/// Clamped to 0..255, so setting 300 stores 255. MatchOffers keeps updating this field as
		/// partial matches consume the offer.
		/// </summary>
		public int Amount
		{
			get
			{
				return (int)(m_flags & FLAG_AMOUNT) >> 8;
			}
			set
			{
				m_flags = ((m_flags & ~FLAG_AMOUNT) | (uint)(Mathf.Clamp(value, 0, 255) << 8));
			}
		}

		/// <summary>
		/// Raw cell index 0..255 on whichever grid FLAG_LARGE_POS selects. The serializer saves
		/// this raw value, not a world coordinate.
		/// </summary>
		public int PositionX
		{
			get
			{
				return (int)(m_flags & FLAG_POSITION_X) >> 16;
			}
			set
			{
				m_flags = ((m_flags & ~FLAG_POSITION_X) | (uint)(Mathf.Clamp(value, 0, 255) << 16));
			}
		}

		public int PositionZ
		{
			get
			{
				// Unlike the other getters, this one shifts while the value is still a uint.
				// Casting a value with bit 31 set to int first would give a negative number, and
				// the arithmetic shift would then keep it negative.
				return (int)((m_flags & FLAG_POSITION_Z) >> 24);
			}
			set
			{
				m_flags = ((m_flags & ~FLAG_POSITION_Z) | (uint)(Mathf.Clamp(value, 0, 255) << 24));
			}
		}

		/// <summary>
		/// Converts between a world position and a cell on one of two 256 by 256 grids. The small
		/// grid has 37.5-unit cells; the large grid has 270-unit cells. The height is always
		/// dropped and reads back as 0.
		/// </summary>
		public Vector3 Position
		{
			get
			{
				Vector3 result = default(Vector3);
				// The getter returns the centre of the stored cell. Subtracting 127.5 undoes the
				// +128 applied by the setter and adds half a cell.
				if ((m_flags & FLAG_LARGE_POS) != 0U)
				{
					result.x = ((float)((m_flags & FLAG_POSITION_X) >> 16) - 127.5f) * REASON_CELL_SIZE_LARGE;
					result.y = 0f;
					result.z = ((float)((m_flags & FLAG_POSITION_Z) >> 24) - 127.5f) * REASON_CELL_SIZE_LARGE;
				}
				else
				{
					result.x = ((float)((m_flags & FLAG_POSITION_X) >> 16) - 127.5f) * REASON_CELL_SIZE_SMALL;
					result.y = 0f;
					result.z = ((float)((m_flags & FLAG_POSITION_Z) >> 24) - 127.5f) * REASON_CELL_SIZE_SMALL;
				}
				return result;
			}
			set
			{
				// Clears the grid bit and both cell fields together, so no stale bits from the
				// previous grid remain.
				uint flags = m_flags & ~(FLAG_LARGE_POS | FLAG_POSITION_X | FLAG_POSITION_Z);
				// 4800 is 128 * 37.5, the half-width the small grid can hold. A position outside
				// that square on either axis switches both axes to the large grid, which reaches
				// 128 * 270 = 34560. Anything farther is clamped to an edge cell.
				if (value.x < -LARGE_POS_LIMIT || value.x > LARGE_POS_LIMIT || value.z < -LARGE_POS_LIMIT || value.z > LARGE_POS_LIMIT)
				{
					flags |= FLAG_LARGE_POS;
					// Example: x = -6000 gives -6000 / 270 + 128 = 105.78, stored as 105. It reads
					// back as (105 - 127.5) * 270 = -6075, the centre of the cell spanning -6210
					// to -5940.
					flags |= (uint)(Mathf.Clamp((int)(value.x / REASON_CELL_SIZE_LARGE + 128f), 0, 255) << 16);
					flags |= (uint)(Mathf.Clamp((int)(value.z / REASON_CELL_SIZE_LARGE + 128f), 0, 255) << 24);
				}
				else
				{
					// Adding 128 moves the signed cell number into 0..255 before truncation. For
					// example, x = 100 gives 100 / 37.5 + 128 = 130.67, stored as 130, which reads
					// back as (130 - 127.5) * 37.5 = 93.75, the centre of the cell spanning 75 to
					// 112.5.
					flags |= (uint)(Mathf.Clamp((int)(value.x / REASON_CELL_SIZE_SMALL + 128f), 0, 255) << 16);
					flags |= (uint)(Mathf.Clamp((int)(value.z / REASON_CELL_SIZE_SMALL + 128f), 0, 255) << 24);
				}
				m_flags = flags;
			}
		}

		/// <summary>
		/// These accessors read and write through the matching InstanceID properties of m_object.
		/// </summary>
		public ushort Building
		{
			get
			{
				return m_object.Building;
			}
			set
			{
				m_object.Building = value;
			}
		}

		public ushort Vehicle
		{
			get
			{
				return m_object.Vehicle;
			}
			set
			{
				m_object.Vehicle = value;
			}
		}

		public uint Citizen
		{
			get
			{
				return m_object.Citizen;
			}
			set
			{
				m_object.Citizen = value;
			}
		}

		public ushort TransportLine
		{
			get
			{
				return m_object.TransportLine;
			}
			set
			{
				m_object.TransportLine = value;
			}
		}

		public ushort NetSegment
		{
			get
			{
				return m_object.NetSegment;
			}
			set
			{
				m_object.NetSegment = value;
			}
		}
	}

	/// <summary>
	/// Each value indexes the per-reason arrays and picks the block range for that reason. The
	/// values run consecutively from 0 (Garbage) to 105 (LuxuryProducts).
	/// </summary>
	public enum TransferReason
	{
		Garbage = 0,
		Crime,
		Sick,
		Dead,
		Worker0,
		Worker1,
		Worker2,
		Worker3,
		Student1,
		Student2,
		Student3,
		Fire,
		Bus,
		Oil,
		Ore,
		Logs,
		Grain,
		Goods,
		PassengerTrain,
		Coal,
		Family0,
		Family1,
		Family2,
		Family3,
		Single0,
		Single1,
		Single2,
		Single3,
		PartnerYoung,
		PartnerAdult,
		Shopping,
		Petrol,
		Food,
		LeaveCity0,
		LeaveCity1,
		LeaveCity2,
		Entertainment,
		Lumber,
		GarbageMove,
		MetroTrain,
		PassengerPlane,
		PassengerShip,
		DeadMove,
		DummyCar,
		DummyTrain,
		DummyShip,
		DummyPlane,
		Single0B,
		Single1B,
		Single2B,
		Single3B,
		ShoppingB,
		ShoppingC,
		ShoppingD,
		ShoppingE,
		ShoppingF,
		ShoppingG,
		ShoppingH,
		EntertainmentB,
		EntertainmentC,
		EntertainmentD,
		Taxi,
		CriminalMove,
		Tram,
		Snow,
		SnowMove,
		RoadMaintenance,
		SickMove,
		ForestFire,
		Collapsed,
		Collapsed2,
		Fire2,
		Sick2,
		FloodWater,
		EvacuateA,
		EvacuateB,
		EvacuateC,
		EvacuateD,
		EvacuateVipA,
		EvacuateVipB,
		EvacuateVipC,
		EvacuateVipD,
		Ferry,
		CableCar,
		Blimp,
		Monorail,
		TouristBus,
		ParkMaintenance,
		TouristA,
		TouristB,
		TouristC,
		TouristD,
		Mail,
		UnsortedMail,
		SortedMail,
		OutgoingMail,
		IncomingMail,
		AnimalProducts,
		Flours,
		Paper,
		PlanedTimber,
		Petroleum,
		Plastics,
		Glass,
		Metals,
		LuxuryProducts,
		/// <summary>
		/// GetFrameReason returns None on frames that have no reason, and MatchOffers returns at
		/// once for it. The Add and Remove methods expect a reason below TRANSFER_REASON_COUNT.
		/// </summary>
		None = 255
	}

	/// <summary>
	/// These sizes define the array layout and block arithmetic. The Data class writes the literal
	/// values 8 and 256 in place of the last two, so they must stay in step with it.
	/// </summary>
	public const int TRANSFER_REASON_COUNT = 128;

	public const int TRANSFER_PRIORITY_COUNT = 8;

	public const int TRANSFER_OFFER_COUNT = 256;

	/// <summary>
	/// Cell edge lengths for the two position grids. With 256 cells per axis, the small grid spans
	/// 9600 units and the large grid spans 69120 units.
	/// </summary>
	public const float REASON_CELL_SIZE_SMALL = 37.5f;

	public const float REASON_CELL_SIZE_LARGE = 270f;

	/// <summary>
	/// Half-width of the square the small grid can encode. The Position setter compares each axis
	/// against it to choose the grid.
	/// </summary>
	public const float LARGE_POS_LIMIT = 4800f;

	public int m_unitCount;

	/// <summary>
	/// 128 * 8 * 256 = 262144 slots per array. Within a block, only the first m_..Count entries are
	/// live; later slots keep stale data that nothing reads.
	/// </summary>
	private TransferOffer[] m_outgoingOffers;

	private TransferOffer[] m_incomingOffers;

	/// <summary>
	/// Live offers per block, 0..256. A byte could not hold 256, so these are ushort.
	/// </summary>
	private ushort[] m_outgoingCount;

	private ushort[] m_incomingCount;

	/// <summary>
	/// Per-reason total of Amount over posted offers. Add raises it, Remove and UpdateData lower
	/// it, the save file stores it, and MatchOffers resets it to 0 after a pass without lowering it
	/// match by match.
	/// </summary>
	private int[] m_outgoingAmount;

	private int[] m_incomingAmount;

	/// <summary>
	/// Allocates every queue at full size once, so adding or removing offers never allocates
	/// memory.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		m_outgoingOffers = new TransferOffer[TRANSFER_REASON_COUNT * TRANSFER_PRIORITY_COUNT * TRANSFER_OFFER_COUNT];
		m_incomingOffers = new TransferOffer[TRANSFER_REASON_COUNT * TRANSFER_PRIORITY_COUNT * TRANSFER_OFFER_COUNT];
		m_outgoingCount = new ushort[TRANSFER_REASON_COUNT * TRANSFER_PRIORITY_COUNT];
		m_incomingCount = new ushort[TRANSFER_REASON_COUNT * TRANSFER_PRIORITY_COUNT];
		m_outgoingAmount = new int[TRANSFER_REASON_COUNT];
		m_incomingAmount = new int[TRANSFER_REASON_COUNT];
	}

	/// <summary>
	/// Weight of squared distance in the match score, score = tier / (1 + d² * m), so a larger m
	/// makes distance matter more. At 100 units, d² = 10000: Crime (1E-05) gives a divisor of 1.1,
	/// while Garbage (5E-07) gives only 1.005. Negative values invert the preference toward distant
	/// partners. Unlisted reasons get 1E-07.
	/// </summary>
	private static float GetDistanceMultiplier(TransferReason material)
	{
		switch (material)
		{
		case TransferReason.Garbage:
			return 5E-07f;
		case TransferReason.Crime:
			return 1E-05f;
		case TransferReason.Sick:
			return 1E-06f;
		case TransferReason.Dead:
			return 1E-05f;
		case TransferReason.Worker0:
			return 1E-07f;
		case TransferReason.Worker1:
			return 1E-07f;
		case TransferReason.Worker2:
			return 1E-07f;
		case TransferReason.Worker3:
			return 1E-07f;
		case TransferReason.Student1:
			return 2E-07f;
		case TransferReason.Student2:
			return 2E-07f;
		case TransferReason.Student3:
			return 2E-07f;
		case TransferReason.Fire:
			return 1E-05f;
		case TransferReason.Bus:
			return 1E-05f;
		case TransferReason.Oil:
			return 1E-07f;
		case TransferReason.Ore:
			return 1E-07f;
		case TransferReason.Logs:
			return 1E-07f;
		case TransferReason.Grain:
			return 1E-07f;
		case TransferReason.Goods:
			return 1E-07f;
		case TransferReason.PassengerTrain:
			return 1E-05f;
		case TransferReason.Coal:
			return 1E-07f;
		case TransferReason.Family0:
			return 1E-08f;
		case TransferReason.Family1:
			return 1E-08f;
		case TransferReason.Family2:
			return 1E-08f;
		case TransferReason.Family3:
			return 1E-08f;
		case TransferReason.Single0:
			return 1E-08f;
		case TransferReason.Single1:
			return 1E-08f;
		case TransferReason.Single2:
			return 1E-08f;
		case TransferReason.Single3:
			return 1E-08f;
		case TransferReason.PartnerYoung:
			return 1E-08f;
		case TransferReason.PartnerAdult:
			return 1E-08f;
		case TransferReason.Shopping:
			return 2E-07f;
		case TransferReason.Petrol:
			return 1E-07f;
		case TransferReason.Food:
			return 1E-07f;
		case TransferReason.LeaveCity0:
			return 1E-08f;
		case TransferReason.LeaveCity1:
			return 1E-08f;
		case TransferReason.LeaveCity2:
			return 1E-08f;
		case TransferReason.Entertainment:
			return 2E-07f;
		case TransferReason.Lumber:
			return 1E-07f;
		case TransferReason.GarbageMove:
			return 5E-07f;
		case TransferReason.MetroTrain:
			return 1E-05f;
		case TransferReason.PassengerPlane:
			return 1E-05f;
		case TransferReason.PassengerShip:
			return 1E-05f;
		case TransferReason.DeadMove:
			return 5E-07f;
		// The four Dummy reasons use a negative weight, which sends MatchOffers to its
		// far-preferring score formula and disables its early stop.
		case TransferReason.DummyCar:
			return -1E-08f;
		case TransferReason.DummyTrain:
			return -1E-08f;
		case TransferReason.DummyShip:
			return -1E-08f;
		case TransferReason.DummyPlane:
			return -1E-08f;
		case TransferReason.Single0B:
			return 1E-08f;
		case TransferReason.Single1B:
			return 1E-08f;
		case TransferReason.Single2B:
			return 1E-08f;
		case TransferReason.Single3B:
			return 1E-08f;
		case TransferReason.ShoppingB:
			return 2E-07f;
		case TransferReason.ShoppingC:
			return 2E-07f;
		case TransferReason.ShoppingD:
			return 2E-07f;
		case TransferReason.ShoppingE:
			return 2E-07f;
		case TransferReason.ShoppingF:
			return 2E-07f;
		case TransferReason.ShoppingG:
			return 2E-07f;
		case TransferReason.ShoppingH:
			return 2E-07f;
		case TransferReason.EntertainmentB:
			return 2E-07f;
		case TransferReason.EntertainmentC:
			return 2E-07f;
		case TransferReason.EntertainmentD:
			return 2E-07f;
		case TransferReason.Taxi:
			return 1E-05f;
		case TransferReason.CriminalMove:
			return 5E-07f;
		case TransferReason.Tram:
			return 1E-05f;
		case TransferReason.Snow:
			return 5E-07f;
		case TransferReason.SnowMove:
			return 5E-07f;
		case TransferReason.RoadMaintenance:
			return 5E-07f;
		case TransferReason.SickMove:
			return 1E-07f;
		case TransferReason.ForestFire:
			return 1E-05f;
		case TransferReason.Collapsed:
			return 1E-05f;
		case TransferReason.Collapsed2:
			return 1E-05f;
		case TransferReason.Fire2:
			return 1E-05f;
		case TransferReason.Sick2:
			return 1E-06f;
		case TransferReason.FloodWater:
			return 5E-07f;
		case TransferReason.EvacuateA:
			return 1E-05f;
		case TransferReason.EvacuateB:
			return 1E-05f;
		case TransferReason.EvacuateC:
			return 1E-05f;
		case TransferReason.EvacuateD:
			return 1E-05f;
		case TransferReason.EvacuateVipA:
			return 1E-05f;
		case TransferReason.EvacuateVipB:
			return 1E-05f;
		case TransferReason.EvacuateVipC:
			return 1E-05f;
		case TransferReason.EvacuateVipD:
			return 1E-05f;
		case TransferReason.Ferry:
			return 1E-05f;
		case TransferReason.CableCar:
			return 1E-05f;
		case TransferReason.Blimp:
			return 1E-05f;
		case TransferReason.Monorail:
			return 1E-05f;
		case TransferReason.TouristBus:
			return 1E-05f;
		case TransferReason.ParkMaintenance:
			return 5E-07f;
		case TransferReason.TouristA:
			return 2E-07f;
		case TransferReason.TouristB:
			return 2E-07f;
		case TransferReason.TouristC:
			return 2E-07f;
		case TransferReason.TouristD:
			return 2E-07f;
		case TransferReason.Mail:
			return 1E-05f;
		case TransferReason.UnsortedMail:
			return 5E-07f;
		case TransferReason.SortedMail:
			return 5E-07f;
		case TransferReason.OutgoingMail:
			return 5E-07f;
		case TransferReason.IncomingMail:
			return 5E-07f;
		case TransferReason.AnimalProducts:
			return 1E-07f;
		case TransferReason.Flours:
			return 1E-07f;
		case TransferReason.Paper:
			return 1E-07f;
		case TransferReason.PlanedTimber:
			return 1E-07f;
		case TransferReason.Petroleum:
			return 1E-07f;
		case TransferReason.Plastics:
			return 1E-07f;
		case TransferReason.Glass:
			return 1E-07f;
		case TransferReason.Metals:
			return 1E-07f;
		case TransferReason.LuxuryProducts:
			return 1E-07f;
		default:
			return 1E-07f;
		}
	}

	/// <summary>
	/// Maps the frame index, already masked to 0..255, to the one reason matched on that frame.
	/// Every listed case is odd. Any other index returns None, so nothing is matched on that frame.
	/// Each case therefore triggers one matching pass for its reason every 256 frames.
	/// </summary>
	private static TransferReason GetFrameReason(int frameIndex)
	{
		switch (frameIndex)
		{
		case 1:
			return TransferReason.Snow;
		case 3:
			return TransferReason.Garbage;
		case 5:
			return TransferReason.Metals;
		case 7:
			return TransferReason.Worker0;
		case 9:
			return TransferReason.TouristA;
		case 11:
			return TransferReason.Fire;
		case 15:
			return TransferReason.Goods;
		case 17:
			return TransferReason.Sick2;
		case 19:
			return TransferReason.Shopping;
		case 23:
			return TransferReason.DummyCar;
		case 25:
			return TransferReason.IncomingMail;
		case 27:
			return TransferReason.Single0;
		case 29:
			return TransferReason.EvacuateA;
		case 31:
			return TransferReason.LeaveCity0;
		case 33:
			return TransferReason.ForestFire;
		case 35:
			return TransferReason.Entertainment;
		case 39:
			return TransferReason.PartnerYoung;
		case 41:
			return TransferReason.UnsortedMail;
		case 43:
			return TransferReason.Grain;
		case 47:
			return TransferReason.Family0;
		case 49:
			return TransferReason.FloodWater;
		case 51:
			return TransferReason.ShoppingB;
		case 55:
			return TransferReason.PassengerShip;
		case 57:
			return TransferReason.AnimalProducts;
		case 59:
			return TransferReason.Single1;
		case 61:
			return TransferReason.EvacuateVipA;
		case 63:
			return TransferReason.Oil;
		case 65:
			return TransferReason.RoadMaintenance;
		case 67:
			return TransferReason.Crime;
		case 69:
			return TransferReason.LuxuryProducts;
		case 71:
			return TransferReason.Worker1;
		case 73:
			return TransferReason.TouristB;
		case 75:
			return TransferReason.Bus;
		case 79:
			return TransferReason.Student1;
		case 81:
			return TransferReason.Ferry;
		case 83:
			return TransferReason.ShoppingC;
		case 87:
			return TransferReason.DummyTrain;
		case 89:
			return TransferReason.Flours;
		case 91:
			return TransferReason.Single2;
		case 93:
			return TransferReason.EvacuateB;
		case 95:
			return TransferReason.LeaveCity1;
		case 97:
			return TransferReason.Collapsed;
		case 99:
			return TransferReason.EntertainmentB;
		case 103:
			return TransferReason.GarbageMove;
		case 105:
			return TransferReason.Mail;
		case 107:
			return TransferReason.Lumber;
		case 111:
			return TransferReason.Family1;
		case 113:
			return TransferReason.CableCar;
		case 115:
			return TransferReason.ShoppingD;
		case 119:
			return TransferReason.CriminalMove;
		case 121:
			return TransferReason.Paper;
		case 123:
			return TransferReason.Single3;
		case 125:
			return TransferReason.EvacuateVipB;
		case 127:
			return TransferReason.Coal;
		case 129:
			return TransferReason.SnowMove;
		case 131:
			return TransferReason.Sick;
		case 135:
			return TransferReason.Worker2;
		case 137:
			return TransferReason.TouristC;
		case 139:
			return TransferReason.PassengerTrain;
		case 143:
			return TransferReason.Student2;
		case 145:
			return TransferReason.Blimp;
		case 147:
			return TransferReason.ShoppingE;
		case 151:
			return TransferReason.DummyShip;
		case 153:
			return TransferReason.PlanedTimber;
		case 155:
			return TransferReason.Single0B;
		case 157:
			return TransferReason.EvacuateC;
		case 159:
			return TransferReason.LeaveCity2;
		case 161:
			return TransferReason.Collapsed2;
		case 163:
			return TransferReason.EntertainmentC;
		case 167:
			return TransferReason.PartnerAdult;
		case 169:
			return TransferReason.SortedMail;
		case 171:
			return TransferReason.Food;
		case 175:
			return TransferReason.Family2;
		case 177:
			return TransferReason.Monorail;
		case 179:
			return TransferReason.ShoppingF;
		case 183:
			return TransferReason.Taxi;
		case 185:
			return TransferReason.Petroleum;
		case 187:
			return TransferReason.Single1B;
		case 189:
			return TransferReason.EvacuateVipC;
		case 191:
			return TransferReason.Petrol;
		case 193:
			return TransferReason.SickMove;
		case 195:
			return TransferReason.Dead;
		case 199:
			return TransferReason.Worker3;
		case 201:
			return TransferReason.TouristD;
		case 203:
			return TransferReason.MetroTrain;
		case 207:
			return TransferReason.Student3;
		case 209:
			return TransferReason.TouristBus;
		case 211:
			return TransferReason.ShoppingG;
		case 215:
			return TransferReason.DummyPlane;
		case 217:
			return TransferReason.Plastics;
		case 219:
			return TransferReason.Single2B;
		case 221:
			return TransferReason.EvacuateD;
		case 223:
			return TransferReason.PassengerPlane;
		case 225:
			return TransferReason.Fire2;
		case 227:
			return TransferReason.EntertainmentD;
		case 231:
			return TransferReason.DeadMove;
		case 233:
			return TransferReason.OutgoingMail;
		case 235:
			return TransferReason.Logs;
		case 239:
			return TransferReason.Family3;
		case 241:
			return TransferReason.ParkMaintenance;
		case 243:
			return TransferReason.ShoppingH;
		case 247:
			return TransferReason.Tram;
		case 249:
			return TransferReason.Glass;
		case 251:
			return TransferReason.Single3B;
		case 253:
			return TransferReason.EvacuateVipD;
		case 255:
			return TransferReason.Ore;
		default:
			return TransferReason.None;
		}
	}

	/// <summary>
	/// Runs one full matching pass for one reason. Priorities are handled from highest to lowest.
	/// Within a priority, the loop alternates between taking one incoming offer and finding its
	/// best outgoing partner, and taking one outgoing offer and finding its best incoming partner.
	/// An offer keeps matching until its amount is used up or nothing qualifies. Used-up offers are
	/// swap-removed from their blocks. At the end, all queues and totals for the reason are
	/// cleared, so offers left unmatched are dropped.
	/// </summary>
	private void MatchOffers(TransferReason material)
	{
		// This guard is what makes frames without a reason a no-op. Without it, None (255) would
		// index past the per-reason arrays.
		if (material == TransferReason.None)
		{
			return;
		}
		float distanceMultiplier = GetDistanceMultiplier(material);
		float sqrMultiplier;
		if (distanceMultiplier != 0f)
		{
			// Squared distance below which a candidate loses less than about 1% of its tier score,
			// since d² * m < 0.01. This lets a scan stop early. For Garbage, 0.01 / 5E-07 = 20000,
			// so candidates within about 141 units end the scan. A negative multiplier makes this
			// negative, so the early stop never fires.
			sqrMultiplier = 0.01f / distanceMultiplier;
		}
		else
		{
			sqrMultiplier = 0f;
		}
		// Higher-priority offers claim partners first, including partners from lower priorities,
		// before lower blocks get their own turn.
		for (int priority = TRANSFER_PRIORITY_COUNT - 1; priority >= 0; priority--)
		{
			int offerBlock = (int)material * TRANSFER_PRIORITY_COUNT + priority;
			int incomingCount = m_incomingCount[offerBlock];
			int outgoingCount = m_outgoingCount[offerBlock];
			int incomingIndex = 0;
			int outgoingIndex = 0;
			// Taking one offer from each side per round keeps either side from claiming every
			// nearby partner before the other side searches.
			while (incomingIndex < incomingCount || outgoingIndex < outgoingCount)
			{
				if (incomingIndex < incomingCount)
				{
					TransferOffer incoming = m_incomingOffers[offerBlock * TRANSFER_OFFER_COUNT + incomingIndex];
					Vector3 position = incoming.Position;
					int amount = incoming.Amount;
					// The loop repeats the search while a match leaves amount over, and leaves via
					// the break at the bottom once the offer is used up or has no partner left.
					while (true)
					{
						// Two offers pair only if their priorities sum to at least 2. At priority
						// 7 the search reaches down to 0, at priority 1 it reaches only 1, and at
						// priority 0 the loop below never runs, so a priority-0 offer only ever
						// matches when a partner of priority 2 or more picks it.
						int minPriority = Mathf.Max(0, 2 - priority);
						// When the searching offer is also exclude, an exclude candidate needs a
						// priority sum of at least 3. For example, an exclude searcher at priority
						// 1 skips exclude candidates at priority 1 but may still take plain ones
						// at 1.
						int excludePriority = (!incoming.Exclude) ? minPriority : Mathf.Max(0, 3 - priority);
						int bestPriority = -1;
						int bestIndex = -1;
						float bestScore = -1f;
						// Outgoing offers before outgoingIndex in this same block have already
						// searched the incoming pool and kept amount only because nothing
						// qualified, so the first scan skips them. Lower blocks are scanned from
						// 0.
						int startIndex = outgoingIndex;
						for (int otherPriority = priority; otherPriority >= minPriority; otherPriority--)
						{
							int otherBlock = (int)material * TRANSFER_PRIORITY_COUNT + otherPriority;
							int otherCount = m_outgoingCount[otherBlock];
							// Tier value p + 0.1 is the highest score any candidate in this tier
							// can reach. It is also the ceiling the check below compares against.
							float priorityScore = (float)otherPriority + 0.1f;
							// Scores never exceed their tier value, so once the best found is at
							// least this tier's ceiling, no lower tier can beat it. For example, a
							// score of 3.05 found at priority 4 stops the search before the
							// priority-2 tier, whose ceiling is 2.1.
							if (bestScore >= priorityScore)
							{
								break;
							}
							for (int otherIndex = startIndex; otherIndex < otherCount; otherIndex++)
							{
								TransferOffer transferOffer = m_outgoingOffers[otherBlock * TRANSFER_OFFER_COUNT + otherIndex];
								// An object's own outgoing and incoming offers for the same reason
								// are never paired with each other.
								if (incoming.m_object == transferOffer.m_object)
								{
									continue;
								}
								if (transferOffer.Exclude && otherPriority < excludePriority)
								{
									continue;
								}
								float sqrDistance = Vector3.SqrMagnitude(transferOffer.Position - position);
								float score;
								if (distanceMultiplier < 0f)
								{
									// Far-preferring score for negative multipliers, ranging from
									// 0 at zero distance up toward p. For example, tier 7.1 with
									// d² = 1e8 and m = -1E-08 gives 1 + 1 = 2, so the score is 7.1
									// - 3.55 = 3.55. A zero-distance score of 0 still beats the
									// starting bestScore of -1.
									score = priorityScore - priorityScore / (1f - sqrDistance * distanceMultiplier);
								}
								else
								{
									// For example, tier 7.1 for Garbage with d² = 2e6 (about 1414
									// units) gives 1 + 1 = 2, so the score is 3.55. At zero
									// distance the score is the full 7.1.
									score = priorityScore / (1f + sqrDistance * distanceMultiplier);
								}
								if (score > bestScore)
								{
									bestPriority = otherPriority;
									bestIndex = otherIndex;
									bestScore = score;
									// A candidate this close already scores within about 1% of its
									// tier ceiling, so the rest of this block is not scanned.
									// Lower tiers are then cut off by the check at the top of the
									// loop.
									if (sqrDistance < sqrMultiplier)
									{
										break;
									}
								}
							}
							startIndex = 0;
						}
						if (bestPriority != -1)
						{
							int matchBlock = (int)material * TRANSFER_PRIORITY_COUNT + bestPriority;
							TransferOffer offerOut = m_outgoingOffers[matchBlock * TRANSFER_OFFER_COUNT + bestIndex];
							int outAmount = offerOut.Amount;
							// The transfer moves the smaller of the two amounts. For example,
							// incoming 5 against outgoing 3 moves 3: the outgoing offer is
							// removed, and the incoming offer searches again with 2 left. A zero
							// amount starts no transfer, but the offer is still removed.
							int delta = Mathf.Min(amount, outAmount);
							if (delta != 0)
							{
								StartTransfer(material, offerOut, incoming, delta);
							}
							amount -= delta;
							outAmount -= delta;
							// Swap-remove: the block's last offer moves into the freed slot. That
							// slot is at or after the current search start, so the moved offer is
							// still visited later.
							if (outAmount == 0)
							{
								int lastIndex = m_outgoingCount[matchBlock] - 1;
								m_outgoingCount[matchBlock] = (ushort)lastIndex;
								m_outgoingOffers[matchBlock * TRANSFER_OFFER_COUNT + bestIndex] = m_outgoingOffers[matchBlock * TRANSFER_OFFER_COUNT + lastIndex];
								// The local loop bound must shrink too when the removed offer sits
								// in the block being walked, or the loop would read a stale tail
								// slot.
								if (matchBlock == offerBlock)
								{
									outgoingCount = lastIndex;
								}
							}
							else
							{
								offerOut.Amount = outAmount;
								m_outgoingOffers[matchBlock * TRANSFER_OFFER_COUNT + bestIndex] = offerOut;
							}
							// Updating the local copy means the next StartTransfer for this offer
							// passes its remaining amount, not its original one.
							incoming.Amount = amount;
							if (amount != 0)
							{
								continue;
							}
						}
						// A used-up offer is swap-removed without advancing incomingIndex, so the
						// offer moved into this slot gets its turn next. An offer with amount left
						// but no partner is written back and skipped.
						if (amount == 0)
						{
							incomingCount--;
							m_incomingCount[offerBlock] = (ushort)incomingCount;
							m_incomingOffers[offerBlock * TRANSFER_OFFER_COUNT + incomingIndex] = m_incomingOffers[offerBlock * TRANSFER_OFFER_COUNT + incomingCount];
						}
						else
						{
							incoming.Amount = amount;
							m_incomingOffers[offerBlock * TRANSFER_OFFER_COUNT + incomingIndex] = incoming;
							incomingIndex++;
						}
						break;
					}
				}
				// Once this block has no outgoing offers left to process, control returns to the
				// loop condition, which keeps going while incoming offers remain.
				if (outgoingIndex >= outgoingCount)
				{
					continue;
				}
				TransferOffer outgoing = m_outgoingOffers[offerBlock * TRANSFER_OFFER_COUNT + outgoingIndex];
				Vector3 outgoingPosition = outgoing.Position;
				int outgoingAmount = outgoing.Amount;
				// Mirrors the incoming search with the roles swapped: this outgoing offer scans
				// incoming blocks from its own priority downward, under the same tier, exclusion
				// and early-stop rules.
				while (true)
				{
					int minPriority = Mathf.Max(0, 2 - priority);
					int excludePriority = (!outgoing.Exclude) ? minPriority : Mathf.Max(0, 3 - priority);
					int bestPriority = -1;
					int bestIndex = -1;
					float bestScore = -1f;
					// Incoming offers before incomingIndex in this block already had their turn
					// against the outgoing pool, so the first scan starts after them.
					int startIndex = incomingIndex;
					for (int otherPriority = priority; otherPriority >= minPriority; otherPriority--)
					{
						int otherBlock = (int)material * TRANSFER_PRIORITY_COUNT + otherPriority;
						int otherCount = m_incomingCount[otherBlock];
						float priorityScore = (float)otherPriority + 0.1f;
						if (bestScore >= priorityScore)
						{
							break;
						}
						for (int otherIndex = startIndex; otherIndex < otherCount; otherIndex++)
						{
							TransferOffer transferOffer = m_incomingOffers[otherBlock * TRANSFER_OFFER_COUNT + otherIndex];
							if (outgoing.m_object == transferOffer.m_object)
							{
								continue;
							}
							if (transferOffer.Exclude && otherPriority < excludePriority)
							{
								continue;
							}
							float sqrDistance = Vector3.SqrMagnitude(transferOffer.Position - outgoingPosition);
							float score;
							if (distanceMultiplier < 0f)
							{
								score = priorityScore - priorityScore / (1f - sqrDistance * distanceMultiplier);
							}
							else
							{
								score = priorityScore / (1f + sqrDistance * distanceMultiplier);
							}
							if (score > bestScore)
							{
								bestPriority = otherPriority;
								bestIndex = otherIndex;
								bestScore = score;
								if (sqrDistance < sqrMultiplier)
								{
									break;
								}
							}
						}
						startIndex = 0;
					}
					if (bestPriority != -1)
					{
						int matchBlock = (int)material * TRANSFER_PRIORITY_COUNT + bestPriority;
						TransferOffer offerIn = m_incomingOffers[matchBlock * TRANSFER_OFFER_COUNT + bestIndex];
						int inAmount = offerIn.Amount;
						int delta = Mathf.Min(outgoingAmount, inAmount);
						if (delta != 0)
						{
							StartTransfer(material, outgoing, offerIn, delta);
						}
						outgoingAmount -= delta;
						inAmount -= delta;
						// If the partner is used up, it is swap-removed from its incoming block.
						// When that is the block being walked, the local incomingCount is updated
						// as well.
						if (inAmount == 0)
						{
							int lastIndex = m_incomingCount[matchBlock] - 1;
							m_incomingCount[matchBlock] = (ushort)lastIndex;
							m_incomingOffers[matchBlock * TRANSFER_OFFER_COUNT + bestIndex] = m_incomingOffers[matchBlock * TRANSFER_OFFER_COUNT + lastIndex];
							if (matchBlock == offerBlock)
							{
								incomingCount = lastIndex;
							}
						}
						else
						{
							offerIn.Amount = inAmount;
							m_incomingOffers[matchBlock * TRANSFER_OFFER_COUNT + bestIndex] = offerIn;
						}
						outgoing.Amount = outgoingAmount;
						if (outgoingAmount != 0)
						{
							continue;
						}
					}
					// Same bookkeeping as for the incoming side: a used-up offer is removed in
					// place without advancing, and an offer with amount left is written back and
					// skipped.
					if (outgoingAmount == 0)
					{
						outgoingCount--;
						m_outgoingCount[offerBlock] = (ushort)outgoingCount;
						m_outgoingOffers[offerBlock * TRANSFER_OFFER_COUNT + outgoingIndex] = m_outgoingOffers[offerBlock * TRANSFER_OFFER_COUNT + outgoingCount];
					}
					else
					{
						outgoing.Amount = outgoingAmount;
						m_outgoingOffers[offerBlock * TRANSFER_OFFER_COUNT + outgoingIndex] = outgoing;
						outgoingIndex++;
					}
					break;
				}
			}
		}
		// Clears every block of this reason once all priorities are done. Offers left unmatched
		// are dropped here, so anything still needed has to be posted again before this reason's
		// next frame comes round.
		for (int i = 0; i < TRANSFER_PRIORITY_COUNT; i++)
		{
			int block = (int)material * TRANSFER_PRIORITY_COUNT + i;
			m_incomingCount[block] = 0;
			m_outgoingCount[block] = 0;
		}
		m_incomingAmount[(int)material] = 0;
		m_outgoingAmount[(int)material] = 0;
	}

	/// <summary>
	/// Tells exactly one party about a match. Candidates are tried in a fixed order: incoming
	/// vehicle, outgoing vehicle, incoming citizen, outgoing citizen, outgoing building, then
	/// incoming building. The first active offer with a nonzero index of that kind is chosen. Its
	/// AI receives the other side's offer with Amount set to the matched delta.
	/// </summary>
	private void StartTransfer(TransferReason material, TransferOffer offerOut, TransferOffer offerIn, int delta)
	{
		bool incomingActive = offerIn.Active;
		bool outgoingActive = offerOut.Active;
		if (incomingActive && offerIn.Vehicle != 0)
		{
			VehicleManager instance = Singleton<VehicleManager>.instance;
			ushort vehicle = offerIn.Vehicle;
			VehicleInfo info = instance.m_vehicles.m_buffer[vehicle].Info;
			// The offers are struct copies, so overwriting Amount here changes only what the AI
			// sees, not the queued offer.
			offerOut.Amount = delta;
			info.m_vehicleAI.StartTransfer(vehicle, ref instance.m_vehicles.m_buffer[vehicle], material, offerOut);
		}
		else if (outgoingActive && offerOut.Vehicle != 0)
		{
			VehicleManager instance = Singleton<VehicleManager>.instance;
			ushort vehicle = offerOut.Vehicle;
			VehicleInfo info = instance.m_vehicles.m_buffer[vehicle].Info;
			offerIn.Amount = delta;
			info.m_vehicleAI.StartTransfer(vehicle, ref instance.m_vehicles.m_buffer[vehicle], material, offerIn);
		}
		else if (incomingActive && offerIn.Citizen != 0)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			uint citizen = offerIn.Citizen;
			CitizenInfo citizenInfo = instance.m_citizens.m_buffer[citizen].GetCitizenInfo(citizen);
			// A citizen with no CitizenInfo ends the dispatch here; the building branches below
			// are not tried as a fallback.
			if (citizenInfo != null)
			{
				offerOut.Amount = delta;
				citizenInfo.m_citizenAI.StartTransfer(citizen, ref instance.m_citizens.m_buffer[citizen], material, offerOut);
			}
		}
		else if (outgoingActive && offerOut.Citizen != 0)
		{
			CitizenManager instance = Singleton<CitizenManager>.instance;
			uint citizen = offerOut.Citizen;
			CitizenInfo citizenInfo = instance.m_citizens.m_buffer[citizen].GetCitizenInfo(citizen);
			if (citizenInfo != null)
			{
				offerIn.Amount = delta;
				citizenInfo.m_citizenAI.StartTransfer(citizen, ref instance.m_citizens.m_buffer[citizen], material, offerIn);
			}
		}
		else if (outgoingActive && offerOut.Building != 0)
		{
			BuildingManager instance = Singleton<BuildingManager>.instance;
			ushort building = offerOut.Building;
			BuildingInfo info = instance.m_buildings.m_buffer[building].Info;
			offerIn.Amount = delta;
			info.m_buildingAI.StartTransfer(building, ref instance.m_buildings.m_buffer[building], material, offerIn);
		}
		else if (incomingActive && offerIn.Building != 0)
		{
			BuildingManager instance = Singleton<BuildingManager>.instance;
			ushort building = offerIn.Building;
			BuildingInfo info = instance.m_buildings.m_buffer[building].Info;
			offerOut.Amount = delta;
			info.m_buildingAI.StartTransfer(building, ref instance.m_buildings.m_buffer[building], material, offerOut);
		}
	}

	/// <summary>
	/// Queues the offer in the block of its own priority. If that block already holds 256 offers,
	/// the next lower priority is tried, down to 0. If every block is full, the offer is silently
	/// dropped and the amount total stays unchanged. An offer placed in a lower block keeps its
	/// original Priority bits.
	/// </summary>
	public void AddOutgoingOffer(TransferReason material, TransferOffer offer)
	{
		for (int priority = offer.Priority; priority >= 0; priority--)
		{
			int block = (int)material * TRANSFER_PRIORITY_COUNT + priority;
			int count = m_outgoingCount[block];
			if (count < TRANSFER_OFFER_COUNT)
			{
				int index = block * TRANSFER_OFFER_COUNT + count;
				m_outgoingOffers[index] = offer;
				m_outgoingCount[block] = (ushort)(count + 1);
				m_outgoingAmount[(int)material] += offer.Amount;
				break;
			}
		}
	}

	/// <summary>
	/// Same placement and overflow rule as AddOutgoingOffer, applied to the incoming queues.
	/// </summary>
	public void AddIncomingOffer(TransferReason material, TransferOffer offer)
	{
		for (int priority = offer.Priority; priority >= 0; priority--)
		{
			int block = (int)material * TRANSFER_PRIORITY_COUNT + priority;
			int count = m_incomingCount[block];
			if (count < TRANSFER_OFFER_COUNT)
			{
				int index = block * TRANSFER_OFFER_COUNT + count;
				m_incomingOffers[index] = offer;
				m_incomingCount[block] = (ushort)(count + 1);
				m_incomingAmount[(int)material] += offer.Amount;
				break;
			}
		}
	}

	/// <summary>
	/// Removes every outgoing offer of this reason whose m_object matches, at any priority. Only
	/// m_object is compared, so offer's other fields do not matter. Each removed amount is
	/// subtracted from the total.
	/// </summary>
	public void RemoveOutgoingOffer(TransferReason material, TransferOffer offer)
	{
		for (int i = 0; i < TRANSFER_PRIORITY_COUNT; i++)
		{
			int block = (int)material * TRANSFER_PRIORITY_COUNT + i;
			int count = m_outgoingCount[block];
			// Walking backward means the tail offer swapped into slot j has already been checked,
			// so duplicates from the same object are all caught in a single pass.
			for (int j = count - 1; j >= 0; j--)
			{
				int index = block * TRANSFER_OFFER_COUNT + j;
				if (m_outgoingOffers[index].m_object == offer.m_object)
				{
					m_outgoingAmount[(int)material] -= m_outgoingOffers[index].Amount;
					m_outgoingOffers[index] = m_outgoingOffers[block * TRANSFER_OFFER_COUNT + --count];
				}
			}
			m_outgoingCount[block] = (ushort)count;
		}
	}

	/// <summary>
	/// Incoming counterpart of RemoveOutgoingOffer, with the same matching and swap-removal.
	/// </summary>
	public void RemoveIncomingOffer(TransferReason material, TransferOffer offer)
	{
		for (int i = 0; i < TRANSFER_PRIORITY_COUNT; i++)
		{
			int block = (int)material * TRANSFER_PRIORITY_COUNT + i;
			int count = m_incomingCount[block];
			for (int j = count - 1; j >= 0; j--)
			{
				int index = block * TRANSFER_OFFER_COUNT + j;
				if (m_incomingOffers[index].m_object == offer.m_object)
				{
					m_incomingAmount[(int)material] -= m_incomingOffers[index].Amount;
					m_incomingOffers[index] = m_incomingOffers[block * TRANSFER_OFFER_COUNT + --count];
				}
			}
			m_incomingCount[block] = (ushort)count;
		}
	}

	/// <summary>
	/// Sub-step 0 does no matching. On other sub-steps, the reason for the current frame's low byte
	/// (if any) gets its matching pass.
	/// </summary>
	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep != 0)
		{
			int frameIndex = (int)(Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF);
			TransferReason frameReason = GetFrameReason(frameIndex);
			MatchOffers(frameReason);
		}
	}

	/// <summary>
	/// Adds the serializer for the queues to the manager's save data list.
	/// </summary>
	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	/// <summary>
	/// After a load or update, discards queued offers whose vehicle, citizen or building no longer
	/// has an Info, and subtracts their amounts from the totals. Offers tied to other instance
	/// types are kept as they are.
	/// </summary>
	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("TransferManager.UpdateData");
		base.UpdateData(mode);
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		for (int i = 0; i < TRANSFER_REASON_COUNT; i++)
		{
			for (int j = 0; j < TRANSFER_PRIORITY_COUNT; j++)
			{
				int block = i * TRANSFER_PRIORITY_COUNT + j;
				int incomingCount = m_incomingCount[block];
				// Walks each block backward with swap-removal, as in the Remove methods, so every
				// surviving offer is checked exactly once.
				for (int k = incomingCount - 1; k >= 0; k--)
				{
					int index = block * TRANSFER_OFFER_COUNT + k;
					bool removed = false;
					switch (m_incomingOffers[index].m_object.Type)
					{
					case InstanceType.Vehicle:
						removed = (vehicleManager.m_vehicles.m_buffer[(int)m_incomingOffers[index].m_object.Vehicle].Info == null);
						break;
					case InstanceType.Citizen:
					{
						uint citizen = m_incomingOffers[index].m_object.Citizen;
						removed = (citizenManager.m_citizens.m_buffer[citizen].GetCitizenInfo(citizen) == null);
						break;
					}
					case InstanceType.Building:
						removed = (buildingManager.m_buildings.m_buffer[(int)m_incomingOffers[index].m_object.Building].Info == null);
						break;
					}
					if (removed)
					{
						m_incomingAmount[i] -= m_incomingOffers[index].Amount;
						m_incomingOffers[index] = m_incomingOffers[block * TRANSFER_OFFER_COUNT + --incomingCount];
					}
				}
				m_incomingCount[block] = (ushort)incomingCount;
				int outgoingCount = m_outgoingCount[block];
				for (int l = outgoingCount - 1; l >= 0; l--)
				{
					int index = block * TRANSFER_OFFER_COUNT + l;
					bool removed = false;
					switch (m_outgoingOffers[index].m_object.Type)
					{
					case InstanceType.Vehicle:
						removed = (vehicleManager.m_vehicles.m_buffer[(int)m_outgoingOffers[index].m_object.Vehicle].Info == null);
						break;
					case InstanceType.Citizen:
					{
						uint citizen = m_outgoingOffers[index].m_object.Citizen;
						removed = (citizenManager.m_citizens.m_buffer[citizen].GetCitizenInfo(citizen) == null);
						break;
					}
					case InstanceType.Building:
						removed = (buildingManager.m_buildings.m_buffer[(int)m_outgoingOffers[index].m_object.Building].Info == null);
						break;
					}
					if (removed)
					{
						m_outgoingAmount[i] -= m_outgoingOffers[index].Amount;
						m_outgoingOffers[index] = m_outgoingOffers[block * TRANSFER_OFFER_COUNT + --outgoingCount];
					}
				}
				m_outgoingCount[block] = (ushort)outgoingCount;
			}
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	/// <summary>
	/// The explicit interface members forward to the inherited manager implementations.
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
	/// Saves and restores the queues of the singleton manager. The layout is: per-reason totals,
	/// then block counts, then one encoded stream per field (active, exclude, priority, amount, X
	/// cell, Z cell, instance type, instance index). Every stream walks reasons in order, and
	/// within each reason covers the incoming blocks 0-7 and then the outgoing blocks 0-7. Reads
	/// must follow the same order.
	/// </summary>
	public class Data : IDataContainer
	{
		/// <summary>
		/// Only the live offers in each block are written, so the counts must be written before the
		/// per-offer streams, which depend on them.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "TransferManager");
			TransferManager instance = Singleton<TransferManager>.instance;
			int reasonCount = TRANSFER_REASON_COUNT;
			// Older save formats have room for only 96 reasons, so reasons from 96 up are left out
			// of such saves.
			if (BuildConfig.SAVE_DATA_FORMAT_VERSION < 111004u)
			{
				reasonCount = 96;
			}
			for (int i = 0; i < reasonCount; i++)
			{
				s.WriteInt32(instance.m_incomingAmount[i]);
				s.WriteInt32(instance.m_outgoingAmount[i]);
			}
			// Each reason contributes sixteen counts, in the order incoming priorities 0-7 and
			// then outgoing priorities 0-7.
			EncodedArray.UShort countArray = EncodedArray.UShort.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int block = reason * 8 + priority;
					countArray.Write(instance.m_incomingCount[block]);
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int block = reason * 8 + priority;
					countArray.Write(instance.m_outgoingCount[block]);
				}
			}
			countArray.EndWrite();
			EncodedArray.Bool activeArray = EncodedArray.Bool.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						activeArray.Write(instance.m_incomingOffers[offset + index].Active);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						activeArray.Write(instance.m_outgoingOffers[offset + index].Active);
					}
				}
			}
			activeArray.EndWrite();
			// The exclude stream exists only from format 111001 on, and Deserialize checks the
			// same threshold.
			if (BuildConfig.SAVE_DATA_FORMAT_VERSION >= 111001u)
			{
				EncodedArray.Bool excludeArray = EncodedArray.Bool.BeginWrite(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							excludeArray.Write(instance.m_incomingOffers[offset + index].Exclude);
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							excludeArray.Write(instance.m_outgoingOffers[offset + index].Exclude);
						}
					}
				}
				excludeArray.EndWrite();
			}
			EncodedArray.Byte priorityArray = EncodedArray.Byte.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						// Priority, amount and both cell fields all fit in one byte after their
						// setters' clamping, so the byte casts lose nothing.
						priorityArray.Write((byte)instance.m_incomingOffers[offset + index].Priority);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						priorityArray.Write((byte)instance.m_outgoingOffers[offset + index].Priority);
					}
				}
			}
			priorityArray.EndWrite();
			EncodedArray.Byte amountArray = EncodedArray.Byte.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						amountArray.Write((byte)instance.m_incomingOffers[offset + index].Amount);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						amountArray.Write((byte)instance.m_outgoingOffers[offset + index].Amount);
					}
				}
			}
			amountArray.EndWrite();
			EncodedArray.Byte positionXArray = EncodedArray.Byte.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						positionXArray.Write((byte)instance.m_incomingOffers[offset + index].PositionX);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						positionXArray.Write((byte)instance.m_outgoingOffers[offset + index].PositionX);
					}
				}
			}
			positionXArray.EndWrite();
			EncodedArray.Byte positionZArray = EncodedArray.Byte.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						positionZArray.Write((byte)instance.m_incomingOffers[offset + index].PositionZ);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						positionZArray.Write((byte)instance.m_outgoingOffers[offset + index].PositionZ);
					}
				}
			}
			positionZArray.EndWrite();
			EncodedArray.Byte typeArray = EncodedArray.Byte.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						typeArray.Write((byte)instance.m_incomingOffers[offset + index].m_object.Type);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						typeArray.Write((byte)instance.m_outgoingOffers[offset + index].m_object.Type);
					}
				}
			}
			typeArray.EndWrite();
			EncodedArray.UInt indexArray = EncodedArray.UInt.BeginWrite(s);
			for (int reason = 0; reason < reasonCount; reason++)
			{
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_incomingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						// The object's index is written separately from its type, as a uint.
						indexArray.Write(instance.m_incomingOffers[offset + index].m_object.Index);
					}
				}
				for (int priority = 0; priority < 8; priority++)
				{
					int offset = reason * 8 + priority;
					uint count = instance.m_outgoingCount[offset];
					offset *= 256;
					for (uint index = 0u; index < count; index++)
					{
						indexArray.Write(instance.m_outgoingOffers[offset + index].m_object.Index);
					}
				}
			}
			indexArray.EndWrite();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "TransferManager");
		}

		/// <summary>
		/// Rebuilds the queues from the streams Serialize writes. The number of stored reasons
		/// depends on the save version. Counts above 256 are capped. Reasons beyond the stored ones
		/// are cleared, and the exclude flag defaults to false when the stream is absent.
		/// </summary>
		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "TransferManager");
			TransferManager instance = Singleton<TransferManager>.instance;
			// Saves older than version 37 carry no transfer data, so the queues are left
			// untouched.
			if (s.version >= 37u)
			{
				int reasonCount = TRANSFER_REASON_COUNT;
				// Maps the save version to the number of reasons it stored: 64, 72, 80, 88 or 96,
				// or all 128 from version 111004 on.
				if (s.version < 225u)
				{
					reasonCount = 64;
				}
				else if (s.version < 269u)
				{
					reasonCount = 72;
				}
				else if (s.version < 286u)
				{
					reasonCount = 80;
				}
				else if (s.version < 110015u)
				{
					reasonCount = 88;
				}
				else if (s.version < 111004u)
				{
					reasonCount = 96;
				}
				for (int i = 0; i < reasonCount; i++)
				{
					instance.m_incomingAmount[i] = s.ReadInt32();
					instance.m_outgoingAmount[i] = s.ReadInt32();
				}
				// Reasons the save did not store get zero totals; their counts are zeroed below,
				// so they start empty.
				for (int j = reasonCount; j < TRANSFER_REASON_COUNT; j++)
				{
					instance.m_incomingAmount[j] = 0;
					instance.m_outgoingAmount[j] = 0;
				}
				EncodedArray.UShort countArray = EncodedArray.UShort.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int block = reason * 8 + priority;
						// Capping at 256 keeps a count from exceeding the slots of one block when
						// the per-offer streams are read.
						instance.m_incomingCount[block] = (ushort)Mathf.Min(countArray.Read(), TRANSFER_OFFER_COUNT);
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int block = reason * 8 + priority;
						instance.m_outgoingCount[block] = (ushort)Mathf.Min(countArray.Read(), TRANSFER_OFFER_COUNT);
					}
				}
				for (int reason = reasonCount; reason < TRANSFER_REASON_COUNT; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int block = reason * 8 + priority;
						instance.m_incomingCount[block] = 0;
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int block = reason * 8 + priority;
						instance.m_outgoingCount[block] = 0;
					}
				}
				countArray.EndRead();
				EncodedArray.Bool activeArray = EncodedArray.Bool.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							// Each field goes through its property setter, which masks only its
							// own bits, so fields read from later streams do not disturb ones
							// already set.
							instance.m_incomingOffers[offset + index].Active = activeArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].Active = activeArray.Read();
						}
					}
				}
				activeArray.EndRead();
				if (s.version >= 111001u)
				{
					EncodedArray.Bool excludeArray = EncodedArray.Bool.BeginRead(s);
					for (int reason = 0; reason < reasonCount; reason++)
					{
						for (int priority = 0; priority < 8; priority++)
						{
							int offset = reason * 8 + priority;
							uint count = instance.m_incomingCount[offset];
							offset *= 256;
							for (uint index = 0u; index < count; index++)
							{
								instance.m_incomingOffers[offset + index].Exclude = excludeArray.Read();
							}
						}
						for (int priority = 0; priority < 8; priority++)
						{
							int offset = reason * 8 + priority;
							uint count = instance.m_outgoingCount[offset];
							offset *= 256;
							for (uint index = 0u; index < count; index++)
							{
								instance.m_outgoingOffers[offset + index].Exclude = excludeArray.Read();
							}
						}
					}
					excludeArray.EndRead();
				}
				else
				{
					// Saves from before version 111001 have no exclude stream, so every restored
					// offer is marked as not exclude.
					for (int reason = 0; reason < reasonCount; reason++)
					{
						for (int priority = 0; priority < 8; priority++)
						{
							int offset = reason * 8 + priority;
							uint count = instance.m_incomingCount[offset];
							offset *= 256;
							for (uint index = 0u; index < count; index++)
							{
								instance.m_incomingOffers[offset + index].Exclude = false;
							}
						}
						for (int priority = 0; priority < 8; priority++)
						{
							int offset = reason * 8 + priority;
							uint count = instance.m_outgoingCount[offset];
							offset *= 256;
							for (uint index = 0u; index < count; index++)
							{
								instance.m_outgoingOffers[offset + index].Exclude = false;
							}
						}
					}
				}
				EncodedArray.Byte priorityArray = EncodedArray.Byte.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_incomingOffers[offset + index].Priority = priorityArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].Priority = priorityArray.Read();
						}
					}
				}
				priorityArray.EndRead();
				EncodedArray.Byte amountArray = EncodedArray.Byte.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_incomingOffers[offset + index].Amount = amountArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].Amount = amountArray.Read();
						}
					}
				}
				amountArray.EndRead();
				EncodedArray.Byte positionXArray = EncodedArray.Byte.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_incomingOffers[offset + index].PositionX = positionXArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].PositionX = positionXArray.Read();
						}
					}
				}
				positionXArray.EndRead();
				EncodedArray.Byte positionZArray = EncodedArray.Byte.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_incomingOffers[offset + index].PositionZ = positionZArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].PositionZ = positionZArray.Read();
						}
					}
				}
				positionZArray.EndRead();
				EncodedArray.Byte typeArray = EncodedArray.Byte.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							// Type and index are read as separate streams into m_object, in the
							// same order Serialize wrote them.
							instance.m_incomingOffers[offset + index].m_object.Type = (InstanceType)typeArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].m_object.Type = (InstanceType)typeArray.Read();
						}
					}
				}
				typeArray.EndRead();
				EncodedArray.UInt indexArray = EncodedArray.UInt.BeginRead(s);
				for (int reason = 0; reason < reasonCount; reason++)
				{
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_incomingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_incomingOffers[offset + index].m_object.Index = indexArray.Read();
						}
					}
					for (int priority = 0; priority < 8; priority++)
					{
						int offset = reason * 8 + priority;
						uint count = instance.m_outgoingCount[offset];
						offset *= 256;
						for (uint index = 0u; index < count; index++)
						{
							instance.m_outgoingOffers[offset + index].m_object.Index = indexArray.Read();
						}
					}
				}
				indexArray.EndRead();
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "TransferManager");
		}

		/// <summary>
		/// Does nothing with the data itself; it only waits for the essential scenes to finish
		/// loading.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "TransferManager");
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "TransferManager");
		}
	}
}
