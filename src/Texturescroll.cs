/*
 * Scrolls the named texture properties on this renderer's material, adding rate times frame time
 * to one shared UV offset every frame.
 */
using UnityEngine;

public class Texturescroll : MonoBehaviour
{
	public Vector2 uvAnimationRate = new Vector2( 1.0f, 0.0f );
	public string[] textureName = { "_MainTex", "_BumpMap" };
	
	Vector2 uvOffset = Vector2.zero;
	
	void LateUpdate() 
	{
		uvOffset += ( uvAnimationRate * Time.deltaTime );
		Renderer renderer = GetComponent< Renderer >();
		// The offset keeps advancing while the renderer is disabled.
		if( renderer.enabled )
		{
			for(int i = 0; i < textureName.Length; i++) {
				renderer.material.SetTextureOffset( textureName[i], uvOffset );
			}
		}
	}
}
