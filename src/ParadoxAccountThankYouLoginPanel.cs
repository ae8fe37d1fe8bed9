/// <summary>
/// Adds no members; all behavior comes from the thank-you panel base.
/// </summary>
public class ParadoxAccountThankYouLoginPanel : ParadoxAccountThankYouPanelBase {
}
