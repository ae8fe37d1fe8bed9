/*
 * Shows a win or lose effect with the matching sprite and a localized label. New effects are
 * created and added to the milestone by SetDefaultValuesImpl, existing ones are attached by Load,
 * and HideImpl removes the effect from the milestone.
 */
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using UnityEngine;

public class EffectItemWinLose : EffectSubItem
{
	UILabel m_label;
	UISprite m_loseSprite;
	UISprite m_winSprite;
	
	void Awake()
	{
		m_label = Find<UILabel>("Label");
		m_loseSprite = Find<UISprite>("SpriteLose");
		m_winSprite = Find<UISprite>("SpriteWin");
	}
	
	protected override void ShowImpl()
	{
		// For any type other than Win or Lose, the sprites and the label text are left unchanged.
		if (m_currentEffectType == EffectItem.EffectType.Win)
		{
			m_loseSprite.isVisible = false;
			m_winSprite.isVisible = true;
			m_label.text = Locale.Get("TRIGGERPANEL_PLAYERWINS");
		}
		else if (m_currentEffectType == EffectItem.EffectType.Lose)
		{
			m_loseSprite.isVisible = true;
			m_winSprite.isVisible = false;
			m_label.text = Locale.Get("TRIGGERPANEL_PLAYERLOSES");
		}
	}
	
	protected override void SetDefaultValuesImpl()
	{
		// For any other type, no effect is added and currentTriggerEffect keeps its previous
		// value.
		if (m_currentEffectType == EffectItem.EffectType.Win)
		{
			currentTriggerEffect = currentTriggerMilestone.AddEffect<WinEffect>();
		}
		else if (m_currentEffectType == EffectItem.EffectType.Lose)
		{
			currentTriggerEffect = currentTriggerMilestone.AddEffect<LoseEffect>();
		}
	}
	
	public void Load(WinEffect winEffect)
	{
		currentTriggerEffect = winEffect;
		m_currentEffectType = EffectItem.EffectType.Win;

		Show(EffectItem.EffectType.Win);
	}
	
	public void Load(LoseEffect loseEffect)
	{
		currentTriggerEffect = loseEffect;
		m_currentEffectType = EffectItem.EffectType.Lose;
		
		Show(EffectItem.EffectType.Lose);
	}
	
	protected override void HideImpl()
	{
		currentTriggerMilestone.RemoveEffect(currentTriggerEffect);
	}
}
