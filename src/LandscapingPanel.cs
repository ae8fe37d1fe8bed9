using System;
using ColossalFramework.UI;
using UnityEngine;

// The landscaping tool menu. Its buttons carry a LandscapingInfo saying what a use of the tool
// costs.
public class LandscapingPanel : UICustomControl
{
	public class LandscapingInfo
	{
		// Price of one unit of dirt moved, in hundredths.
		public int m_DirtPrice;
	}
}
