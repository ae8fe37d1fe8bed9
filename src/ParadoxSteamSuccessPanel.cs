/// <summary>
/// Adds no members; it relies entirely on the modal panel base.
/// </summary>
public class ParadoxSteamSuccessPanel : ParadoxAccountModalPanelBase {
}
