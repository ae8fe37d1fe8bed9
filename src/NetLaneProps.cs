/*
 * Defines a serializable asset that lists props or trees to place along a lane, each with
 * placement, spacing and colour settings. Each entry decides whether it applies through
 * CheckFlags, which tests the lane's flags and both end nodes' flags against its required and
 * forbidden masks.
 */
using System;
using UnityEngine;

[Serializable]
public class NetLaneProps : ScriptableObject
{
	public enum ColorMode
	{
		Default,
		StartState,
		EndState
	}

	[Serializable]
	public class Prop
	{
		[BitMask]
		[CustomizableProperty("Flags Required")]
		public NetLane.Flags m_flagsRequired;

		[BitMask]
		[CustomizableProperty("Flags Forbidden")]
		public NetLane.Flags m_flagsForbidden;

		[BitMask]
		[CustomizableProperty("Start Flags Required")]
		public NetNode.Flags m_startFlagsRequired;

		[BitMask]
		[CustomizableProperty("Start Flags Forbidden")]
		public NetNode.Flags m_startFlagsForbidden;

		[BitMask]
		[CustomizableProperty("End Flags Required")]
		public NetNode.Flags m_endFlagsRequired;

		[BitMask]
		[CustomizableProperty("End Flags Forbidden")]
		public NetNode.Flags m_endFlagsForbidden;

		[CustomizableProperty("Color Mode")]
		public ColorMode m_colorMode;

		public PropInfo m_prop;

		public TreeInfo m_tree;

		[CustomizableProperty("Position")]
		public Vector3 m_position;

		[CustomizableProperty("Angle")]
		public float m_angle;

		[CustomizableProperty("Segment Offset")]
		public float m_segmentOffset;

		[CustomizableProperty("Repeat Distance")]
		public float m_repeatDistance;

		[CustomizableProperty("Min Length")]
		public float m_minLength;

		[CustomizableProperty("Corner Angle")]
		public float m_cornerAngle;

		/// <summary>
		/// Marked NonSerialized, so this is not saved with the asset and has to be filled in at
		/// runtime.
		/// </summary>
		[NonSerialized]
		public PropInfo m_finalProp;

		[NonSerialized]
		public TreeInfo m_finalTree;

		[CustomizableProperty("Probability")]
		public int m_probability = 100;

		public bool CheckFlags(NetLane.Flags laneFlags, NetNode.Flags startFlags, NetNode.Flags endFlags)
		{
			// Masking with required|forbidden keeps only the bits either list names, and equality
			// with required means every required bit is set and no forbidden bit is. For example,
			// with required 01 and forbidden 10, lane flags 11 mask to 11, which is not 01, so the
			// result is false.
			if (((m_flagsRequired | m_flagsForbidden) & laneFlags) != m_flagsRequired)
			{
				return false;
			}
			// The same test is applied to the start node. When both masks are zero, 0 equals 0, so
			// the check always passes.
			if (((m_startFlagsRequired | m_startFlagsForbidden) & startFlags) != m_startFlagsRequired)
			{
				return false;
			}
			if (((m_endFlagsRequired | m_endFlagsForbidden) & endFlags) != m_endFlagsRequired)
			{
				return false;
			}
			return true;
		}
	}

	[CustomizableProperty("Props")]
	public Prop[] m_props;
}
