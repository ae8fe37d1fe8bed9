/*
 * Plays a fireworks particle effect when the panel becomes visible and keeps it drawn above the
 * modal backdrop sprite. Initialize caches the backdrop sprite and the fireworks' renderer
 * materials once. Then, on every frame while the particles play, Update copies the sprite's render
 * queue plus one onto each cached material.
 */
using ColossalFramework.UI;
using UnityEngine;


public class ParadoxAccountThankYouPanelBase : ParadoxAccountModalPanelBase {
    private Material[] m_FireworkMaterials;
    public ParticleSystem m_Fireworks;
    private UITextureSprite m_ReferenceSprite;

    protected override void Initialize() {
        base.Initialize();
        this.m_ReferenceSprite = UIView.Find<UITextureSprite>("ModalEffect");
        if ((Object)this.m_Fireworks != (Object)null) {
            Renderer[] componentsInChildren = ((Component)this.m_Fireworks).GetComponentsInChildren<Renderer>();
            this.m_FireworkMaterials = new Material[componentsInChildren.Length];
            for (int index = 0; index < componentsInChildren.Length; ++index)
                this.m_FireworkMaterials[index] = componentsInChildren[index].material;
        }
    }

    protected override void OnVisibilityChanged(UIComponent comp, bool visible) {
        base.OnVisibilityChanged(comp, visible);
        if (!visible || !((Object)this.m_Fireworks != (Object)null))
            return;
        this.m_Fireworks.Play();
    }

    private void SetFireWorksRenderQueue(int rdrq) {
        for (int index = 0; index < this.m_FireworkMaterials.Length; ++index)
            this.m_FireworkMaterials[index].renderQueue = rdrq;
    }

    private void Update() {
        if (!((Object)this.m_Fireworks != (Object)null) || !this.m_Fireworks.isPlaying)
            return;
        // Example: if the backdrop material's queue is 3000, every fireworks material gets 3001
        // and is drawn after it.
        this.SetFireWorksRenderQueue(this.m_ReferenceSprite.renderMaterial.renderQueue + 1);
    }
}
