/*
 * Asset that holds two texture references: a channel target and a normal target.
 */
using UnityEngine;

public class TextureChannelCombiner : ScriptableObject {

	public Texture2D m_channelTarget;
	public Texture2D m_normalTarget;
}
