/*
 * Component that holds a single integer color group for its object.
 */
using UnityEngine;

public class BuildingColorGroup : MonoBehaviour
{
    public int m_colorGroup;
}
