using UnityEngine;

// The main camera's edge anti-aliasing pass. The camera controller switches it on or off from
// the anti-aliasing setting; screenshot and thumbnail renders turn it off for their shot.
public class SMAA : MonoBehaviour
{
}
