// The cell of the district and park grids, part of DistrictManager.
public partial class DistrictManager
{
	// A grid cell is shared by up to four districts (or parks); each alpha is its district's share,
	// the four adding up to 255.
	public struct Cell
	{
		public byte m_district1;
		public byte m_district2;
		public byte m_district3;
		public byte m_district4;
		public byte m_alpha1;
		public byte m_alpha2;
		public byte m_alpha3;
		public byte m_alpha4;
	}
}
