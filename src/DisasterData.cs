/*
 * Holds the state of one disaster: status flags, target position, random seed, start and
 * activation frames, intensity, damage tallies and cooldown bytes. Info resolves the prefab from
 * the stored index, and StartTime converts between frames and dates through SimulationManager.
 * RayCast hit-tests a line segment against a vertical cylinder over the target point.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using UnityEngine;

public struct DisasterData
{
	[Flags]
	public enum Flags
	{
		None = 0x0,
		Created = 0x1,
		Deleted = 0x2,
		Emerging = 0x4,
		Active = 0x8,
		Clearing = 0x10,
		Finished = 0x20,
		SelfTrigger = 0x40,
		Hidden = 0x80,
		Significant = 0x100,
		Detected = 0x200,
		Follow = 0x400,
		CustomName = 0x800,
		Located = 0x1000,
		UnDetected = 0x2000,
		Warning = 0x4000,
		Persistent = 0x8000,
		Repeat = 0x10000,
		UnReported = 0x20000,
		All = -1
	}

	public Flags m_flags;

	public Vector3 m_targetPosition;

	public ulong m_randomSeed;

	public uint m_startFrame;

	public uint m_activationFrame;

	public uint m_casualtiesCount;

	public uint m_destroyedRoadLength;

	public uint m_destroyedTrackLength;

	public uint m_destroyedPowerLength;

	public uint m_treeFireCount;

	public float m_angle;

	public ushort m_infoIndex;

	public ushort m_waveIndex;

	public ushort m_collapsedCount;

	public ushort m_upgradedCount;

	public ushort m_buildingFireCount;

	public byte m_intensity;

	public byte m_chirpCooldown;

	public byte m_broadcastCooldown;

	public DisasterInfo Info {
		get {
			return PrefabCollection<DisasterInfo>.GetPrefab(this.m_infoIndex);
		}
		set {
			// The clamp keeps the prefab index within ushort range, so an index above 65535 is
			// stored as 65535 instead of wrapping.
			this.m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public DateTime StartTime {
		get {
			return Singleton<SimulationManager>.instance.FrameToTime(this.m_startFrame);
		}
		set {
			this.m_startFrame = Singleton<SimulationManager>.instance.TimeToFrame(value);
		}
	}

	/// <summary>
	/// The cylinder has a 50 unit radius and spans from the target's y to 10 above it. t is the
	/// segment parameter of the nearest hit, with 2 meaning none, so a hit counts only when t ends
	/// at or below 1.
	/// </summary>
	public bool RayCast(Segment3 ray, out float t) {
		t = 2f;
		float height = 10f;
		float maxDistance = 50f;
		float num = this.m_targetPosition.y;
		float num2 = this.m_targetPosition.y + height;
		// If both endpoints are above the top or below the bottom, the segment never enters the
		// height band.
		if (ray.a.y > num2 && ray.b.y > num2) {
			return false;
		}
		if (ray.a.y < num && ray.b.y < num) {
			return false;
		}
		float num3;
		float num4;
		// num3 and num4 bound the parameter range where the segment lies inside the height band,
		// with the lower bound always in num3. Cap crossings count only inside the radius. Where
		// no crossing exists, -1 and 2 open that bound past the segment ends.
		if (ray.b.y > ray.a.y) {
			if (Segment1.Intersect(ray.a.y, ray.b.y, num, out num3)) {
				if (num3 < t) {
					Vector3 vector = ray.Position(num3);
					if (VectorUtils.LengthSqrXZ(vector - this.m_targetPosition) < maxDistance * maxDistance) {
						t = num3;
					}
				}
			} else {
				num3 = -1f;
			}
			if (Segment1.Intersect(ray.a.y, ray.b.y, num2, out num4)) {
				if (num4 < t) {
					Vector3 vector2 = ray.Position(num4);
					if (VectorUtils.LengthSqrXZ(vector2 - this.m_targetPosition) < maxDistance * maxDistance) {
						t = num4;
					}
				}
			} else {
				num4 = 2f;
			}
		} else if (ray.b.y < ray.a.y) {
			if (Segment1.Intersect(ray.a.y, ray.b.y, num, out num4)) {
				if (num4 < t) {
					Vector3 vector3 = ray.Position(num4);
					if (VectorUtils.LengthSqrXZ(vector3 - this.m_targetPosition) < maxDistance * maxDistance) {
						t = num4;
					}
				}
			} else {
				num4 = -1f;
			}
			if (Segment1.Intersect(ray.a.y, ray.b.y, num2, out num3)) {
				if (num3 < t) {
					Vector3 vector4 = ray.Position(num3);
					if (VectorUtils.LengthSqrXZ(vector4 - this.m_targetPosition) < maxDistance * maxDistance) {
						t = num3;
					}
				}
			} else {
				num3 = 2f;
			}
		} else {
			// A level segment already passed the band checks, so its whole length is inside the
			// band.
			num3 = -1f;
			num4 = 2f;
		}
		// This solves a quadratic for where the XZ distance to the target equals the radius. For a
		// segment from (-100,5,0) to (100,5,0) with the target at the origin, the discriminant is
		// 4e8 and the roots are 0.75 and 0.25, so t becomes 0.25 at x = -50.
		Vector3 vector5 = ray.b - ray.a;
		Vector3 vector6 = ray.a - this.m_targetPosition;
		float num5 = VectorUtils.LengthSqrXZ(vector5);
		float num6 = 2f * VectorUtils.DotXZ(vector5, vector6);
		float num7 = VectorUtils.LengthSqrXZ(vector6) - maxDistance * maxDistance;
		float num8 = num6 * num6 - 4f * num5 * num7;
		// With vertical segments or a missed circle, only cap hits remain.
		if (num5 == 0f || num8 < 0f) {
			return t <= 1f;
		}
		float num9 = Mathf.Sqrt(num8);
		float num10 = (-num6 + num9) / (2f * num5);
		float num11 = (-num6 - num9) / (2f * num5);
		// Side hits count only while the segment is inside the height band.
		if (num10 > num3 && num10 < num4 && num10 < t) {
			t = num10;
		}
		if (num11 > num3 && num11 < num4 && num11 < t) {
			t = num11;
		}
		return t <= 1f;
	}
}
