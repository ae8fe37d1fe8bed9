// Per-district scratch of DistrictManager.NamesModified: the chosen label cell, x in the low byte
// and z in the high byte, in steps of two grid cells.
public struct TempDistrictData
{
	public ushort m_bestLocation;
}
