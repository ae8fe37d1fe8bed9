// One unit of PathManager.m_pathUnits: up to twelve positions of a found path; longer paths go on
// in the unit m_nextPathUnit.
public struct PathUnit
{
	// A place on a net: a lane of a segment and how far along it (0..255).
	public struct Position
	{
		public ushort m_segment;

		public byte m_offset;

		public byte m_lane;
	}

	/// <summary>
	/// The twelve positions are separate fields rather than an array, so GetPosition and
	/// SetPosition map an index to a field with a switch.
	/// </summary>
	public Position m_position00;
	public Position m_position01;
	public Position m_position02;
	public Position m_position03;
	public Position m_position04;
	public Position m_position05;
	public Position m_position06;
	public Position m_position07;
	public Position m_position08;
	public Position m_position09;
	public Position m_position10;
	public Position m_position11;
	public uint m_buildIndex;
	public uint m_nextPathUnit;
	/// <summary>
	/// The number of positions in use in this unit, from 0 to 12; GetPosition reports the ones at
	/// or past it as not valid.
	/// </summary>
	public byte m_positionCount;
	public byte m_pathFindFlags;
	public byte m_referenceCount;

	/// <summary>
	/// An index outside 0..11 gives a default position and false. For 0..11 the field is always
	/// copied out, but the result is true only below m_positionCount. With a count of 3, index 5
	/// returns whatever the field holds, and false.
	/// </summary>
	public bool GetPosition(int index, out Position position)
	{
		switch (index)
		{
		case 0: position = m_position00; break;
		case 1: position = m_position01; break;
		case 2: position = m_position02; break;
		case 3: position = m_position03; break;
		case 4: position = m_position04; break;
		case 5: position = m_position05; break;
		case 6: position = m_position06; break;
		case 7: position = m_position07; break;
		case 8: position = m_position08; break;
		case 9: position = m_position09; break;
		case 10: position = m_position10; break;
		case 11: position = m_position11; break;
		default: position = default(Position); return false;
		}
		return index < m_positionCount;
	}

	/// <summary>
	/// An index outside 0..11 is ignored. m_positionCount is not changed here, so the caller must
	/// raise it to make a new position readable.
	/// </summary>
	public void SetPosition(int index, Position position)
	{
		switch (index)
		{
		case 0: m_position00 = position; break;
		case 1: m_position01 = position; break;
		case 2: m_position02 = position; break;
		case 3: m_position03 = position; break;
		case 4: m_position04 = position; break;
		case 5: m_position05 = position; break;
		case 6: m_position06 = position; break;
		case 7: m_position07 = position; break;
		case 8: m_position08 = position; break;
		case 9: m_position09 = position; break;
		case 10: m_position10 = position; break;
		case 11: m_position11 = position; break;
		}
	}
}
