using UnityEngine;

// The main camera's film grain. The camera controller sets the amount and the range of
// brightness it is strongest in from the player's setting; the day and night cycle scales it
// by the time of day.
public class FilmGrainEffect : MonoBehaviour
{
	public float m_Amount = 0.2f;

	// The grain is full in the mid tones around this range and fades towards black and white.
	public float m_MiddleRange = 0.3f;

	// The time-of-day factor.
	public float m_AmountScalar = 1f;

	// The grain applied this frame.
	public float amount
	{
		get
		{
			return m_Amount * m_AmountScalar;
		}
	}
}
