// Limits how many pooled prefab instances may be created in one frame; the render manager sets the
// budget each frame and creators use it up.
public static class PrefabPool
{
	public static int m_canCreateInstances;
}
