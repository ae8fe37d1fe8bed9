/*
 * Road behaviour that chooses which variant of a road to build for a given elevation, blocks
 * upgrades into those variants, keeps the segment's stop flags in step with its lanes, lays out
 * zoning blocks along each segment and generates street names. GetInfo, GetElevationLimits and
 * SupportUnderground choose among the ground road and the four variant NetInfo fields. Tunnel and
 * slope variants are used only when the tool mode includes game or asset availability. When zoning
 * is enabled, CreateSegment calls CreateZoneBlocks, which asks the ZoneManager for up to four
 * blocks and stores their ids in the segment's start/end left/right fields. SegmentLoaded later
 * rewrites the Distance of those same blocks for older saves.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.Globalization;

public class RoadAI : RoadBaseAI {
	/// <summary>
	/// When true, new segments get zone blocks, CheckBuildPosition adds a zone-limit test, and car
	/// roads take the street, avenue or gravel-road name patterns.
	/// </summary>
	[CustomizableProperty("Enable Zoning", "Properties")]
	public bool m_enableZoning = false;

	/// <summary>
	/// Returned by GetInfo for any elevation above 0.1 that the tunnel, slope and bridge tests did
	/// not take; a non-null value also raises the maximum elevation step to 5.
	/// </summary>
	public NetInfo m_elevatedInfo;

	/// <summary>
	/// Chosen by GetInfo only for high, long, straight spans; a non-null value also raises the
	/// maximum elevation step to 5.
	/// </summary>
	public NetInfo m_bridgeInfo;

	/// <summary>
	/// Chosen when the lowest end is below -8 but the whole segment is not, so the segment runs
	/// partly underground.
	/// </summary>
	public NetInfo m_slopeInfo;

	/// <summary>
	/// Chosen when even the highest point is below -8; it also enables the negative elevation limit
	/// and underground support.
	/// </summary>
	public NetInfo m_tunnelInfo;

	public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
	{
		// Any placement below -8 switches to the underground view; everything else shows no info
		// mode.
		if (elevation < -8f) {
			mode = InfoManager.InfoMode.Underground;
			subMode = InfoManager.SubInfoMode.Default;
		} else {
			mode = InfoManager.InfoMode.None;
			subMode = InfoManager.SubInfoMode.Default;
		}
	}

	public override void CreateSegment(ushort segmentID, ref NetSegment data)
	{
		base.CreateSegment (segmentID, ref data);
		if (m_enableZoning) {
			CreateZoneBlocks (segmentID, ref data);
		}
	}

	public override void SegmentLoaded(ushort segmentID, ref NetSegment data, uint version)
	{
		base.SegmentLoaded (segmentID, ref data, version);
		// Saves older than version 110017 get each existing block's Distance reset to the same
		// value CreateZoneBlocks passes as preferredDistance: the half width rounded, but at least
		// 8. For example, half width 12 gives 12 and half width 4 gives 8. A block id of 0 means
		// that side has no block.
		if (version < 110017u) {
			ZoneManager instance = Singleton<ZoneManager>.instance;
			int distance = Mathf.RoundToInt (Mathf.Max (8f, m_info.m_halfWidth));
			if (data.m_blockStartLeft != 0) {
				instance.m_blocks.m_buffer [(int)data.m_blockStartLeft].Distance = distance;
			}
			if (data.m_blockStartRight != 0) {
				instance.m_blocks.m_buffer [(int)data.m_blockStartRight].Distance = distance;
			}
			if (data.m_blockEndLeft != 0) {
				instance.m_blocks.m_buffer [(int)data.m_blockEndLeft].Distance = distance;
			}
			if (data.m_blockEndRight != 0) {
				instance.m_blocks.m_buffer [(int)data.m_blockEndRight].Distance = distance;
			}
		}
	}

	public override void GetElevationLimits (out int min, out int max)
	{
		// The minimum step is -3 only if a tunnel variant exists and the tool mode allows it. The
		// maximum is 5 if either an elevated or a bridge variant exists, so a road with neither
		// stays at ground level.
		min = (m_tunnelInfo != null && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.GameAndAsset) != ItemClass.Availability.None) ? -3 : 0;
		max = (m_elevatedInfo != null || m_bridgeInfo != null) ? 5 : 0;
	}

	public override NetInfo GetInfo(float minElevation, float maxElevation, float length, bool incoming, bool outgoing, bool curved, bool enableDouble, ref ToolBase.ToolErrors errors)
	{
		if (incoming || outgoing) {
			int incomingCount, outgoingCount;
			// If this road's service and sub-service already have four or more outside connections
			// in the requested direction, TooManyConnections is set. A variant is still returned,
			// so callers must check errors.
			Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(m_info.m_class.m_service, m_info.m_class.m_subService, out incomingCount, out outgoingCount);
			if ((incoming && incomingCount >= 4) || (outgoing && outgoingCount >= 4)) {
				errors |= ToolBase.ToolErrors.TooManyConnections;
			}
		}
		if (maxElevation > 255f) {
			errors |= ToolBase.ToolErrors.HeightTooHigh;
		}
		// The order of tests matters: tunnel comes first, then slope, bridge and elevated. For
		// example, with minimum -12 and maximum 4 the tunnel test fails because the maximum is not
		// below -8, and the slope variant is chosen.
		if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.GameAndAsset) != ItemClass.Availability.None) {
			if (m_tunnelInfo != null && maxElevation < -8f) {
				return m_tunnelInfo;
			}
			if (m_slopeInfo != null && minElevation < -8f) {
				return m_slopeInfo;
			}
		}
		// A bridge needs a height over 25, a length over 45 and a straight segment. It also needs
		// either double segments enabled or a bridge AI that does not require them. A 30-high span
		// that is 40 long therefore falls through to the elevated variant.
		if (m_bridgeInfo != null && maxElevation > 25f && length > 45f && !curved && (enableDouble || !m_bridgeInfo.m_netAI.RequireDoubleSegments())) {
			return m_bridgeInfo;
		}
		if (m_elevatedInfo != null && maxElevation > 0.1f) {
			return m_elevatedInfo;
		}
		// Reached above 8 only when no elevated variant exists, because otherwise any height over
		// 0.1 returned earlier; a plain ground road that high is an error.
		if (maxElevation > 8f) {
			errors |= ToolBase.ToolErrors.HeightTooHigh;
		}
		return m_info;
	}

	public override float GetNodeInfoPriority(ushort segmentID, ref NetSegment data)
	{
		// Priority grows with the road's half width on top of a fixed 1000; for example, half
		// width 8 gives 1008.
		return m_info.m_halfWidth + 1000f;
	}

	public override bool DisplayTempSegment()
	{
		return false;
	}

	public override bool SupportUnderground()
	{
		// Uses the same condition as the negative limit in GetElevationLimits.
		return m_tunnelInfo != null && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.GameAndAsset) != ItemClass.Availability.None;
	}

	public override void UpdateSegmentFlags(ushort segmentID, ref NetSegment data)
	{
		base.UpdateSegmentFlags (segmentID, ref data);
		// Keeps only the listed flags from the current value; the four stop flags are not in the
		// mask, so they are cleared here and rebuilt from the lanes below.
		NetSegment.Flags flags = data.m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted | NetSegment.Flags.Original | NetSegment.Flags.Collapsed | NetSegment.Flags.Invert | NetSegment.Flags.Untouchable | NetSegment.Flags.End | NetSegment.Flags.Bend | NetSegment.Flags.WaitingPath | NetSegment.Flags.PathFailed | NetSegment.Flags.PathLength | NetSegment.Flags.AccessFailed | NetSegment.Flags.TrafficStart | NetSegment.Flags.TrafficEnd | NetSegment.Flags.CrossingStart | NetSegment.Flags.CrossingEnd | NetSegment.Flags.HeavyBan | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.BikeBan | NetSegment.Flags.CarBan | NetSegment.Flags.AsymForward | NetSegment.Flags.AsymBackward | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.NameVisible2 | NetSegment.Flags.YieldStart | NetSegment.Flags.YieldEnd);
		if (m_info.m_lanes != null) {
			NetManager instance = Singleton<NetManager>.instance;
			bool invert = (data.m_flags & NetSegment.Flags.Invert) != NetSegment.Flags.None;
			uint num = instance.m_segments.m_buffer [(int)segmentID].m_lanes;
			// Walks the segment's linked lane list in step with m_info.m_lanes by index, stopping
			// at whichever ends first.
			for (int i = 0; i < m_info.m_lanes.Length && num != 0u; i++) {
				NetLane.Flags flags2 = (NetLane.Flags)instance.m_lanes.m_buffer [num].m_flags;
				if ((flags2 & NetLane.Flags.Stop) != NetLane.Flags.None) {
					// A lane with negative position counts as left unless the segment is inverted;
					// comparing with invert swaps the sides in that case.
					if ((m_info.m_lanes[i].m_position < 0f) != invert) {
						flags |= NetSegment.Flags.StopLeft;
					} else {
						flags |= NetSegment.Flags.StopRight;
					}
				}
				if ((flags2 & NetLane.Flags.Stop2) != NetLane.Flags.None) {
					if ((m_info.m_lanes[i].m_position < 0f) != invert) {
						flags |= NetSegment.Flags.StopLeft2;
					} else {
						flags |= NetSegment.Flags.StopRight2;
					}
				}
				num = instance.m_lanes.m_buffer [num].m_nextLane;
			}
		}
		data.m_flags = flags;
	}

	public void CreateZoneBlocks(ushort segment, ref NetSegment data)
	{
		var instance = Singleton<NetManager>.instance;
		// The randomizer is seeded from the segment id and passed by ref to every CreateBlock
		// call, so each block draws from one shared sequence.
		var randomizer = new Randomizer((int)segment);
		var startPos = instance.m_nodes.m_buffer [(int)data.m_startNode].m_position;
		var endPos = instance.m_nodes.m_buffer [(int)data.m_endNode].m_position;
		var startDir = data.m_startDirection;
		var endDir = data.m_endDirection;
		float dot = (startDir.x * endDir.x) + (startDir.z * endDir.z);
		// Curved segments take the first branch, which fits blocks along the outer and inner sides
		// of the curve; straight segments take the else branch, with up to two blocks per half.
		bool invertFlip = !NetSegment.IsStraight (startPos, startDir, endPos, endDir);
		// Block rows sit at least 8 from the centre line, or at the half width if that is larger;
		// shift moves each block's anchor a further 32 sideways.
		float offset = Mathf.Max (8f, m_info.m_halfWidth);
		float shift = 32f;
		int preferredDistance = Mathf.RoundToInt (offset);
		if (invertFlip) {
			float length = VectorUtils.LengthXZ (endPos - startPos);
			// The sign of the XZ cross product of the end directions tells which way the curve
			// turns. On a rightSide turn, offset and shift are negated so the same code builds the
			// mirrored layout.
			bool rightSide = startDir.x * endDir.z - startDir.z * endDir.x > 0f;
			// The outer side gets two blocks when the ends nearly reverse (dot below -0.8, a turn
			// over about 143 degrees) or the chord exceeds 50; otherwise it gets one.
			bool twoLane = dot < -0.8f || length > 50f;
			if (rightSide) {
				offset = -offset;
				shift = -shift;
			}
			var leftPos1 = startPos - new Vector3 (startDir.z, 0f, -startDir.x) * offset;
			var rightPos1 = endPos + new Vector3 (endDir.z, 0f, -endDir.x) * offset;
			Vector3 leftPos2;
			Vector3 rightPos2;
			NetSegment.CalculateMiddlePoints (leftPos1, startDir, rightPos1, endDir, true, true, out leftPos2, out rightPos2);
			if (twoLane) {
				// These values trim the curve between pieces. For example, dot -0.5 gives 0.0275
				// and 0.0475, so the pieces span t 0.0275 to 0.4525 and 0.5475 to 0.9725. Below
				// dot -0.9 both trims are equal.
				float offsetPos1 = dot * 0.025f + 0.04f;
				float offsetPos2 = dot * 0.025f + 0.06f;
				if (dot < -0.9f) {
					offsetPos2 = offsetPos1;
				}
				var bezier = new Bezier3 (leftPos1, leftPos2, rightPos2, rightPos1);
				leftPos1 = bezier.Position (offsetPos1);
				leftPos2 = bezier.Position (0.5f - offsetPos2);
				rightPos2 = bezier.Position (0.5f + offsetPos2);
				rightPos1 = bezier.Position (1f - offsetPos1);
			} else {
				var bezier = new Bezier3 (leftPos1, leftPos2, rightPos2, rightPos1);
				// A single outer block uses the chord from t 0.14 to 0.86 of the offset curve.
				leftPos2 = bezier.Position (0.86f);
				leftPos1 = bezier.Position (0.14f);
			}
			float length2;
			var dir = VectorUtils.NormalizeXZ (leftPos2 - leftPos1, out length2);
			// Counts whole 8-unit cells; the +0.01 absorbs float error, so a chord of 63.95 still
			// yields 8 cells.
			int numSegments = Mathf.FloorToInt (length2 / 8f + 0.01f);
			// The anchor lies half the chord along, moved 4 per cell beyond eight, with the sign
			// set by the side. For example, a left-side chord of 48 gives 6 cells and 24 + (6 - 8)
			// * -4 = 32.
			float fixup = length2 * 0.5f + (float)(numSegments - 8) * (rightSide ? 4f : -4f);
			// With zero cells no CreateBlock call is made and this block field is not written.
			if (numSegments != 0) {
				float angle = (!rightSide) ? Mathf.Atan2 (dir.x, -dir.z) : Mathf.Atan2 (-dir.x, dir.z);
				var pos = leftPos1 + new Vector3 (dir.x * fixup - dir.z * shift, 0f, dir.z * fixup + dir.x * shift);
				if (rightSide) {
					// The outer side fills Right on a rightSide turn and Left otherwise; the inner
					// side below takes the opposite fields, so each field is written at most once.
					Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockStartRight, ref randomizer, pos, angle, numSegments, preferredDistance, data.m_buildIndex);
				} else {
					Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockStartLeft, ref randomizer, pos, angle, numSegments, preferredDistance, data.m_buildIndex);
				}
			}
			if (twoLane) {
				dir = VectorUtils.NormalizeXZ (rightPos1 - rightPos2, out length2);
				numSegments = Mathf.FloorToInt (length2 / 8f + 0.01f);
				fixup = length2 * 0.5f + (float)(numSegments - 8) * (rightSide ? 4f : -4f);
				if (numSegments != 0) {
					float angle = (!rightSide) ? Mathf.Atan2 (dir.x, -dir.z) : Mathf.Atan2 (-dir.x, dir.z);
					var pos = rightPos2 + new Vector3 (dir.x * fixup - dir.z * shift, 0f, dir.z * fixup + dir.x * shift);
					if (rightSide) {
						// Second blocks on either side use buildIndex + 1.
						Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockEndRight, ref randomizer, pos, angle, numSegments, preferredDistance, data.m_buildIndex + 1u);
					} else {
						Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockEndLeft, ref randomizer, pos, angle, numSegments, preferredDistance, data.m_buildIndex + 1u);
					}
				}
			}
			// The inner side uses the end points offset to the opposite side from the outer curve.
			var leftPos3 = startPos + new Vector3 (startDir.z, 0f, -startDir.x) * offset;
			var rightPos3 = endPos - new Vector3 (endDir.z, 0f, -endDir.x) * offset;
			Vector3 leftPos4;
			Vector3 rightPos4;
			NetSegment.CalculateMiddlePoints (leftPos3, startDir, rightPos3, endDir, true, true, out leftPos4, out rightPos4);
			var bezier2 = new Bezier3 (leftPos3, leftPos4, rightPos4, rightPos3);
			var centerPos = bezier2.Position (0.5f);
			var centerPos2 = bezier2.Position (0.25f);
			// The quarter and three-quarter points are passed through Line2.Offset against the
			// middle of the inner curve to form the two lines the inner blocks lie on.
			centerPos2 = Line2.Offset (VectorUtils.XZ (leftPos3), VectorUtils.XZ (centerPos), VectorUtils.XZ (centerPos2));
			var centerPos3 = bezier2.Position (0.75f);
			centerPos3 = Line2.Offset (VectorUtils.XZ (rightPos3), VectorUtils.XZ (centerPos), VectorUtils.XZ (centerPos3));
			var centerLeftPos = leftPos3;
			var centerRightPos = rightPos3;
			float t, u;
			// Where an intersection exists, each end point is pulled in along its perpendicular
			// and the middle is moved to where the two lines cross; otherwise the curve points
			// stay.
			if (Line2.Intersect (VectorUtils.XZ (startPos), VectorUtils.XZ (leftPos3), VectorUtils.XZ (centerLeftPos - centerPos2), VectorUtils.XZ (centerPos - centerPos2), out t, out u)) {
				leftPos3 = startPos + (leftPos3 - startPos) * t;
			}
			if (Line2.Intersect (VectorUtils.XZ (endPos), VectorUtils.XZ (rightPos3), VectorUtils.XZ (centerRightPos - centerPos3), VectorUtils.XZ (centerPos - centerPos3), out t, out u)) {
				rightPos3 = endPos + (rightPos3 - endPos) * t;
			}
			if (Line2.Intersect (VectorUtils.XZ (centerLeftPos - centerPos2), VectorUtils.XZ (centerPos - centerPos2), VectorUtils.XZ (centerRightPos - centerPos3), VectorUtils.XZ (centerPos - centerPos3), out t, out u)) {
				centerPos = centerLeftPos - centerPos2 + (centerPos - centerLeftPos) * t;
			}
			float length3;
			var dir2 = VectorUtils.NormalizeXZ (centerPos - leftPos3, out length3);
			int numSegments2 = Mathf.FloorToInt (length3 / 8f + 0.01f);
			// The side sign is reversed relative to the outer blocks because these rows face the
			// other way.
			float fixup2 = length3 * 0.5f + (float)(numSegments2 - 8) * (rightSide ? -4f : 4f);
			if (numSegments2 != 0) {
				float angle = rightSide ? Mathf.Atan2 (dir2.x, -dir2.z) : Mathf.Atan2 (-dir2.x, dir2.z);
				var pos = leftPos3 + new Vector3 (dir2.x * fixup2 + dir2.z * shift, 0f, dir2.z * fixup2 - dir2.x * shift);
				if (rightSide) {
					Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockStartLeft, ref randomizer, pos, angle, numSegments2, preferredDistance, data.m_buildIndex);
				} else {
					Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockStartRight, ref randomizer, pos, angle, numSegments2, preferredDistance, data.m_buildIndex);
				}
			}
			dir2 = VectorUtils.NormalizeXZ (rightPos3 - centerPos, out length3);
			numSegments2 = Mathf.FloorToInt (length3 / 8f + 0.01f);
			fixup2 = length3 * 0.5f + (float)(numSegments2 - 8) * (rightSide ? -4f : 4f);
			if (numSegments2 != 0) {
				float angle = rightSide ? Mathf.Atan2 (dir2.x, -dir2.z) : Mathf.Atan2 (-dir2.x, dir2.z);
				var pos = centerPos + new Vector3 (dir2.x * fixup2 + dir2.z * shift, 0f, dir2.z * fixup2 - dir2.x * shift);
				if (rightSide) {
					Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockEndLeft, ref randomizer, pos, angle, numSegments2, preferredDistance, data.m_buildIndex + 1u);
				} else {
					Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockEndRight, ref randomizer, pos, angle, numSegments2, preferredDistance, data.m_buildIndex + 1u);
				}
			}
		} else {
			// On straight segments the anchors sit offset + 32 from the centre line; for example,
			// half width 12 gives 44.
			shift += offset;
			float length4 = new Vector2 (endPos.x - startPos.x, endPos.z - startPos.z).magnitude;
			// The +0.1 tolerance rounds near-whole counts up. Up to 8 cells all go to the start
			// pair; more are halved, with the odd cell at the start, so 13 cells give 7 and 6.
			int numSegments3 = Mathf.FloorToInt (length4 / 8f + 0.1f);
			int numSegments4 = (numSegments3 <= 8) ? numSegments3 : ((numSegments3 + 1) >> 1);
			int numSegments5 = (numSegments3 <= 8) ? 0 : (numSegments3 >> 1);
			if (numSegments4 > 0) {
				float angle = Mathf.Atan2 (startDir.x, -startDir.z);
				// The left block is anchored 32 along the start direction. The right block is
				// anchored (n - 4) * 8 along and turned half a round; with 7 cells that is 24.
				var pos = startPos + new Vector3 (startDir.x * 32f - startDir.z * shift, 0f, startDir.z * 32f + startDir.x * shift);
				Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockStartLeft, ref randomizer, pos, angle, numSegments4, preferredDistance, data.m_buildIndex);
				pos = startPos + new Vector3 (startDir.x * (float)(numSegments4 - 4) * 8f + startDir.z * shift, 0f, startDir.z * (float)(numSegments4 - 4) * 8f - startDir.x * shift);
				Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockStartRight, ref randomizer, pos, angle + 3.14159274f, numSegments4, preferredDistance, data.m_buildIndex);
			}
			if (numSegments5 > 0) {
				// The leftover length lies between -0.8 and 7.2 because of the 0.1 tolerance; it
				// is added so the end blocks are measured from where the cells end.
				float remainder = length4 - (float)numSegments3 * 8f;
				float angle = Mathf.Atan2 (endDir.x, -endDir.z);
				var pos = endPos + new Vector3 (endDir.x * (32f + remainder) - endDir.z * shift, 0f, endDir.z * (32f + remainder) + endDir.x * shift);
				Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockEndLeft, ref randomizer, pos, angle, numSegments5, preferredDistance, data.m_buildIndex + 1u);
				pos = endPos + new Vector3 (endDir.x * ((float)(numSegments5 - 4) * 8f + remainder) + endDir.z * shift, 0f, endDir.z * ((float)(numSegments5 - 4) * 8f + remainder) - endDir.x * shift);
				Singleton<ZoneManager>.instance.CreateBlock (out data.m_blockEndRight, ref randomizer, pos, angle + 3.14159274f, numSegments5, preferredDistance, data.m_buildIndex + 1u);
			}
		}
	}

	public override ToolBase.ToolErrors CheckBuildPosition(bool test, bool visualize, bool overlay, bool autofix, ref NetTool.ControlPoint startPoint, ref NetTool.ControlPoint middlePoint, ref NetTool.ControlPoint endPoint, out BuildingInfo ownerBuilding, out Vector3 ownerPosition, out Vector3 ownerDirection, out int productionRate)
	{
		ToolBase.ToolErrors toolErrors = base.CheckBuildPosition (test, visualize, overlay, autofix, ref startPoint, ref middlePoint, ref endPoint, out ownerBuilding, out ownerPosition, out ownerDirection, out productionRate);
		// The extra checks run only when testing; a real build returns the base result unchanged.
		if (test) {
			NetManager instance = Singleton<NetManager>.instance;
			ushort num = middlePoint.m_segment;
			// A middle segment equal to the start or end segment is ignored; otherwise it is the
			// existing segment being replaced.
			if (startPoint.m_segment == num || endPoint.m_segment == num) {
				num = 0;
			}
			if (num != 0) {
				NetInfo info = instance.m_segments.m_buffer [(int)num].Info;
				// A non-collapsed segment that is one of this road's own variants cannot be
				// replaced. An underground segment also fails, whether collapsed or not, when this
				// road lacks underground support.
				if ((Singleton<NetManager>.instance.m_segments.m_buffer [(int)num].m_flags & NetSegment.Flags.Collapsed) == NetSegment.Flags.None) {
					if (m_elevatedInfo == info) {
						toolErrors |= ToolBase.ToolErrors.CannotUpgrade;
					}
					if (m_bridgeInfo == info) {
						toolErrors |= ToolBase.ToolErrors.CannotUpgrade;
					}
					if (m_tunnelInfo == info) {
						toolErrors |= ToolBase.ToolErrors.CannotUpgrade;
					}
					if (m_slopeInfo == info) {
						toolErrors |= ToolBase.ToolErrors.CannotUpgrade;
					}
				}
				if (info.m_netAI.IsUnderground() && !SupportUnderground()) {
					toolErrors |= ToolBase.ToolErrors.CannotUpgrade;
				}
			}
			// For tram roads, any train-carrying segment in the eight slots of either end node
			// fails the check. With no node, the segment the end point snaps to fails it instead.
			if ((m_info.m_vehicleTypes & VehicleInfo.VehicleType.Tram) != VehicleInfo.VehicleType.None) {
				if (startPoint.m_node != 0) {
					for (int i = 0; i < 8; i++) {
						ushort segment = instance.m_nodes.m_buffer [(int)startPoint.m_node].GetSegment (i);
						if (segment != 0) {
							NetInfo info2 = instance.m_segments.m_buffer [(int)segment].Info;
							if ((info2.m_vehicleTypes & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None) {
								toolErrors |= ToolBase.ToolErrors.CannotCrossTrack;
							}
						}
					}
				} else if (startPoint.m_segment != 0) {
					NetInfo info3 = instance.m_segments.m_buffer [(int)startPoint.m_segment].Info;
					if ((info3.m_vehicleTypes & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None) {
						toolErrors |= ToolBase.ToolErrors.CannotCrossTrack;
					}
				}
				if (endPoint.m_node != 0) {
					for (int j = 0; j < 8; j++) {
						ushort segment2 = instance.m_nodes.m_buffer [(int)endPoint.m_node].GetSegment (j);
						if (segment2 != 0) {
							NetInfo info4 = instance.m_segments.m_buffer [(int)segment2].Info;
							if ((info4.m_vehicleTypes & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None) {
								toolErrors |= ToolBase.ToolErrors.CannotCrossTrack;
							}
						}
					}
				} else if (endPoint.m_segment != 0) {
					NetInfo info5 = instance.m_segments.m_buffer [(int)endPoint.m_segment].Info;
					if ((info5.m_vehicleTypes & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None) {
						toolErrors |= ToolBase.ToolErrors.CannotCrossTrack;
					}
				}
			}
			// Zoning roads also fail when the ZoneManager reports its limits are reached.
			if (m_enableZoning && !Singleton<ZoneManager>.instance.CheckLimits ()) {
				toolErrors |= ToolBase.ToolErrors.TooManyObjects;
			}
		}
		return toolErrors;
	}

	public override bool CanUpgradeTo(NetInfo info)
	{
		// The same rules as the CannotUpgrade tests apply: none of the four variants is a valid
		// target, and an underground road needs a target that supports underground; anything else
		// defers to the base class.
		if (m_elevatedInfo == info) {
			return false;
		}
		if (m_bridgeInfo == info) {
			return false;
		}
		if (m_tunnelInfo == info) {
			return false;
		}
		if (m_slopeInfo == info) {
			return false;
		}
		if (IsUnderground () && !info.m_netAI.SupportUnderground ()) {
			return false;
		}
		return base.CanUpgradeTo (info);
	}

	public override string GenerateName(ushort segmentID, ref NetSegment data)
	{
		// Seeding from m_nameSeed makes the pattern and street name repeat for the same seed.
		var randomizer = new Randomizer ((int)data.m_nameSeed);
		string text = null;
		// Only car roads get a name. With zoning, gravel gives ROAD, half width 12 or more gives
		// AVENUE, and anything else gives STREET. Under highway rules, two-way gives ROAD and
		// one-way with two or more lanes gives HIGHWAY. Any other road returns an empty string.
		if ((m_info.m_vehicleTypes & VehicleInfo.VehicleType.Car) != VehicleInfo.VehicleType.None) {
			if (m_enableZoning) {
				if ((m_info.m_setVehicleFlags & Vehicle.Flags.OnGravel) != (Vehicle.Flags)0) {
					text = "ROAD_NAME_PATTERN";
				} else if (m_info.m_halfWidth >= 12f) {
					text = "AVENUE_NAME_PATTERN";
				} else {
					text = "STREET_NAME_PATTERN";
				}
			} else if (m_highwayRules) {
				if (m_info.m_hasForwardVehicleLanes && m_info.m_hasBackwardVehicleLanes) {
					text = "ROAD_NAME_PATTERN";
				} else if (m_info.m_forwardVehicleLaneCount >= 2 || m_info.m_backwardVehicleLaneCount >= 2) {
					text = "HIGHWAY_NAME_PATTERN";
				}
			}
		}
		if (text == null) {
			return string.Empty;
		}
		// The pattern variant is drawn before the street name, so the seed fixes both choices in
		// that order.
		uint count = Locale.Count (text);
		string pattern = Locale.Get (text, randomizer.Int32 (count));
		string streetName = GenerateStreetName (ref randomizer);
		return StringUtils.SafeFormat (pattern, streetName);
	}
}
