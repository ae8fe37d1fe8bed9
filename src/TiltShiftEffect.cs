using UnityEngine;

// The main camera's tilt-shift blur: the top and bottom of the image are blurred, the band in
// between stays sharp. The camera controller sets the area and the blur size from the zoom and
// the player's tilt-shift amount.
public class TiltShiftEffect : MonoBehaviour
{
	// How much of the image is blurred (larger is a narrower sharp band).
	public float m_BlurArea = 1f;

	// The widest blur, in pixels.
	public float m_MaxBlurSize = 5f;
}
