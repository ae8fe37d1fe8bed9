/*
 * Shows which downloadable content the player owns and offers store links for the rest, driven by
 * an ownership bit mask read from the platform helper. Awake caches the mask and calls Refresh
 * once. Update reads the mask again every frame and calls Refresh only when it differs from the
 * cached value. Refresh shows each owned item's child element, shows each matching buy button only
 * when that item is not owned, and hooks each button to its click handler. Each handler opens the
 * platform overlay's store page when the overlay is enabled and does nothing otherwise.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework.PlatformServices;

public class DLCPanel : UICustomControl
{
    private void Awake()
    {
        // Caching before Refresh means the first Update sees an equal mask and skips a second,
        // redundant refresh.
        m_CachedMask = SteamHelper.GetOwnedDLCMask();
        this.Refresh();
    }
    private void Update()
    {
        // This runs every frame. The comparison keeps the per-frame cost to one mask read when
        // nothing changes, so the many Find calls in Refresh run only after ownership actually
        // changes, for example after a purchase made while the panel is open.
        SteamHelper.DLC_BitMask dlc_BitMask = SteamHelper.GetOwnedDLCMask();
        if (dlc_BitMask != this.m_CachedMask)
        {
            // Store the new mask before refreshing so the next frame compares against it and does
            // not refresh again.
            this.m_CachedMask = dlc_BitMask;
            this.Refresh();
        }
    }
    /// <summary>
    /// Visibility is rebuilt from fresh ownership queries rather than from the cached mask, so the
    /// result is correct whenever this is called. It runs from Awake and again after each mask
    /// change, which is why the button wiring below must tolerate repeated calls.
    /// </summary>
    private void Refresh()
    {
        // Each child named here is shown exactly when its DLC flag reports owned and hidden
        // otherwise, so a later loss of ownership hides it again.
        base.Find("DeluxeEdition").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.DeluxeDLC);
        base.Find("AfterDark").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC);
        base.Find("WinterWonderland").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
        base.Find("MatchDay").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.Football);
        base.Find("ArtDeco").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack1);
		// This element has no single DLC flag: its visibility comes from an aggregate stadium
		// check, and no buy button is wired for it below.
		base.Find("Stadiums").isVisible = SteamHelper.IsSomeStadiumDLCOwned();
		base.Find("NaturalDisasters").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		base.Find("HighTech").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack2);
        base.Find("RelaxationStation").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation1);
		// Availability is checked first: when the item is not available, the element stays hidden
		// even if ownership reports true.
		if(SteamHelper.IsDLCAvailable(SteamHelper.DLC.OrientalBuildings))
		{
			base.Find("OrientalBuildings").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.OrientalBuildings);
		}
		else
		{
			base.Find("OrientalBuildings").isVisible = false;
		}
		base.Find("MassTransit").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC);
        base.Find("RockStation").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation2);
        base.Find("Concerts").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.MusicFestival);
		base.Find("GreenCities").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);
		base.Find("EuroContentPack").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack3);
		base.Find("Christmas").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.Christmas);
		base.Find("Jazz").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation3);
		base.Find("ParkLife").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
		base.Find("CountryRoad").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation4);
		base.Find("Industries").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
        base.Find("SyntheticDawn").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation5);

        // Buy buttons invert the owned check, so for each element and button pair exactly one of
        // the two is visible, apart from the availability case further down.
        UIButton b = base.Find<UIButton>("BuyDeluxeEdition");
        b.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.DeluxeDLC);
        // Removing the handler before adding it keeps exactly one subscription per button. Refresh
        // runs again on every mask change, so a plain += would stack handlers and one click would
        // open the store once per refresh.
        b.eventClick -= this.DeluxeClicked;
        b.eventClick += this.DeluxeClicked;

        UIButton b2 = base.Find<UIButton>("BuyAfterDark");
        b2.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC);
        b2.eventClick -= this.ADClicked;
        b2.eventClick += this.ADClicked;

		UIButton b3 = base.Find<UIButton>("BuyWinterWonderland");
		b3.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
		b3.eventClick -= this.WWClicked;
		b3.eventClick += this.WWClicked;

		UIButton b4 = base.Find<UIButton>("BuyMatchDay");
		b4.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.Football);
		b4.eventClick -= this.MDClicked;
		b4.eventClick += this.MDClicked;

		UIButton b5 = base.Find<UIButton>("BuyArtDeco");
		b5.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack1);
		b5.eventClick -= this.ArtDecoClicked;
		b5.eventClick += this.ArtDecoClicked;

		UIButton b6 = base.Find<UIButton>("BuyNaturalDisasters");
		b6.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		b6.eventClick -= this.NaturalDisastersClicked;
		b6.eventClick += this.NaturalDisastersClicked;

		UIButton b7 = base.Find<UIButton>("BuyHighTech");
		b7.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack2);
		b7.eventClick -= this.HighTechClicked;
		b7.eventClick += this.HighTechClicked;

        UIButton b8 = base.Find<UIButton>("BuyRelaxationStation");
        b8.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation1);
        b8.eventClick -= this.RelaxationStationClicked;
        b8.eventClick += this.RelaxationStationClicked;

		UIButton b9 = base.Find<UIButton>("BuyOrientalBuildings");
		// This uses the same availability gate as the owned element: an unavailable item shows
		// neither its element nor its buy button. The click handler is still attached, so it works
		// if a later refresh makes the button visible.
		if(SteamHelper.IsDLCAvailable(SteamHelper.DLC.OrientalBuildings))
		{
			b9.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.OrientalBuildings);
		}
		else
		{
			b9.isVisible = false;
		}
		b9.eventClick -= this.OrientalBuildingsClicked;
		b9.eventClick += this.OrientalBuildingsClicked;

		UIButton b10 = base.Find<UIButton>("BuyMassTransit");
		b10.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC);
		b10.eventClick -= this.MassTransitClicked;
		b10.eventClick += this.MassTransitClicked;

        UIButton b11 = base.Find<UIButton>("BuyRockStation");
        b11.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation2);
        b11.eventClick -= this.RockStationClicked;
        b11.eventClick += this.RockStationClicked;

        UIButton b12 = base.Find<UIButton>("BuyConcerts");
        b12.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.MusicFestival);
        b12.eventClick -= this.ConcertsClicked;
        b12.eventClick += this.ConcertsClicked;

		UIButton b13 = base.Find<UIButton>("BuyGreenCities");
		b13.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);
		b13.eventClick -= this.GreenCitiesClicked;
		b13.eventClick += this.GreenCitiesClicked;

		UIButton b14 = base.Find<UIButton>("BuyEuroContentPack");
		b14.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack3);
		b14.eventClick -= this.EuroContentPackClicked;
		b14.eventClick += this.EuroContentPackClicked;

		UIButton b15 = base.Find<UIButton>("BuyChristmas");
		b15.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.Christmas);
		b15.eventClick -= this.ChristmasClicked;
		b15.eventClick += this.ChristmasClicked;

		UIButton b16 = base.Find<UIButton>("BuyJazz");
		b16.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation3);
		b16.eventClick -= this.JazzClicked;
		b16.eventClick += this.JazzClicked;

		UIButton b17 = base.Find<UIButton>("BuyParkLife");
		b17.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
		b17.eventClick -= this.ParklifeClicked;
		b17.eventClick += this.ParklifeClicked;

		UIButton b18 = base.Find<UIButton>("BuyCountryRoad");
		b18.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation4);
		b18.eventClick -= this.CountryRoadClicked;
		b18.eventClick += this.CountryRoadClicked;

		UIButton b19 = base.Find<UIButton>("BuyIndustries");
		b19.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
		b19.eventClick -= this.IndustriesClicked;
		b19.eventClick += this.IndustriesClicked;

        UIButton b20 = base.Find<UIButton>("BuySyntheticDawn");
        b20.isVisible = !SteamHelper.IsDLCOwned(SteamHelper.DLC.RadioStation5);
        b20.eventClick -= this.SyntheticDawnClicked;
        b20.eventClick += this.SyntheticDawnClicked;
    }
    /// <summary>
    /// All click handlers share one pattern. The component and mouse arguments are unused and only
    /// match the eventClick signature, and when the overlay is disabled the click is ignored with
    /// no feedback.
    /// </summary>
    private void DeluxeClicked(UIComponent c, UIMouseEventParameter p)
    {
        if (PlatformService.IsOverlayEnabled())
        {
            // Only this handler branches on the backend. With the Steam backend it opens a store
            // web page inside the overlay; with any other backend it opens the store entry by
            // numeric id, like the other handlers.
            if (PlatformService.apiBackend == APIBackend.SteamBackend)
            {
                PlatformService.ActivateGameOverlayToWebPage("http://store.steampowered.com/app/255710/");
            }
            else
            {
                PlatformService.ActivateGameOverlayToStore(346791u, OverlayToStoreFlag.None);
            }
        }
    }
    /// <summary>
    /// Each remaining handler passes its own fixed numeric store id with no extra flags. The id,
    /// not the handler name, decides which store page opens.
    /// </summary>
    private void ADClicked(UIComponent c, UIMouseEventParameter p)
    {
        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlayToStore(369150u, OverlayToStoreFlag.None);
        }
    }
	private void WWClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(420610u, OverlayToStoreFlag.None);
		}
	}
	private void MDClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(456200u, OverlayToStoreFlag.None);
		}
	}
	private void ArtDecoClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(515190u, OverlayToStoreFlag.None);
		}
	}
	private void NaturalDisastersClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(515191u, OverlayToStoreFlag.None);
		}
	}
	private void HighTechClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(547500u, OverlayToStoreFlag.None);
		}
	}
    private void RelaxationStationClicked(UIComponent c, UIMouseEventParameter p)
    {
        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlayToStore(547501u, OverlayToStoreFlag.None);
        }
    }
	private void OrientalBuildingsClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(563850u, OverlayToStoreFlag.None);
		}
	}
	private void MassTransitClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(547502u, OverlayToStoreFlag.None);
		}
	}
    private void RockStationClicked(UIComponent c, UIMouseEventParameter p)
    {
        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlayToStore(614582u, OverlayToStoreFlag.None);
        }
    }
    private void ConcertsClicked(UIComponent c, UIMouseEventParameter p)
    {
        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlayToStore(614581u, OverlayToStoreFlag.None);
        }
    }
	private void GreenCitiesClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(614580u, OverlayToStoreFlag.None);
		}
	}
	private void EuroContentPackClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(715190u, OverlayToStoreFlag.None);
		}
	}
	private void ChristmasClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(715192u, OverlayToStoreFlag.None);
		}
	}
	private void JazzClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(715193u, OverlayToStoreFlag.None);
		}
	}
	private void ParklifeClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(715191u, OverlayToStoreFlag.None);
		}
	}
	private void CountryRoadClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(815380u, OverlayToStoreFlag.None);
		}
	}
	private void IndustriesClicked(UIComponent c, UIMouseEventParameter p)
	{
		if (PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToStore(715194u, OverlayToStoreFlag.None);
		}
	}
    private void SyntheticDawnClicked(UIComponent c, UIMouseEventParameter p)
    {
        if (PlatformService.IsOverlayEnabled())
        {
            PlatformService.ActivateGameOverlayToStore(944070u, OverlayToStoreFlag.None);
        }
    }
    
    /// <summary>
    /// Holds the last ownership mask seen. It is set in Awake and replaced in Update whenever the
    /// freshly read mask differs, which is the only trigger for Refresh after startup.
    /// </summary>
    private SteamHelper.DLC_BitMask m_CachedMask;
}
