/*
 * Value describing one light tied to an instance ID: its type, position, rotation, colour,
 * intensity, range, spot angle and fade speed. Each of the four constructors sets every field. The
 * shorter ones fill the rest with defaults: a point light, identity rotation, or 10 for the spot
 * angle or fade speed.
 */
using UnityEngine;

public struct LightData
{
    public InstanceID m_id;

    public LightType m_type;

    public Vector3 m_position;

    public Quaternion m_rotation;

    public Color m_color;

    public float m_intensity;

    public float m_range;

    public float m_spotAngle;

    public float m_fadeSpeed;

    /// <summary>
    /// Point light with identity rotation; spot angle and fade speed both default to 10.
    /// </summary>
    public LightData(InstanceID id, Vector3 position, Color color, float intensity, float range)
    {
        m_id = id;
        m_type = LightType.Point;
        m_position = position;
        m_rotation = Quaternion.identity;
        m_color = color;
        m_intensity = intensity;
        m_range = range;
        m_spotAngle = 10f;
        m_fadeSpeed = 10f;
    }

    /// <summary>
    /// Same defaults as the shortest constructor, except that the caller sets the fade speed.
    /// </summary>
    public LightData(InstanceID id, Vector3 position, Color color, float intensity, float range, float fadeSpeed)
    {
        m_id = id;
        m_type = LightType.Point;
        m_position = position;
        m_rotation = Quaternion.identity;
        m_color = color;
        m_intensity = intensity;
        m_range = range;
        m_spotAngle = 10f;
        m_fadeSpeed = fadeSpeed;
    }

    /// <summary>
    /// The caller picks the type, rotation and spot angle; the fade speed defaults to 10.
    /// </summary>
    public LightData(InstanceID id, LightType type, Vector3 position, Quaternion rotation, Color color, float intensity, float range, float spotAngle)
    {
        m_id = id;
        m_type = type;
        m_position = position;
        m_rotation = rotation;
        m_color = color;
        m_intensity = intensity;
        m_range = range;
        m_spotAngle = spotAngle;
        m_fadeSpeed = 10f;
    }

    /// <summary>
    /// Sets every field straight from the arguments.
    /// </summary>
    public LightData(InstanceID id, LightType type, Vector3 position, Quaternion rotation, Color color, float intensity, float range, float spotAngle, float fadeSpeed)
    {
        m_id = id;
        m_type = type;
        m_position = position;
        m_rotation = rotation;
        m_color = color;
        m_intensity = intensity;
        m_range = range;
        m_spotAngle = spotAngle;
        m_fadeSpeed = fadeSpeed;
    }
}
