using UnityEngine;

// The rain particles drawn around the camera, beside the day and night properties.
public class RainParticleProperties : MonoBehaviour
{
	// Draws the rain with motion blur whatever the quality settings say.
	public bool ForceRainMotionBlur { get; set; }
}
