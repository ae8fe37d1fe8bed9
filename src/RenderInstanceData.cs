// Extra per-instance render data of RenderManager.Instance; the game's instances keep none beyond
// the instance fields.
public struct RenderInstanceData
{
}
