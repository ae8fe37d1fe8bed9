/*
 * Slides a panel up into view from below its parent's bottom edge and back down again, with
 * configurable margin, duration and easing.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class ScenarioGoalsPanel : ToolsModifierControl
{
	public float m_SafeMargin = 20f;

	public float m_ShowHideTime = 0.3f;

	public EasingType m_ShowEasingType = EasingType.BackEaseOut;

	public EasingType m_HideEasingType = EasingType.BackEaseOut;

	public void Show() {
		if(!base.component.isVisible) {
			// Example: a parent at y 600 with height 100 gives 700; a panel 200 tall then animates
			// from 720, which is m_SafeMargin below, to 500, so its bottom meets the parent's
			// bottom.
			float y = base.component.parent.relativePosition.y + base.component.parent.size.y;
			base.component.Show();
			ValueAnimator.Animate(GetType().ToString(), delegate (float val) {
				Vector3 relativePosition = base.component.relativePosition;
				relativePosition.y = val;
				base.component.relativePosition = relativePosition;
			}, new AnimatedFloat(y + m_SafeMargin, y - base.component.size.y, m_ShowHideTime, m_ShowEasingType));
		}
	}

	public void Hide() {
		if(base.component.isVisible) {
			float y = base.component.parent.relativePosition.y + base.component.parent.size.y;
			ValueAnimator.Animate(GetType().ToString(), delegate (float val) {
				Vector3 relativePosition = base.component.relativePosition;
				relativePosition.y = val;
				base.component.relativePosition = relativePosition;
			}, new AnimatedFloat(y - base.component.size.y, y + m_SafeMargin, m_ShowHideTime, m_HideEasingType), delegate {
				base.component.Hide();
			});
		}
	}

	public void OnCloseButton() {
		CloseToolbar();
	}
}
