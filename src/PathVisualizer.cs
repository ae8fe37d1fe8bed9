using UnityEngine;

// Which kinds of traffic the routes info view shows along a selected path; NetManager keeps one.
public class PathVisualizer : MonoBehaviour
{
	public bool showPedestrians = true;

	public bool showCyclists = true;

	public bool showPrivateVehicles = true;

	public bool showPublicTransport = true;

	public bool showTrucks = true;

	public bool showCityServiceVehicles = true;

	private bool m_pathsVisible;

	public bool PathsVisible
	{
		get { return m_pathsVisible; }
		set { m_pathsVisible = value; }
	}
}
