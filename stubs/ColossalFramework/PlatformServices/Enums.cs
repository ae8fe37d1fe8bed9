// Stand-in for the platform service's enums: platform kinds, request results, overlay dialogs and flags.
namespace ColossalFramework.PlatformServices
{
	public enum PlatformType
	{
		Stub,
		Steam,
		GOG,
		Origin,
		Rail,
		QQGame,
		PC
	}

	public enum APIBackend
	{
		None,
		SteamBackend
	}

	public enum Result
	{
		OK,
		Fail
	}

	public enum GameOverlayDialog
	{
		Browser,
		LegalAgreement,
		LocalPlayerInventory
	}

	public enum OverlayToStoreFlag
	{
		None,
		AddToCartAndShow
	}

	public enum ItemUpdateStatus
	{
		Invalid,
		UploadingContent,
		UploadingPreviewFile
	}

	public enum PersonaChange
	{
		None
	}

	public enum ControllerActionOrigin
	{
		None
	}
}
