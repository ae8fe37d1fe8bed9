/*
 * Floating info panel for one map tile, opened with Show(areaIndex). Start moves it into a
 * full-screen container if one exists and caches its child widgets. ShowInternal stores the tile
 * index, resets the four resource bars to zero and animates them up to their values. While the
 * panel is visible, LateUpdate recomputes everything each frame: its screen position following the
 * tile, resource and water markers, transport connections, buildable percentage, price and
 * purchase state. Hide sets the index to -1, which makes UpdatePanel do nothing. Return or the
 * purchase button start a coroutine that queues the unlock on the simulation and hides the panel
 * when it finishes.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class GameAreaInfoPanel : ToolsModifierControl
{
    private void Start()
    {
        // Without a container named FullScreenContainer the panel keeps its parent, and
        // UpdatePanel clamps against the view's screen resolution instead.
        m_FullscreenContainer = UIView.Find("FullScreenContainer");

        if (m_FullscreenContainer != null)
        {
            m_FullscreenContainer.AttachUIComponent(this.gameObject);
        }

        m_Title = this.Find<UILabel>("Title");
        m_BuildableArea = this.Find<UILabel>("BuildableArea");
        m_Price = this.Find<UILabel>("Price");
        m_PurchasePanel = this.Find<UIPanel>("PurchasePanel");

        var oilResourcesContainer = this.Find("ResourceOil");
        var oreResourcesContainer = this.Find("ResourceOre");
        var forestryResourcesContainer = this.Find("ResourceForestry");
        var farmingResourcesContainer = this.Find("ResourceFarming");

        m_OilResources = this.Find<UIProgressBar>("ResourceBarOil");
        m_OreResources = this.Find<UIProgressBar>("ResourceBarOre");
        m_ForestryResources = this.Find<UIProgressBar>("ResourceBarForestry");
        m_FertilityResources = this.Find<UIProgressBar>("ResourceBarFarming");

        // Each resource container holds a child sprite named NoNoNo, which UpdatePanel shows when
        // the tile has none of that resource.
        m_OilNoResources = oilResourcesContainer.Find<UISprite>("NoNoNo");
        m_OreNoResources = oreResourcesContainer.Find<UISprite>("NoNoNo");
        m_ForestryNoResources = forestryResourcesContainer.Find<UISprite>("NoNoNo");
        m_FertilityNoResources = farmingResourcesContainer.Find<UISprite>("NoNoNo");

        m_Water = this.Find<UISprite>("Water");
        // Each transport sprite has NoNoNo, Incoming and Outgoing children, which UpdatePanel
        // toggles for that connection type.
        m_NoWater = m_Water.Find<UISprite>("NoNoNo");

        m_Highway = this.Find<UISprite>("Highway");
        m_NoHighway = m_Highway.Find<UISprite>("NoNoNo");
        m_InHighway = m_Highway.Find<UISprite>("Incoming");
        m_OutHighway = m_Highway.Find<UISprite>("Outgoing");

        m_Train = this.Find<UISprite>("Train");
        m_NoTrain = m_Train.Find<UISprite>("NoNoNo");
        m_InTrain = m_Train.Find<UISprite>("Incoming");
        m_OutTrain = m_Train.Find<UISprite>("Outgoing");

        m_Ship = this.Find<UISprite>("Ship");
        m_NoShip = m_Ship.Find<UISprite>("NoNoNo");
        m_InShip = m_Ship.Find<UISprite>("Incoming");
        m_OutShip = m_Ship.Find<UISprite>("Outgoing");

        m_Plane = this.Find<UISprite>("Plane");
        m_NoPlane = m_Plane.Find<UISprite>("NoNoNo");
        m_InPlane = m_Plane.Find<UISprite>("Incoming");
        m_OutPlane = m_Plane.Find<UISprite>("Outgoing");
    }

    public static void Show(int areaIndex)
    {
        GameAreaInfoPanel panel = UIView.library.Show<GameAreaInfoPanel>("GameAreaInfoPanel");
        // If the library returns no panel, the tile index is left unchanged.
        if (panel != null)
        {
            panel.ShowInternal(areaIndex);
        }
    }

    private void LateUpdate()
    {
        if (component.isVisible)
        {
            this.UpdatePanel();
        }
    }

    private void UpdatePanel()
    {
        // -1 marks that no tile is selected, the value Hide sets.
        if (m_AreaIndex != -1)
        {
            int x,z;
            GameAreaManager.instance.GetTileXZ(m_AreaIndex, out x, out z);

            Vector3 worldPosition = GameAreaManager.instance.GetAreaPositionSmooth(x, z);

            // The tile centre is projected to screen pixels and divided by inputScale into UI
            // units. It is then converted to GUI coordinates and shifted by the pivot's offset
            // from the upper-left corner.
            Vector3 screenPoint = Camera.main.WorldToScreenPoint(worldPosition);
            UIView view = component.GetUIView();
            Vector2 screenResolution = (m_FullscreenContainer != null) ? m_FullscreenContainer.size : view.GetScreenResolution();
            screenPoint /= view.inputScale;

            Vector3 vector = component.pivot.UpperLeftToTransform(component.size, component.arbitraryPivotOffset);
            Vector3 guipos = view.ScreenPointToGUI(screenPoint) + new Vector2(vector.x, vector.y);

            // The position is clamped to stay on screen. For example, with a width of 1920, a
            // panel width of 300 and x of 1700, x becomes 1620. The right and bottom checks run
            // last, so a panel larger than the screen ends up with a negative coordinate.
            if (guipos.x < 0)
            {
                guipos.x = 0;
            }
            if (guipos.y < 0)
            {
                guipos.y = 0;
            }
            if (guipos.x + component.width > screenResolution.x)
            {
                guipos.x = screenResolution.x - component.width;
            }
            if (guipos.y + component.height > screenResolution.y)
            {
                guipos.y = screenResolution.y - component.height;
            }

            component.relativePosition = guipos;

            uint oreAmount, oilAmount, forestryAmount, farmingAmount, waterHeightAmount; 
            NaturalResourceManager.instance.GetTileResources(x, z, out oreAmount, out oilAmount, out forestryAmount, out farmingAmount, out waterHeightAmount);

            // A no-resource sprite appears only when the amount is exactly zero.
            m_OilNoResources.isVisible = oilAmount == 0;
            m_OreNoResources.isVisible = oreAmount == 0;
            m_ForestryNoResources.isVisible = forestryAmount == 0;
            m_FertilityNoResources.isVisible = farmingAmount == 0;

            // Any nonzero water amount counts as water on the tile.
            bool hasWaterResource = (waterHeightAmount != 0u);

            m_Water.tooltip = hasWaterResource ? Locale.Get("AREA_YES_WATER") : Locale.Get("AREA_NO_WATER");
            m_NoWater.isVisible = !hasWaterResource;

            int inCount, outCount;
            // A connection counts only if the city has an outside connection of that sub-service
            // in either direction and this tile has at least one network node of it. The variable
            // shipNodeCount is reused below for the train and road node counts.
            BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out inCount, out outCount);
            int shipNodeCount = NetManager.instance.GetTileNodeCount(x, z, ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip);
            bool isConnectedToShip = (inCount != 0 || outCount != 0) && shipNodeCount != 0;
            m_Ship.tooltip = isConnectedToShip ? Locale.Get("AREA_YES_SHIPCONNECTION") : Locale.Get("AREA_NO_SHIPCONNECTION");
            m_NoShip.isVisible = !isConnectedToShip;
            m_InShip.isVisible = inCount > 0 && shipNodeCount > 0;
            m_OutShip.isVisible = outCount > 0 && shipNodeCount > 0;

            BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out inCount, out outCount);
            shipNodeCount = NetManager.instance.GetTileNodeCount(x, z, ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain);
            bool isConnectedToTrain = (inCount != 0 || outCount != 0) && shipNodeCount != 0;
            m_Train.tooltip = isConnectedToTrain ? Locale.Get("AREA_YES_TRAINCONNECTION") : Locale.Get("AREA_NO_TRAINCONNECTION");
            m_NoTrain.isVisible = !isConnectedToTrain;
            m_InTrain.isVisible = inCount > 0 && shipNodeCount > 0;
            m_OutTrain.isVisible = outCount > 0 && shipNodeCount > 0;

            BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out inCount, out outCount);
            // Plane connections skip the tile node check, so the result does not depend on x and
            // z.
            bool isConnectedToPlane = (inCount != 0 || outCount != 0);
            m_Plane.tooltip = isConnectedToPlane ? Locale.Get("AREA_YES_PLANECONNECTION") : Locale.Get("AREA_NO_PLANECONNECTION");
            m_NoPlane.isVisible = !isConnectedToPlane;
            m_InPlane.isVisible = inCount > 0;
            m_OutPlane.isVisible = outCount > 0;

            // The highway check uses the Road service with no sub-service.
            BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out inCount, out outCount);
            shipNodeCount = NetManager.instance.GetTileNodeCount(x, z, ItemClass.Service.Road, ItemClass.SubService.None);
            bool isConnectedToHighway = (inCount != 0 || outCount != 0) && shipNodeCount != 0;
            m_Highway.tooltip = isConnectedToHighway ? Locale.Get("AREA_YES_HIGHWAYCONNECTION") : Locale.Get("AREA_NO_HIGHWAYCONNECTION");
            m_NoHighway.isVisible = !isConnectedToHighway;
            m_InHighway.isVisible = inCount > 0 && shipNodeCount > 0;
            m_OutHighway.isVisible = outCount > 0 && shipNodeCount > 0;

            float tileArea = 3.6864e+06f;
            float cellArea = 1139.0625f;
            // Resource and water amounts are normalised by this scale: (3686400 / 1139.0625) *
            // 255, about 825,268.
            float scale = tileArea / cellArea * 255.0f;
            float flatness = TerrainManager.instance.GetTileFlatness(x, z);
            // Flatness is reduced by the share of the tile under water. For example, flatness 0.9
            // with water at a third of scale gives 0.9 * 2/3 = 0.6.
            float buildable = flatness * (scale - waterHeightAmount) / scale;


            // Compute the land cost
            int cost = GameAreaManager.instance.CalculateTilePrice(oreAmount, oilAmount, forestryAmount, farmingAmount, waterHeightAmount, isConnectedToHighway, isConnectedToTrain, isConnectedToShip, isConnectedToPlane, flatness);
            // The buildable fraction is shown as a floored percentage clamped to 0..100, so 0.6
            // becomes 60.
            m_BuildableArea.text = StringUtils.SafeFormat(Locale.Get("AREA_BUILDABLE"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), Mathf.Max(0, Mathf.Min(Mathf.FloorToInt(buildable * 100f), 100))));

            // Update price text
            m_Price.text = (cost / 100).ToString(Settings.moneyFormat, LocaleManager.cultureInfo);

            // Owned tiles show the owned title and hide the purchase panel. Other tiles show the
            // new-tile title with the purchase panel.
            bool isUnlocked = GameAreaManager.instance.IsUnlocked(x, z);
            m_Title.text = Locale.Get(isUnlocked ? "AREA_OWNEDTILE" : "AREA_NEWTILE");
            m_PurchasePanel.isVisible = !isUnlocked;
            // Purchasing is enabled only when PeekResource for LandPrice returns the full cost.
            // OnKeyDown checks this same flag before Return buys.
            m_PurchasePanel.isEnabled = (EconomyManager.instance.PeekResource(EconomyManager.Resource.LandPrice, cost) == cost);

            // Each bar value is (amount / scale) raised to its exponent. With the default exponent
            // 1 this is linear. An amount of scale/4 with exponent 2 gives 0.0625.
            float oilValue = Mathf.Pow((float)oilAmount / scale, m_OilExponent);
            float oreValue = Mathf.Pow((float)oreAmount / scale, m_OreExponent);
            float forestryValue = Mathf.Pow((float)forestryAmount / scale, m_ForestryExponent);
            float farmingValue = Mathf.Pow((float)farmingAmount / scale, m_FarmingExponent);

            // While ShowInternal's fill animation for a bar is still running, the per-frame value
            // is not written, so the bar does not jump straight to its end. These keys must match
            // the ones used in ShowInternal.
            if (!ValueAnimator.IsAnimating("Oil"))
            {
                m_OilResources.value = oilValue;
            }
            if (!ValueAnimator.IsAnimating("Ore"))
            {
                m_OreResources.value = oreValue;
            }
            if (!ValueAnimator.IsAnimating("Forest"))
            {
                m_ForestryResources.value = forestryValue;
            }
            if (!ValueAnimator.IsAnimating("Fertility"))
            {
                m_FertilityResources.value = farmingValue;
            }
        }
    }

    private void ShowInternal(int areaIndex)
    {
        // The index is stored first because UpdatePanel, called at the end, reads it.
        m_AreaIndex = areaIndex;

        int x, z;
        GameAreaManager.instance.GetTileXZ(m_AreaIndex, out x, out z);

        uint oreAmount, oilAmount, forestryAmount, farmingAmount, waterHeightAmount;
        NaturalResourceManager.instance.GetTileResources(x, z, out oreAmount, out oilAmount, out forestryAmount, out farmingAmount, out waterHeightAmount);

        // These bar targets use the same scale and exponents as UpdatePanel, so the animation ends
        // where the per-frame updates take over.
        float tileArea = 3.6864e+06f;
        float cellArea = 1139.0625f;
        float scale = tileArea / cellArea * 255.0f;
        float oilValue = Mathf.Pow((float)oilAmount / scale, m_OilExponent);
        float oreValue = Mathf.Pow((float)oreAmount / scale, m_OreExponent);
        float forestryValue = Mathf.Pow((float)forestryAmount / scale, m_ForestryExponent);
        float farmingValue = Mathf.Pow((float)farmingAmount / scale, m_FarmingExponent);

        // Any animation still running from a previously shown tile is cancelled before every bar
        // restarts from zero.
        ValueAnimator.Cancel("Oil");
        ValueAnimator.Cancel("Ore");
        ValueAnimator.Cancel("Forest");
        ValueAnimator.Cancel("Fertility");
        m_OilResources.value = 0f;
        m_OreResources.value = 0f;
        m_ForestryResources.value = 0f;
        m_FertilityResources.value = 0f;

        // Each bar animates from 0 to its target over m_InterpolationTime with
        // m_InterpolationEasingType.
        ValueAnimator.Animate("Oil", delegate (float val)
        {
            m_OilResources.value = val;
        }, new AnimatedFloat(0f, oilValue, m_InterpolationTime, m_InterpolationEasingType));

        ValueAnimator.Animate("Ore", delegate (float val)
        {
            m_OreResources.value = val;
        }, new AnimatedFloat(0f, oreValue, m_InterpolationTime, m_InterpolationEasingType));

        ValueAnimator.Animate("Forest", delegate (float val)
        {
            m_ForestryResources.value = val;
        }, new AnimatedFloat(0f, forestryValue, m_InterpolationTime, m_InterpolationEasingType));

        ValueAnimator.Animate("Fertility", delegate (float val)
        {
            m_FertilityResources.value = val;
        }, new AnimatedFloat(0f, farmingValue, m_InterpolationTime, m_InterpolationEasingType));

        // UpdatePanel runs immediately rather than waiting for the next LateUpdate.
        this.UpdatePanel();
    }

    public static void Hide()
    {
        // Hide does nothing when there is no UI library.
        if (UIView.library != null)
        {
            GameAreaInfoPanel instance = UIView.library.Hide<GameAreaInfoPanel>("GameAreaInfoPanel");
            if (instance != null)
            {
                // Resetting the index to -1 stops UpdatePanel from working on the hidden panel's
                // last tile.
                instance.m_AreaIndex = -1;
            }
        }
    }

    protected void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        if (p.gotFocus == this.component)
        {
            // Focus reaching the panel itself is forwarded to the Purchase button.
            var purchaseButton = Find<UIButton>("Purchase");
            purchaseButton.Focus();
        }
    }

    protected void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            component.Focus();
        }
    }

    protected void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.Escape)
            {
                p.Use();
                // Escape hides the panel the same way OnClose does.
                Hide();
            }
            else if (p.keycode == KeyCode.Return)
            {
                p.Use();
                // Return buys the tile as the purchase button does, so only while the purchase panel
                // is shown and enabled.
                if (m_PurchasePanel.isVisible && m_PurchasePanel.isEnabled)
                {
                    OnUnlock();
                }
            }
        }
    }

    public void OnClose()
    {
        Hide();
    }

    System.Collections.IEnumerator UnlockAreaCoroutine(int areaIndex)
    {
        // The unlock is queued as a simulation action. The coroutine waits for that task to
        // complete, then hides the panel.
        AsyncTask task = SimulationManager.instance.AddAction(ToolsModifierControl.GetTool<GameAreaTool>().UnlockArea(areaIndex));
        yield return task.WaitTaskCompleted(this);
        Hide();
    }

    public void OnUnlock()
    {
        // The current index is passed by value, so a later Show does not change which tile this
        // call unlocks.
        this.StartCoroutine(UnlockAreaCoroutine(m_AreaIndex));
    }

    #region Private Variables
    /// <summary>
    /// Holds the shown tile's index; -1 means none.
    /// </summary>
    private int m_AreaIndex;
    private UIComponent m_FullscreenContainer = null;
    /// <summary>
    /// Public fields, so Unity serialises them. The exponents shape each bar's curve, and the last
    /// two fields set the fill animation's duration and easing.
    /// </summary>
    public float m_OilExponent = 1f;
    public float m_OreExponent = 1f;
    public float m_ForestryExponent = 1f;
    public float m_FarmingExponent = 1f;
    public float m_InterpolationTime = 0.7f;
    public EasingType m_InterpolationEasingType = EasingType.QuadEaseIn;

    private UIProgressBar m_OilResources;
    private UIProgressBar m_OreResources;
    private UIProgressBar m_ForestryResources;
    private UIProgressBar m_FertilityResources;

    private UISprite m_OilNoResources;
    private UISprite m_OreNoResources;
    private UISprite m_ForestryNoResources;
    private UISprite m_FertilityNoResources;

    private UILabel m_Title;
    private UISprite m_Water;
    private UISprite m_NoWater;

    private UISprite m_Highway;
    private UISprite m_NoHighway;
    private UISprite m_InHighway;
    private UISprite m_OutHighway;

    private UISprite m_Train;
    private UISprite m_NoTrain;
    private UISprite m_InTrain;
    private UISprite m_OutTrain;

    private UISprite m_Ship;
    private UISprite m_NoShip;
    private UISprite m_InShip;
    private UISprite m_OutShip;

    private UISprite m_Plane;
    private UISprite m_NoPlane;
    private UISprite m_InPlane;
    private UISprite m_OutPlane;

    private UILabel m_BuildableArea;
    private UILabel m_Price;
    private UIPanel m_PurchasePanel;
    #endregion
}
