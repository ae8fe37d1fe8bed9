using UnityEngine;

// The main camera's colour correction: the image's colours are looked up in a 3D table. The
// colour correction manager sets the table chosen in the options, or the map theme's default.
public class ColorCorrectionLut : MonoBehaviour
{
	public Texture3DWrapper m_LUT;
}
