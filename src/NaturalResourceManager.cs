/*
 * Holds a 512 by 512 grid of per-cell natural resource bytes and a 9 by 9 grid of coarse area
 * totals, and keeps both in step with the simulation and the renderer. Each simulation frame
 * sweeps half a grid row: it moves water, shore and pollution toward terrain-derived targets,
 * decays burned and destroyed values, and adds the cell's resources into the area sums. Fetch and
 * dump calls change cells through a fixed-point spreading pass that carries fractional units from
 * cell to cell. Changed cells are recorded as per-row dirty column spans, guarded by a lock on the
 * cell array, and the next EndRendering turns them into two textures. The nested Data class saves
 * and loads every layer in a fixed order, with version checks that skip or default layers older
 * saves lack.
 */
using System;
using System.Threading;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.IO;

/// <summary>
/// Singleton manager that owns the resource grids, the two shader textures built from them, and the
/// queries other systems use to read, extract or add resources.
/// </summary>
public class NaturalResourceManager : SimulationManagerBase<NaturalResourceManager, NaturalResourceProperties>, ISimulationManager, IRenderableManager
{
    /// <summary>
    /// Numeric order matters: CountResource treats every value from Pollution upward as a
    /// destruction-texture resource, with flag bit 2 instead of bit 1. There is no member with the
    /// value 7.
    /// </summary>
    public enum Resource
    {
        [EnumPosition("Resource", "Ore", 0)]          Ore         = 0,
        [EnumPosition("Decorative", "Sand", 1)]       Sand        = 1,
        [EnumPosition("Resource", "Oil", 2)]          Oil         = 2,
        [EnumPosition("Resource", "Fertility", 3)]    Fertility   = 3,
                                                      Forest      = 4,
                                                      Tree        = 5,
                                                      Water       = 6,
                                                      Wind        = 8,
                                                      Sun         = 9,
                                                      Pollution   = 10,
                                                      Burned      = 11,
                                                      Destroyed   = 12,
                                                      None        = 255
    }

    /// <summary>
    /// The order Ore, Oil, Fertility, Forest matches the statistic indices 0 to 3, out of a count
    /// of 4, that TryFetchResource writes into.
    /// </summary>
    public enum ExtractedResource
    {
        None        = -1,
        Ore         = 0,
        Oil         = 1,
        Fertility   = 2,
        Forest      = 3,
        Count       = 4
    }

    /// <summary>
    /// One grid cell, each quantity stored as a byte from 0 to 255. m_modified is a bit set:
    /// CountResource sets bit 1 for terrain-texture resources and bit 2 for pollution, burned and
    /// destroyed, and the simulation sweep clears each bit when it rewrites the matching values.
    /// </summary>
    public struct ResourceCell
    {
        public byte m_ore;
        public byte m_oil;
        public byte m_sand;
        public byte m_forest;
        public byte m_tree;
        public byte m_fertility;
        public byte m_pollution;
        public byte m_water;
        public byte m_shore;
        public byte m_burned;
        public byte m_destroyed;
        public byte m_modified;
    }

    /// <summary>
    /// Coarse totals for one of the 9 by 9 areas. The sweep adds into the temp fields, and
    /// ApplyAreaResources moves them to the final fields and zeroes temp, so readers always see the
    /// last completed sweep.
    /// </summary>
    public struct AreaCell
    {
        public uint m_tempOre;
        public uint m_tempOil;
        public uint m_tempForest;
        public uint m_tempFertility;
        public uint m_tempWater;
        public uint m_finalOre;
        public uint m_finalOil;
        public uint m_finalForest;
        public uint m_finalFertility;
        public uint m_finalWater;
    }

    /// <summary>
    /// Save and load container. Serialize and Deserialize must read and write the same layers in
    /// the same order, because each layer is a separate encoded block in one stream.
    /// </summary>
    public class Data : IDataContainer {
        public void Serialize(DataSerializer s) {
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "NaturalResourceManager");

            var instance = Singleton<NaturalResourceManager>.instance;
            var arrayNatural = instance.m_naturalResources;
            var arrayArea = instance.m_areaResources;
            int natlen = arrayNatural.Length;
            int arealen = arrayArea.Length;

            // Ore gets one entry per cell, in row-major grid order.
            EncodedArray.Byte encodedArray1 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray1.Write(arrayNatural[index].m_ore);
            encodedArray1.EndWrite();
            EncodedArray.Byte encodedArray2 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray2.Write(arrayNatural[index].m_oil);
            encodedArray2.EndWrite();
            EncodedArray.Byte encodedArray3 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray3.Write(arrayNatural[index].m_sand);
            encodedArray3.EndWrite();
            EncodedArray.Byte encodedArray4 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray4.Write(arrayNatural[index].m_forest);
            encodedArray4.EndWrite();
            // Tree values are written only for cells with nonzero forest, and fertility only for
            // cells with zero forest. Deserialize decides which cells have entries from the forest
            // layer it has already read, so forest must come before both of these layers.
            EncodedArray.Byte encodedArray5 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
            {
                if (arrayNatural[index].m_forest != 0)
                    encodedArray5.Write(arrayNatural[index].m_tree);
            }
            encodedArray5.EndWrite();
            EncodedArray.Byte encodedArray6 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
            {
                if (arrayNatural[index].m_forest == 0)
                    encodedArray6.Write(arrayNatural[index].m_fertility);
            }
            encodedArray6.EndWrite();

            // Water, shore, pollution, burned and destroyed follow, each as a full per-cell layer.
            EncodedArray.Byte encodedArray7 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray7.Write(arrayNatural[index].m_water);
            encodedArray7.EndWrite();
            EncodedArray.Byte encodedArray8 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray8.Write(arrayNatural[index].m_shore);
            encodedArray8.EndWrite();
            EncodedArray.Byte encodedArray9 = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedArray9.Write(arrayNatural[index].m_pollution);
            encodedArray9.EndWrite();
            EncodedArray.Byte encodedBurned = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedBurned.Write(arrayNatural[index].m_burned);
            encodedBurned.EndWrite();
            EncodedArray.Byte encodedDestroyed = EncodedArray.Byte.BeginWrite(s);
            for (int index = 0; index < natlen; ++index)
                encodedDestroyed.Write(arrayNatural[index].m_destroyed);
            encodedDestroyed.EndWrite();

            // All ten area fields share one UInt block, written field by field across all 81
            // areas. The two water fields come last, so a loader that predates them can stop after
            // the eighth field.
            EncodedArray.UInt array = EncodedArray.UInt.BeginWrite(s);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_tempOre);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_tempOil);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_tempForest);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_tempFertility);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_finalOre);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_finalOil);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_finalForest);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_finalFertility);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_tempWater);
            for (int index = 0; index < arealen; ++index)
                array.Write(arrayArea[index].m_finalWater);
            array.EndWrite();

            // Only the eight ore, oil, forest and fertility counters are saved. The used-resource
            // water fields are not saved.
            s.WriteUInt32(instance.m_usedResources.m_tempOre);
            s.WriteUInt32(instance.m_usedResources.m_tempOil);
            s.WriteUInt32(instance.m_usedResources.m_tempForest);
            s.WriteUInt32(instance.m_usedResources.m_tempFertility);
            s.WriteUInt32(instance.m_usedResources.m_finalOre);
            s.WriteUInt32(instance.m_usedResources.m_finalOil);
            s.WriteUInt32(instance.m_usedResources.m_finalForest);
            s.WriteUInt32(instance.m_usedResources.m_finalFertility);

            // Both dispose rates are written as signed bytes. AddPollutionDisposeRate clamps the
            // temp rate to 0..127, and the final rate is copied from temp, so both values fit.
            s.WriteInt8(instance.m_tempPollutionDisposeRate);
            s.WriteInt8(instance.m_finalPollutionDisposeRate);

            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "NaturalResourceManager");
        }

        /// <summary>
        /// Reads layers in the order Serialize writes them, using s.version to skip layers that
        /// older saves contain and to fill defaults for layers they lack.
        /// </summary>
        public void Deserialize(DataSerializer s) {
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "NaturalResourceManager");

            var instance = Singleton<NaturalResourceManager>.instance;
            var arrayNatural = instance.m_naturalResources;
            var arrayArea = instance.m_areaResources;
            int natlen = arrayNatural.Length;
            int arealen = arrayArea.Length;

            EncodedArray.Byte encodedArray1 = EncodedArray.Byte.BeginRead(s);
            for (int index = 0; index < natlen; ++index)
                arrayNatural[index].m_ore = encodedArray1.Read();
            encodedArray1.EndRead();
            // Saves below version 22 hold an extra layer after ore with one entry per cell whose
            // ore is zero. It is read and thrown away only to advance the stream.
            if (s.version < 22U)
            {
                EncodedArray.Byte encodedArray = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                {
                    if (arrayNatural[index].m_ore == 0)
                        encodedArray.Read();
                }
                encodedArray.EndRead();
            }
            EncodedArray.Byte encodedArray2 = EncodedArray.Byte.BeginRead(s);
            for (int index = 0; index < natlen; ++index)
                arrayNatural[index].m_oil = encodedArray2.Read();
            encodedArray2.EndRead();
            // The same discarded layer follows oil in saves below version 22, with entries only
            // for cells whose oil is zero.
            if (s.version < 22U)
            {
                EncodedArray.Byte encodedArray = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index) {
                    if (arrayNatural[index].m_oil == 0)
                        encodedArray.Read();
                }
                encodedArray.EndRead();
            }
            // Sand exists only from version 27. Older saves get zero sand everywhere.
            if (s.version >= 27U)
            {
                EncodedArray.Byte encodedArray = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_sand = encodedArray.Read();
                encodedArray.EndRead();
            }
            else
            {
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_sand = 0;
            }
            EncodedArray.Byte encodedArray3 = EncodedArray.Byte.BeginRead(s);
            for (int index = 0; index < natlen; ++index)
                arrayNatural[index].m_forest = encodedArray3.Read();
            encodedArray3.EndRead();
            // Mirrors the write side: a tree entry is read only where forest is nonzero, and other
            // cells get 0. A mismatch in forest values between save and load would shift every
            // later read in this block.
            EncodedArray.Byte encodedArray4 = EncodedArray.Byte.BeginRead(s);
            for (int index = 0; index < natlen; ++index)
            {
                if (arrayNatural[index].m_forest != 0)
                    arrayNatural[index].m_tree = encodedArray4.Read();
                else
                    arrayNatural[index].m_tree = 0;
            }
            encodedArray4.EndRead();
            // Fertility is read only where forest is zero. Forested cells get fertility 0, which
            // is the same rule TreesModified enforces at run time.
            EncodedArray.Byte encodedArray5 = EncodedArray.Byte.BeginRead(s);
            for (int index = 0; index < natlen; ++index)
            {
                if (arrayNatural[index].m_forest == 0)
                    arrayNatural[index].m_fertility = encodedArray5.Read();
                else
                    arrayNatural[index].m_fertility = 0;
            }
            encodedArray5.EndRead();
            if (s.version >= 22U)
            {
                EncodedArray.Byte encodedArray6 = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_water = encodedArray6.Read();
                encodedArray6.EndRead();
            }
            else
            {
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_water = 0;
            }
            // Before version 223 there is no shore layer, so shore starts as a copy of water. The
            // simulation sweep then moves it toward its own target.
            if (s.version >= 223U)
            {
                EncodedArray.Byte encodedArray6 = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_shore = encodedArray6.Read();
                encodedArray6.EndRead();
            }
            else
            {
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_shore = arrayNatural[index].m_water;
            }
            EncodedArray.Byte encodedArray7 = EncodedArray.Byte.BeginRead(s);
            for (int index = 0; index < natlen; ++index)
                arrayNatural[index].m_pollution = encodedArray7.Read();
            encodedArray7.EndRead();
            // Burned and destroyed layers appear together from version 265. Older saves start with
            // both at zero.
            if (s.version >= 265U)
            {
                EncodedArray.Byte encodedBurned = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_burned = encodedBurned.Read();
                encodedBurned.EndRead();
            }
            else
            {
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_burned = 0;
            }
            if (s.version >= 265U)
            {
                EncodedArray.Byte encodedDestroyed = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_destroyed = encodedDestroyed.Read();
                encodedDestroyed.EndRead();
            }
            else
            {
                for (int index = 0; index < natlen; ++index)
                    arrayNatural[index].m_destroyed = 0;
            }
            // Saves below version 116 hold one more obsolete layer. It has entries for cells with
            // water, or for every cell before version 22, and is read and discarded.
            if (s.version < 116U)
            {
                EncodedArray.Byte encodedArray6 = EncodedArray.Byte.BeginRead(s);
                for (int index = 0; index < natlen; ++index)
                {
                    if (arrayNatural[index].m_water != 0 || s.version < 22U)
                        encodedArray6.Read();
                }
                encodedArray6.EndRead();
            }
            // Area totals exist from version 111 and the water pair from version 125. Missing
            // fields are zeroed, and they fill in again after the next full sweep and apply.
            if (s.version >= 111U)
            {
                EncodedArray.UInt array = EncodedArray.UInt.BeginRead(s);
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_tempOre = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_tempOil = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_tempForest = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_tempFertility = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_finalOre = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_finalOil = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_finalForest = array.Read();
                for (int index = 0; index < arealen; ++index)
                    arrayArea[index].m_finalFertility = array.Read();
                if (s.version >= 125U)
                {
                    for (int index = 0; index < arealen; ++index)
                        arrayArea[index].m_tempWater = array.Read();
                    for (int index = 0; index < arealen; ++index)
                        arrayArea[index].m_finalWater = array.Read();
                }
                else
                {
                    for (int index = 0; index < arealen; ++index)
                    {
                        arrayArea[index].m_tempWater = 0U;
                        arrayArea[index].m_finalWater = 0U;
                    }
                }
                array.EndRead();
            }
            else
            {
                for (int index = 0; index < arealen; ++index)
                {
                    arrayArea[index].m_tempOre = 0U;
                    arrayArea[index].m_tempOil = 0U;
                    arrayArea[index].m_tempForest = 0U;
                    arrayArea[index].m_tempFertility = 0U;
                    arrayArea[index].m_finalOre = 0U;
                    arrayArea[index].m_finalOil = 0U;
                    arrayArea[index].m_finalForest = 0U;
                    arrayArea[index].m_finalFertility = 0U;
                    arrayArea[index].m_tempWater = 0U;
                    arrayArea[index].m_finalWater = 0U;
                }
            }
            // Used-resource counters are read from version 116. Older saves start every counter at
            // zero.
            if (s.version >= 116U) {
                instance.m_usedResources.m_tempOre = s.ReadUInt32();
                instance.m_usedResources.m_tempOil = s.ReadUInt32();
                instance.m_usedResources.m_tempForest = s.ReadUInt32();
                instance.m_usedResources.m_tempFertility = s.ReadUInt32();
                instance.m_usedResources.m_finalOre = s.ReadUInt32();
                instance.m_usedResources.m_finalOil = s.ReadUInt32();
                instance.m_usedResources.m_finalForest = s.ReadUInt32();
                instance.m_usedResources.m_finalFertility = s.ReadUInt32();
            } else {
                instance.m_usedResources.m_tempOre = 0;
                instance.m_usedResources.m_tempOil = 0;
                instance.m_usedResources.m_tempForest = 0;
                instance.m_usedResources.m_tempFertility = 0;
                instance.m_usedResources.m_finalOre = 0;
                instance.m_usedResources.m_finalOil = 0;
                instance.m_usedResources.m_finalForest = 0;
                instance.m_usedResources.m_finalFertility = 0;
            }
            // Older saves load both dispose rates as 0, not the 1 set in Awake. The final rate
            // stays 0 until the first step-0 frame copies in the temp rate.
            if (s.version >= 147U)
            {
                instance.m_tempPollutionDisposeRate = s.ReadInt8();
                instance.m_finalPollutionDisposeRate = s.ReadInt8();
            }
            else
            {
                instance.m_tempPollutionDisposeRate = 0;
                instance.m_finalPollutionDisposeRate = 0;
            }

            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "NaturalResourceManager");
        }

        /// <summary>
        /// Runs after every container has loaded. It marks the whole grid dirty in both sets, so
        /// the next EndRendering rebuilds both textures from the loaded cells.
        /// </summary>
        public void AfterDeserialize(DataSerializer s) {
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "NaturalResourceManager");

            Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
            var instance = Singleton<NaturalResourceManager>.instance;
            instance.AreaModified(0, 0, 511, 511);
            instance.AreaModifiedB(0, 0, 511, 511);

            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "NaturalResourceManager");
        }
    }

    /// <summary>
    /// The grid is centred on the world origin: cell index = world coordinate / 33.75 + 256. For
    /// example x = 0 maps to cell 256 and x = -8640 maps to cell 0, so the grid spans about ±8640
    /// units.
    /// </summary>
    public const float RESOURCEGRID_CELL_SIZE = 33.75f;
    public const int RESOURCEGRID_RESOLUTION = 512;

    /// <summary>
    /// Row-major, indexed z * 512 + x. The array object is also the lock that guards the dirty-span
    /// arrays and flags below.
    /// </summary>
    public ResourceCell[] m_naturalResources;
    /// <summary>
    /// 9 by 9 area totals, indexed z * 9 + x. The simulation sweep maps each grid cell into one of
    /// these areas.
    /// </summary>
    public AreaCell[] m_areaResources;
    /// <summary>
    /// Extraction counters. TryFetchResource adds to the temp fields, and every 4096 frames the
    /// sweep copies them to final and zeroes temp.
    /// </summary>
    public AreaCell m_usedResources;

    public Texture2D m_resourceTexture;
    public Texture2D m_destructionTexture;

    /// <summary>
    /// Per-row dirty span for the resource texture: the leftmost and rightmost dirty columns. A row
    /// is clean when X2 &lt; X1, and UpdateTexture resets it to 10000 and -10000 so the next Min
    /// and Max replace both ends.
    /// </summary>
    private int[] m_modifiedX1;
    private int[] m_modifiedX2;
    private bool m_modified;

    /// <summary>
    /// The same span scheme for the destruction texture, fed by AreaModifiedB.
    /// </summary>
    private int[] m_modifiedBX1;
    private int[] m_modifiedBX2;
    private bool m_modifiedB;

    /// <summary>
    /// Temp collects AddPollutionDisposeRate calls during a sweep. Final is the rate the sweep
    /// applies when pollution falls toward its target.
    /// </summary>
    private int m_tempPollutionDisposeRate;
    private int m_finalPollutionDisposeRate;

    /// <summary>
    /// Created when level metadata is ready and released on level unload. CountResource calls it
    /// for every touched cell when cellDelta is nonzero, so fetch and dump calls need it to exist.
    /// </summary>
    [NonSerialized]
    public ResourceWrapper m_ResourceWrapper;


    /// <summary>
    /// Allocates both grids, creates the two textures and publishes them as shader globals. It then
    /// marks every row dirty so the first EndRendering fills both textures completely.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        this.m_naturalResources = new ResourceCell[512 * 512];
        this.m_areaResources = new AreaCell[9 * 9];
        this.m_tempPollutionDisposeRate = 1;
        this.m_finalPollutionDisposeRate = 1;
        // Published as the _NaturalResourceMapping shader vector. Its components are set here and
        // nowhere else in this class.
        var vector = default(Vector4);
        vector.z = 5.787037E-05f;
        vector.x = 0.5f;
        vector.y = 0.5f;
        vector.w = 0.2f;
        // Linear, RGB24, no mipmaps, one pixel per grid cell. Clamp wrapping keeps edge pixels
        // from sampling the opposite side.
        this.m_resourceTexture = new Texture2D(512, 512, TextureFormat.RGB24, false, true);
        this.m_resourceTexture.wrapMode = TextureWrapMode.Clamp;
        this.m_destructionTexture = new Texture2D(512, 512, TextureFormat.RGB24, false, true);
        this.m_destructionTexture.wrapMode = TextureWrapMode.Clamp;
        Shader.SetGlobalTexture("_NaturalResources", this.m_resourceTexture);
        Shader.SetGlobalTexture("_NaturalDestruction", this.m_destructionTexture);
        Shader.SetGlobalVector("_NaturalResourceMapping", vector);
        this.m_modifiedX1 = new int[512];
        this.m_modifiedX2 = new int[512];

        // The full 0..511 span on every row makes the first texture update cover the whole grid.
        for (int i = 0; i < 512; i++)
        {
            this.m_modifiedX1[i] = 0;
            this.m_modifiedX2[i] = 511;
        }
        this.m_modified = true;
        this.m_modifiedBX1 = new int[512];
        this.m_modifiedBX2 = new int[512];

        for (int i = 0; i < 512; i++)
        {
            this.m_modifiedBX1[i] = 0;
            this.m_modifiedBX2[i] = 511;
        }
        this.m_modifiedB = true;

        // The wrapper's lifetime follows level loading: it is created when metadata is ready and
        // released on unload.
        LoadingManager.instance.m_metaDataReady += new LoadingManager.MetaDataReadyHandler(CreateRelay);
        LoadingManager.instance.m_levelUnloaded += new LoadingManager.LevelUnloadedHandler(ReleaseRelay);
    }

    /// <summary>
    /// Frees the GPU textures and clears the fields so later null checks see them gone, then
    /// releases the wrapper.
    /// </summary>
    void OnDestroy()
    {
        if (this.m_resourceTexture != null)
        {
            UnityEngine.Object.Destroy(this.m_resourceTexture);
            this.m_resourceTexture = null;
        }
        if (this.m_destructionTexture != null)
        {
            UnityEngine.Object.Destroy(this.m_destructionTexture);
            this.m_destructionTexture = null;
        }
        ReleaseRelay();
    }

    /// <summary>
    /// Creates the wrapper only once. A second metadata-ready event keeps the existing one.
    /// </summary>
    private void CreateRelay()
    {
        if (m_ResourceWrapper == null) {
            m_ResourceWrapper = new ResourceWrapper(this);
        }
    }

    private void ReleaseRelay()
    {
        if (m_ResourceWrapper != null) {
            m_ResourceWrapper.Release();
            m_ResourceWrapper = null;
        }
    }

    /// <summary>
    /// Each flag is cleared before its rebuild. A mark that arrives during the rebuild sets the
    /// flag again and is picked up next frame instead of being lost.
    /// </summary>
    protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
    {
        if (this.m_modified)
        {
            this.m_modified = false;
            this.UpdateTexture();
        }
        if (this.m_modifiedB)
        {
            this.m_modifiedB = false;
            this.UpdateTextureB();
        }
    }

    /// <summary>
    /// For each dirty row, it takes the span under the lock and resets the span to empty. It then
    /// computes the pixels outside the lock, so simulation threads are blocked only for the swap.
    /// </summary>
    private void UpdateTexture()
    {
        for (int i = 0; i < 512; i++)
        {
            if (this.m_modifiedX2[i] >= this.m_modifiedX1[i])
            {
                int minX;
                int maxX;
                // Spins until the lock is acquired. Each attempt waits up to SYNCHRONIZE_TIMEOUT.
                while (!Monitor.TryEnter(this.m_naturalResources, SimulationManager.SYNCHRONIZE_TIMEOUT))
                {
                }
                try
                {
                    minX = this.m_modifiedX1[i];
                    maxX = this.m_modifiedX2[i];
                    this.m_modifiedX1[i] = 10000;
                    this.m_modifiedX2[i] = -10000;
                }
                finally
                {
                    Monitor.Exit(this.m_naturalResources);
                }
                for (int j = minX; j <= maxX; j++)
                {
                    Color color;
                    // Border pixels get a fixed neutral grey with zero alpha instead of blended
                    // values.
                    if (i == 0 || j == 0 || i == 511 || j == 511)
                    {
                        color = new Color(0.5f, 0.5f, 0.5f, 0f);
                    }
                    else
                    {
                        int ore = 0;
                        int oil = 0;
                        int sand = 0;
                        int fertility = 0;
                        int forest = 0;
                        int shore = 0;
                        // 3 by 3 weighted sum with weights 5 for corners, 7 for edges and 14 for
                        // the centre, 62 in total, so each sum lies in 0..15810 (62 × 255). For
                        // interior pixels every neighbour index stays inside 0..511, so
                        // AddResource's clamp has no effect here.
                        this.AddResource(j - 1, i - 1, 5, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j, i - 1, 7, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j + 1, i - 1, 5, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j - 1, i, 7, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j, i, 14, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j + 1, i, 7, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j - 1, i + 1, 5, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j, i + 1, 7, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        this.AddResource(j + 1, i + 1, 5, ref ore, ref oil, ref sand, ref fertility, ref forest, ref shore);
                        // Red encodes ore minus oil and green encodes sand minus fertility. Adding
                        // 15810 and multiplying by about 1/31620 maps -15810..15810 onto 0..1. For
                        // example, ore 255 everywhere with no oil gives 31620 × 3.16e-5 ≈ 1.0, and
                        // equal ore and oil gives 0.5.
                        color.r = (float)(ore - oil + 15810) * 3.16255544E-05f;
                        color.g = (float)(sand - fertility + 15810) * 3.16255544E-05f;
                        // Shore is weighted four times against forest. A positive result is
                        // divided back by 4, so blue stays within 0..1 on both sides. Full shore
                        // with no forest gives 15810 + 15810 → 1.0, and full forest with no shore
                        // gives 0 → 0.0.
                        int shoreForest = shore * 4 - forest;
                        if (shoreForest > 0)
                        {
                            color.b = (float)(15810 + shoreForest / 4) * 3.16255544E-05f;
                        }
                        else
                        {
                            color.b = (float)(15810 + shoreForest) * 3.16255544E-05f;
                        }
                        color.a = 1f;
                    }
                    // Pixel x is the grid column j and pixel y is the grid row i, so the texture
                    // matches the grid's row-major layout.
                    this.m_resourceTexture.SetPixel(j, i, color);
                }
            }
        }
        // Uploads every SetPixel change made in this pass to the GPU in one call.
        this.m_resourceTexture.Apply();
    }

    /// <summary>
    /// Same span-swap and 3 by 3 blend as UpdateTexture, applied to pollution, burned and
    /// destroyed. Border pixels are opaque black here.
    /// </summary>
    private void UpdateTextureB()
    {
        for (int i = 0; i < 512; i++)
        {
            if (this.m_modifiedBX2[i] >= this.m_modifiedBX1[i])
            {
                int minX;
                int maxX;
                while (!Monitor.TryEnter(this.m_naturalResources, SimulationManager.SYNCHRONIZE_TIMEOUT))
                {
                }
                try
                {
                    minX = this.m_modifiedBX1[i];
                    maxX = this.m_modifiedBX2[i];
                    this.m_modifiedBX1[i] = 10000;
                    this.m_modifiedBX2[i] = -10000;
                }
                finally
                {
                    Monitor.Exit(this.m_naturalResources);
                }
                for (int j = minX; j <= maxX; j++)
                {
                    Color color;
                    if (i == 0 || j == 0 || i == 511 || j == 511)
                    {
                        color = new Color(0, 0, 0, 1);
                    }
                    else
                    {
                        int pollution = 0;
                        int burned = 0;
                        int destroyed = 0;
                        this.AddResource(j - 1, i - 1, 5, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j, i - 1, 7, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j + 1, i - 1, 5, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j - 1, i, 7, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j, i, 14, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j + 1, i, 7, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j - 1, i + 1, 5, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j, i + 1, 7, ref pollution, ref burned, ref destroyed);
                        this.AddResource(j + 1, i + 1, 5, ref pollution, ref burned, ref destroyed);
                        // The scale is about 1/15810, so all nine neighbours at 255 give 1.0 and
                        // all zero gives 0, separately for each channel.
                        color.r = (float)pollution * 6.32511121E-05f;
                        color.g = (float)burned * 6.32511121E-05f;
                        color.b = (float)destroyed * 6.32511121E-05f;
                        color.a = 1f;
                    }
                    this.m_destructionTexture.SetPixel(j, i, color);
                }
            }
        }
        this.m_destructionTexture.Apply();
    }

    /// <summary>
    /// Adds one neighbour's values, times its kernel weight, into the running sums. Coordinates are
    /// clamped, so an edge cell stands in for any neighbour outside the grid.
    /// </summary>
    private void AddResource(int x, int z, int multiplier, ref int ore, ref int oil, ref int sand, ref int fertility, ref int forest, ref int shore)
    {
        x = Mathf.Clamp(x, 0, 511);
        z = Mathf.Clamp(z, 0, 511);

        var cell = this.m_naturalResources[z * 512 + x];
        ore = ore + (int)cell.m_ore * multiplier;
        oil = oil + (int)cell.m_oil * multiplier;
        sand = sand + (int)cell.m_sand * multiplier;
        fertility = fertility + (int)cell.m_fertility * multiplier;
        forest = forest + (int)cell.m_forest * multiplier;
        shore = shore + (int)cell.m_shore * multiplier;
    }

    private void AddResource(int x, int z, int multiplier, ref int pollution, ref int burned, ref int destroyed)
    {
        x = Mathf.Clamp(x, 0, 511);
        z = Mathf.Clamp(z, 0, 511);

        var cell = this.m_naturalResources[z * 512 + x];
        pollution = pollution + (int)cell.m_pollution * multiplier;
        burned = burned + (int)cell.m_burned * multiplier;
        destroyed = destroyed + (int)cell.m_destroyed * multiplier;
    }

    /// <summary>
    /// Returns a 0..1 forest density around a point. Each cell whose centre lies inside the radius
    /// counts with weight 1 - d²/r², and the weighted sum is divided by the sum 255 would give. One
    /// fully forested cell at the centre returns 1. If no cell centre lies inside the radius,
    /// including radius 0, the result is 0.
    /// </summary>
    public float CalculateForestProximity(Vector3 position, float radius)
    {
        var CELL_SIZE = NaturalResourceManager.RESOURCEGRID_CELL_SIZE;
        var RESOLUTION = NaturalResourceManager.RESOURCEGRID_RESOLUTION;
        // Bounding box of the circle in grid indices, clamped to the grid. The int cast truncates
        // each bound.
        int xmin = Mathf.Max((int)((position.x - radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), 0);
        int zmin = Mathf.Max((int)((position.z - radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), 0);
        int xmax = Mathf.Min((int)((position.x + radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), RESOLUTION - 1);
        int zmax = Mathf.Min((int)((position.z + radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), RESOLUTION - 1);
        // From here on radius holds r², so every distance test and weight uses squared distance.
        radius *= radius;
        float val = 0;
        float sum = 0;

        for (int zix = zmin; zix <= zmax; ++zix)
        {
            // The centre of row zix in world units, which is why 0.5 is added to the index.
            float dz = (zix - (float)RESOLUTION * 0.5f + 0.5f) * CELL_SIZE - position.z;
            dz *= dz;
            for (int xix = xmin; xix <= xmax; ++xix)
            {
                float dx = (xix - (float)RESOLUTION * 0.5f + 0.5f) * CELL_SIZE - position.x;
                dx *= dx;
                if (dz + dx < radius)
                {
                    // 1 at the center, falling to 0 at the edge of the radius
                    float distanceEffect = (1 - (dz + dx) / radius);
                    float forestDensity = m_naturalResources[zix * RESOLUTION + xix].m_forest; // [0,255]
                    val += forestDensity * distanceEffect;

                    // Maximum possible contribution of this cell, used to normalize the result
                    sum += 255 * distanceEffect; 
                }

            }
        }

        if (sum != 0)
            val /= sum;

        return val;
    }

    /// <summary>
    /// Widens the dirty spans by one cell on every side, because each texture pixel blends its 3 by
    /// 3 neighbours and so changes when a neighbour changes. Spans only grow here:
    /// AreaModified(10,10,10,10) adds columns 9..11 on rows 9..11 to whatever was already pending.
    /// </summary>
    public void AreaModified(int minX, int minZ, int maxX, int maxZ)
    {
        minX = Mathf.Max(0, minX - 1);
        minZ = Mathf.Max(0, minZ - 1);
        maxX = Mathf.Min(511, maxX + 1);
        maxZ = Mathf.Min(511, maxZ + 1);
        while (!Monitor.TryEnter(this.m_naturalResources, SimulationManager.SYNCHRONIZE_TIMEOUT)) {
        }
        try {
            for (int z = minZ; z <= maxZ; ++z) {
                this.m_modifiedX1[z] = Mathf.Min(this.m_modifiedX1[z], minX);
                this.m_modifiedX2[z] = Mathf.Max(this.m_modifiedX2[z], maxX);
            }
            this.m_modified = true;
        } finally {
            Monitor.Exit(this.m_naturalResources);
        }
    }

    /// <summary>
    /// The same as AreaModified, feeding the destruction-texture spans instead.
    /// </summary>
    public void AreaModifiedB(int minX, int minZ, int maxX, int maxZ)
    {
        minX = Mathf.Max(0, minX - 1);
        minZ = Mathf.Max(0, minZ - 1);
        maxX = Mathf.Min(511, maxX + 1);
        maxZ = Mathf.Min(511, maxZ + 1);
        while (!Monitor.TryEnter(this.m_naturalResources, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            for (int i = minZ; i <= maxZ; i++)
            {
                this.m_modifiedBX1[i] = Mathf.Min(this.m_modifiedBX1[i], minX);
                this.m_modifiedBX2[i] = Mathf.Max(this.m_modifiedBX2[i], maxX);
            }
            this.m_modifiedB = true;
        }
        finally
        {
            Monitor.Exit(this.m_naturalResources);
        }
    }

    /// <summary>
    /// Recomputes forest and tree for the single resource cell containing the position by counting
    /// trees in that cell's world rectangle. The counting uses the tree manager's 540 by 540 grid,
    /// which has 32-unit cells offset by 270.
    /// </summary>
    public void TreesModified(Vector3 position)
    {
        int cellX = Mathf.Clamp((int)(position.x / 33.75f + 256f), 0, 511);
        int cellZ = Mathf.Clamp((int)(position.z / 33.75f + 256f), 0, 511);
        // World-space bounds of the resource cell: its index minus 256, times 33.75.
        float minX = (float)((float)(cellX - 256) * 33.75f);
        float minZ = (float)((float)(cellZ - 256) * 33.75f);
        float maxX = (float)((float)(cellX + 1 - 256) * 33.75f);
        float maxZ = (float)((float)(cellZ + 1 - 256) * 33.75f);
        // Tree-grid cells overlapping those bounds, clamped to 0..539.
        int gridMinX = Mathf.Max((int)(minX / 32f + 270f), 0);
        int gridMinZ = Mathf.Max((int)(minZ / 32f + 270f), 0);
        int gridMaxX = Mathf.Min((int)(maxX / 32f + 270f), 539);
        int gridMaxZ = Mathf.Min((int)(maxZ / 32f + 270f), 539);
        var instance = Singleton<TreeManager>.instance;
        int forestCount = 0;
        int growCount = 0;
        for (int i = gridMinZ; i <= gridMaxZ; i++)
        {
            for (int j = gridMinX; j <= gridMaxX; j++)
            {
                // Each tree-grid cell heads a linked list through m_nextGridTree, and ID 0 ends
                // it.
                uint treeID = instance.m_treeGrid[i * 540 + j];
                int count = 0;
                while (treeID != 0U)
                {
                    // Counts a tree only when the low two flag bits equal exactly 1, that is bit 1
                    // set and bit 2 clear.
                    if ((instance.m_trees.m_buffer[treeID].m_flags & 3) == 1)
                    {
                        Vector3 treePosition = instance.m_trees.m_buffer[treeID].Position;
                        // Bounds are inclusive, so a tree exactly on a shared edge counts toward
                        // both neighbouring resource cells.
                        if (treePosition.x >= minX && treePosition.z >= minZ && treePosition.x <= maxX && treePosition.z <= maxZ)
                        {
                            forestCount += 15;
                            growCount += (int)instance.m_trees.m_buffer[treeID].GrowState;
                        }
                    }
                    treeID = instance.m_trees.m_buffer[treeID].m_nextGridTree;
                    // Stops walking this list after 262144 steps and logs an error, so a cyclic
                    // list cannot loop forever.
                    if (++count >= 262144)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                        break;
                    }
                }
            }
        }
        // Each tree adds 15 × 4 = 60 to forest, so 4 trees give 240 and a fifth one reaches the
        // 255 cap.
        byte forest = (byte)Mathf.Min(forestCount * 4, 255);
        byte tree = (byte)Mathf.Min(growCount * 4, 255);
        ResourceCell resourceCell = this.m_naturalResources[cellZ * 512 + cellX];
        // Writes only when something changed. Any forest zeroes fertility, which keeps the rule
        // the save format relies on: fertility is stored only for forest-free cells.
        if (forest != resourceCell.m_forest || tree != resourceCell.m_tree)
        {
            bool forestChanged = forest != resourceCell.m_forest;
            resourceCell.m_forest = forest;
            resourceCell.m_tree = tree;
            if (forest > 0)
            {
                resourceCell.m_fertility = 0;
            }
            this.m_naturalResources[cellZ * 512 + cellX] = resourceCell;
            // Only a forest change marks the texture, because UpdateTexture reads m_forest but not
            // m_tree.
            if (forestChanged)
            {
                this.AreaModified(cellX, cellZ, cellX, cellZ);
            }
        }
    }

    /// <summary>
    /// Fixed-point spreader with 20 fraction bits, where 1 &lt;&lt; 20 = 1048576 is one unit.
    /// cellDelta is added to the carried buffer unless the cell is empty and the delta is negative,
    /// so empty cells absorb no removal. Whole units then move into data, limited to 0..255, and
    /// the remainder carries to the next cell. With 0.4 units per cell from zero, the third cell
    /// gains 1 and 0.2 carries on. Returns the new value.
    /// </summary>
    private static int CountAndModify(ref byte data, ref int deltaBuffer, ref int resultDelta, int cellDelta)
    {
        if (data != 0 || cellDelta > 0)
        {
            deltaBuffer += cellDelta;
        }
        if (deltaBuffer >= 1048576)
        {
            // A cell already at 255 takes nothing. The unapplied units stay in the buffer and pass
            // to later cells.
            int amount = Mathf.Min((int)(255 - data), deltaBuffer >> 20);
            data += (byte)amount;
            deltaBuffer -= amount << 20;
            resultDelta += amount;
        }
        else if (deltaBuffer <= -1048576)
        {
            int amount = Mathf.Min(data, -deltaBuffer >> 20);
            data -= (byte)amount;
            deltaBuffer += amount << 20;
            resultDelta -= amount;
        }
        return (int)data;
    }

    /// <summary>
    /// The same accounting as CountAndModify, but data is never written. resultDelta still counts
    /// the units as if they had moved, so callers see an amount while the cell keeps its value.
    /// </summary>
    private static int CountAndKeep(ref byte data, ref int deltaBuffer, ref int resultDelta, int cellDelta)
    {
        if (data != 0 || cellDelta > 0)
        {
            deltaBuffer += cellDelta;
        }
        if (deltaBuffer >= 1048576)
        {
            int amount = Mathf.Min(255 - (int)data, deltaBuffer >> 20);
            deltaBuffer -= amount << 20;
            resultDelta += amount;
        }
        else if (deltaBuffer <= -1048576)
        {
            int amount = Mathf.Min(data, -deltaBuffer >> 20);
            deltaBuffer += amount << 20;
            resultDelta -= amount;
        }
        return data;
    }

    /// <summary>
    /// Read-only sum of the chosen resource's bytes over cells near the position. With cellDelta 0
    /// nothing is written and the wrapper is not called.
    /// </summary>
    public int CountResource(Resource resource, Vector3 position, float radius)
    {
        int numCells;
        int totalCells;
        int resultDelta;
        return this.CountResource(resource, position, radius, 0, out numCells, out totalCells, out resultDelta, false);
    }
    /// <summary>
    /// Sums the resource over every cell whose centre lies within the radius. When cellDelta is
    /// nonzero it also adds or removes that many fixed-point units per cell. Returns the summed
    /// values, after change when modifying, together with the number of nonzero cells, the number
    /// of cells touched and the net whole units moved.
    /// </summary>
    private int CountResource(Resource resource, Vector3 position, float radius, int cellDelta, out int numCells, out int totalCells, out int resultDelta, bool refresh)
    {
        var CELL_SIZE = NaturalResourceManager.RESOURCEGRID_CELL_SIZE;
        var RESOLUTION = NaturalResourceManager.RESOURCEGRID_RESOLUTION;
        // Adds about half a cell, so cells whose centres lie just past the requested radius are
        // still included.
        radius += CELL_SIZE * 0.51f;

        int numCounted = 0;
        numCells = 0;
        totalCells = 0;
        resultDelta = 0;

        // The carry buffer starts at a random fraction of a unit, negated for removal. Deltas
        // smaller than one unit per cell then land on different cells each call instead of always
        // on the first cells scanned.
        int random = Singleton<SimulationManager>.instance.m_randomizer.Bits32(20);
        if (cellDelta < 0) { random = -random; }

        byte modified = 0;
        // The flag bit is chosen only when modifying: 2 for Pollution and later values, 1 for the
        // rest.
        if (cellDelta != 0) { modified = (byte)(((int)resource >= (int)Resource.Pollution) ? 2 : 1); }

        int zmax = Mathf.Min((int)((position.z + radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), RESOLUTION - 1);
        int zmin = Mathf.Max((int)((position.z - radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), 0);
        int xmax = Mathf.Min((int)((position.x + radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), RESOLUTION - 1);
        int xmin = Mathf.Max((int)((position.x - radius) / CELL_SIZE + (float)RESOLUTION * 0.5f), 0);

        for (int zix = zmin; zix <= zmax; zix++)
        {
            float dz = (zix - (float)RESOLUTION * 0.5f + 0.5f) * CELL_SIZE - position.z; 
            for (int xix = xmin; xix <= xmax; xix++)
            {
                float dx = (xix - (float)RESOLUTION * 0.5f + 0.5f) * CELL_SIZE - position.x;

                // Effected by distance
                if (dz * dz + dx * dx < radius * radius || radius == 0)
                {
                    if (cellDelta != 0)
                    {
                        // Passes the requested whole units per cell. The arithmetic shift rounds
                        // down, so a delta of -0.5 units reports -1 and +0.5 reports 0.
                        this.m_ResourceWrapper.OnBeforeResourcesModified(xix, zix, resource, cellDelta >> 20);
                    }

                    // Works on a struct copy, which is written back only when cellDelta is
                    // nonzero. A count-only pass cannot change the grid.
                    var cell = this.m_naturalResources[zix * RESOLUTION + xix];
                    totalCells = totalCells + 1;
                    int amount = 0;
                    int prevDelta = resultDelta;

                    // Only Ore, Sand, Oil, Forest, Fertility, Pollution, Burned and Destroyed are
                    // handled. Any other resource leaves amount at 0 and is neither counted nor
                    // changed.
                    switch (resource)
                    {
                        case Resource.Ore:
                            amount = NaturalResourceManager.CountAndModify(ref cell.m_ore, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Sand:
                            amount = NaturalResourceManager.CountAndModify(ref cell.m_sand, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Oil:
                            amount = NaturalResourceManager.CountAndModify(ref cell.m_oil, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Forest:
                            // Forest and Fertility use CountAndKeep, so fetching them reports
                            // units without depleting the cells.
                            amount = NaturalResourceManager.CountAndKeep(ref cell.m_forest, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Fertility:
                            amount = NaturalResourceManager.CountAndKeep(ref cell.m_fertility, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Pollution:
                            amount = NaturalResourceManager.CountAndModify(ref cell.m_pollution, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Burned:
                            amount = NaturalResourceManager.CountAndModify(ref cell.m_burned, ref random, ref resultDelta, cellDelta);
                            break;
                        case Resource.Destroyed:
                            amount = NaturalResourceManager.CountAndModify(ref cell.m_destroyed, ref random, ref resultDelta, cellDelta);
                            break;
                    }

                    // numCells counts only cells with a nonzero value. TryFetchResource divides
                    // removal by this count, matching CountAndModify's rule that empty cells
                    // absorb no removal.
                    if (amount != 0)
                    {
                        numCells = numCells + 1;
                        numCounted += amount;
                    }

                    if (cellDelta != 0)
                    {
                        // With refresh, the flag bits are skipped and the whole bounding box is
                        // marked dirty after the loop. Without it, the flag makes the next
                        // simulation sweep mark the cell.
                        if (!refresh)
                        {
                            cell.m_modified |= modified;
                        }
                        this.m_naturalResources[zix * RESOLUTION + xix] = cell;

                        // The after-notification fires only for cells where whole units actually
                        // moved, and passes the net change for that cell.
                        if (resultDelta != prevDelta)
                        {
                            this.m_ResourceWrapper.OnAfterResourcesModified(xix, zix, resource, resultDelta - prevDelta);
                        }
                    }
                }
            }
        }
        if (refresh && cellDelta != 0)
        {
            if ((int)resource >= (int)Resource.Pollution)
            {
                this.AreaModifiedB(xmin, zmin, xmax, zmax);
            }
            else
            {
                this.AreaModified(xmin, zmin, xmax, zmax);
            }
        }
        return numCounted;
    }

    /// <summary>
    /// Two passes. The first counts what is available. The second removes the allowed amount,
    /// spread over the non-empty cells, and returns the whole units actually removed, never more
    /// than the allowed rate.
    /// </summary>
    public int TryFetchResource(Resource resource, int rate, int max, Vector3 position, float radius)
    {
        int numCells;
        int totalCells;
        int resultDelta;
        int amount = CountResource(resource, position, radius, 0, out numCells, out totalCells, out resultDelta, false);
        // The rate is limited by max, by the amount available and by about amount × rate / 256.
        // With rate 10, max 20 and amount 1000 it stays 10. With amount 50 it becomes (500 + 255)
        // >> 8 = 2.
        rate = Mathf.Min(Mathf.Min(rate, max), Mathf.Min(amount, amount * rate + 255 >> 8));
        if (numCells == 0 || rate == 0)
        {
            return 0;
        }
        // Fixed-point share per non-empty cell, negative for removal. Rate 2 over 8 cells gives
        // -(2 << 20) / 8 = -262144, a quarter unit each. The long cast keeps rate << 20 from
        // overflowing int.
        int cellDelta = -(int)(((long)rate << 20) / numCells);
        this.CountResource(resource, position, radius, cellDelta, out numCells, out totalCells, out resultDelta, false);
        // Removal comes back negative, so it is flipped to a positive amount. Random rounding can
        // overshoot, which is capped at the rate with a warning.
        resultDelta = -resultDelta;
        if (resultDelta > rate)
        {
            CODebugBase<LogChannel>.Warn(LogChannel.Core, resource + ": Delta > Rate (" + resultDelta + " > " + rate + ")\n" + Environment.StackTrace);
            resultDelta = rate;
        }

        StatisticsManager instance = Singleton<StatisticsManager>.instance;
        StatisticBase statisticBase = instance.Acquire<StatisticArray>(StatisticType.NaturalResourcesExtracted);
        // Only Ore, Oil, Fertility and Forest update the used counters and the extraction
        // statistics. Other resources are removed without being recorded here.
        switch (resource)
        {
            case Resource.Ore:
                this.m_usedResources.m_tempOre += (uint)resultDelta;
                statisticBase.Acquire<StatisticInt32>(0, 4).Add(resultDelta);
                break;
            case Resource.Oil:
                this.m_usedResources.m_tempOil += (uint)resultDelta;
                statisticBase.Acquire<StatisticInt32>(1, 4).Add(resultDelta);
                break;
            case Resource.Fertility:
                this.m_usedResources.m_tempFertility += (uint)resultDelta;
                statisticBase.Acquire<StatisticInt32>(2, 4).Add(resultDelta);
                break;
            case Resource.Forest:
                this.m_usedResources.m_tempForest += (uint)resultDelta;
                statisticBase.Acquire<StatisticInt32>(3, 4).Add(resultDelta);
                break;
        }
        return resultDelta;
    }

    /// <summary>
    /// Dump without refresh: changed cells are marked through their flag bits and reach the
    /// textures on the next simulation sweep.
    /// </summary>
    public int TryDumpResource(Resource resource, int rate, int max, Vector3 position, float radius)
    {
        return TryDumpResource(resource, rate, max, position, radius, false);
    }
    public int TryDumpResource(Resource resource, int rate, int max, Vector3 position, float radius, bool refresh)
    {
        // The dump radius is the given radius scaled by a random factor from 0.2 up to about 1.0,
        // and never less than one cell. A radius of 100 gives 20..100, raised to 33.75 where
        // smaller.
        radius = Mathf.Max(33.75f, (float)Singleton<SimulationManager>.instance.m_randomizer.Int32(200, 1000) * (radius * 0.001f));
        int numCells;
        int totalCells;
        int resultDelta;
        this.CountResource(resource, position, radius, 0, out numCells, out totalCells, out resultDelta, false);
        rate = Mathf.Min(rate, max);
        // Dumping divides by all cells in the circle, not only non-empty ones, so the addition
        // spreads over empty cells too.
        if (totalCells == 0 || rate == 0)
        {
            return 0;
        }
        int cellDelta = (int)(((long)rate << 20) / totalCells);
        this.CountResource(resource, position, radius, cellDelta, out numCells, out totalCells, out resultDelta, refresh);
        // Returns the clamped requested rate, not resultDelta. Units that could not fit into cells
        // already at 255 are still included in the return value.
        return rate;
    }

    /// <summary>
    /// Reads the single cell under the position. Positions outside the grid read the nearest edge
    /// cell.
    /// </summary>
    public void CheckPollution(Vector3 pos, out byte groundPollution)
    {
        int i = Mathf.Clamp((int)(pos.x / 33.75f + 256f), 0, 511);
        int j = Mathf.Clamp((int)(pos.z / 33.75f + 256f), 0, 511);
        int index = j * 512 + i;
        groundPollution = this.m_naturalResources[index].m_pollution;
    }

    public void CheckForest(Vector3 pos, out byte forestDensity)
    {
        int i = Mathf.Clamp((int)(pos.x / 33.75f + 256f), 0, 511);
        int j = Mathf.Clamp((int)(pos.z / 33.75f + 256f), 0, 511);
        int index = j * 512 + i;
        forestDensity = m_naturalResources[index].m_forest;
    }

    /// <summary>
    /// Area-weighted average of water over a world rectangle, whose Rect y is world z, scaled to
    /// 0..1. Each overlapping cell counts by the fraction it covers. A rectangle exactly covering
    /// two cells of water 255 returns 1. Parts of the rectangle beyond the grid count as zero,
    /// because scale uses the unclamped size.
    /// </summary>
    public void AverageWater(Rect area, out float waterProximity)
    {
        float minX = area.xMin / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float minZ = area.yMin / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float maxX = area.xMax / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float maxZ = area.yMax / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        int xmin = Mathf.Clamp((int)minX, 0, 511);
        int zmin = Mathf.Clamp((int)minZ, 0, 511);
        int xmax = Mathf.Clamp((int)maxX, 0, 511);
        int zmax = Mathf.Clamp((int)maxZ, 0, 511);
        waterProximity = 0f;
        float scale = 1f / ((float)(maxX - minX) * (float)(maxZ - minZ) * 255f);
        for (int i = zmin; i <= zmax; i++)
        {
            // Partial coverage at either end of the span. With minX = 10.25 and maxX = 11.5, cell
            // 10 weighs 0.75 and cell 11 weighs 0.5, for a total of 1.25 = maxX - minX.
            float weightZ = 1f;
            if (minZ > (float)i)
            {
                weightZ -= minZ - (float)i;
            }
            if (maxZ < (float)(i + 1))
            {
                weightZ -= (float)(i + 1) - maxZ;
            }
            for (int j = xmin; j <= xmax; j++)
            {
                float weightX = 1f;
                if (minX > (float)j)
                {
                    weightX -= minX - (float)j;
                }
                if (maxX < (float)(j + 1))
                {
                    weightX -= (float)(j + 1) - maxX;
                }
                float weight = weightX * weightZ * scale;
                int index = i * NaturalResourceManager.RESOURCEGRID_RESOLUTION + j;
                waterProximity += this.m_naturalResources[index].m_water * weight;
            }
        }
    }

    /// <summary>
    /// The same overlap-weighted average as AverageWater, also returning ground pollution on the
    /// same 0..1 scale.
    /// </summary>
    public void AveragePollutionAndWater(Rect area, out float groundPollution, out float waterProximity)
    {
        float minX = area.xMin / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float minZ = area.yMin / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float maxX = area.xMax / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float maxZ = area.yMax / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        int xmin = Mathf.Clamp((int)minX, 0, 511);
        int zmin = Mathf.Clamp((int)minZ, 0, 511);
        int xmax = Mathf.Clamp((int)maxX, 0, 511);
        int zmax = Mathf.Clamp((int)maxZ, 0, 511);
        groundPollution = 0f;
        waterProximity = 0f;
        float scale = 1f / ((float)(maxX - minX) * (float)(maxZ - minZ) * 255f);
        for (int i = zmin; i <= zmax; i++)
        {
            float weightZ = 1f;
            if (minZ > (float)i)
            {
                weightZ -= minZ - (float)i;
            }
            if (maxZ < (float)(i + 1))
            {
                weightZ -= (float)(i + 1) - maxZ;
            }
            for (int j = xmin; j <= xmax; j++)
            {
                float weightX = 1f;
                if (minX > (float)j)
                {
                    weightX -= minX - (float)j;
                }
                if (maxX < (float)(j + 1))
                {
                    weightX -= (float)(j + 1) - maxX;
                }
                float weight = weightX * weightZ * scale;
                int index = i * NaturalResourceManager.RESOURCEGRID_RESOLUTION + j;
                groundPollution += this.m_naturalResources[index].m_pollution * weight;
                waterProximity += this.m_naturalResources[index].m_water * weight;
            }
        }
    }

    /// <summary>
    /// The same weighting again, adding tree as a third 0..1 average. It reads m_tree, the
    /// growth-based value set by TreesModified, not m_forest.
    /// </summary>
    public void AveragePollutionAndWaterAndTrees(Rect area, out float groundPollution, out float waterProximity, out float treeProximity)
    {
        float minX = area.xMin / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float minZ = area.yMin / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float maxX = area.xMax / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        float maxZ = area.yMax / NaturalResourceManager.RESOURCEGRID_CELL_SIZE + (float)NaturalResourceManager.RESOURCEGRID_RESOLUTION * 0.5f;
        int xmin = Mathf.Clamp((int)minX, 0, 511);
        int zmin = Mathf.Clamp((int)minZ, 0, 511);
        int xmax = Mathf.Clamp((int)maxX, 0, 511);
        int zmax = Mathf.Clamp((int)maxZ, 0, 511);
        groundPollution = 0f;
        waterProximity = 0f;
        treeProximity = 0f;
        float areaSUM = 1f / ((float)(maxX - minX) * (float)(maxZ - minZ) * 255f);
        for (int i = zmin; i <= zmax; i++)
        {
            float weightZ = 1f;
            if (minZ > (float)i)
            {
                weightZ -= minZ - (float)i;
            }
            if (maxZ < (float)(i + 1))
            {
                weightZ -= (float)(i + 1) - maxZ;
            }
            for (int j = xmin; j <= xmax; j++)
            {
                float weightX = 1f;
                if (minX > (float)j)
                {
                    weightX -= minX - (float)j;
                }
                if (maxX < (float)(j + 1))
                {
                    weightX -= (float)(j + 1) - maxX;
                }
                float weight = weightX * weightZ * areaSUM;
                int index = i * NaturalResourceManager.RESOURCEGRID_RESOLUTION + j;
                groundPollution += this.m_naturalResources[index].m_pollution * weight;
                waterProximity += this.m_naturalResources[index].m_water * weight;
                treeProximity += this.m_naturalResources[index].m_tree * weight;
            }
        }
    }

    /// <summary>
    /// Changes the temp rate, clamped to 0..127. The sweep resets temp to 1 at the start of each
    /// pass, so contributions must be added again during every pass.
    /// </summary>
    public void AddPollutionDisposeRate(int delta)
    {
        this.m_tempPollutionDisposeRate = Mathf.Clamp(this.m_tempPollutionDisposeRate + delta, 0, 127);
    }

    /// <summary>
    /// In map-editor mode, substeps 0 and 1 run 16 consecutive frames at once, and other substeps
    /// do nothing. Tick 3 runs frames 48..63, so 64 ticks cover the grid. In game mode every
    /// substep except 0 and 1000 runs one frame at the current frame index.
    /// </summary>
    protected override void SimulationStepImpl(int subStep)
    {
        ToolController properties = Singleton<ToolManager>.instance.m_properties;
        if ((properties.m_mode & ItemClass.Availability.MapEditor) != ItemClass.Availability.None)
        {
            if (subStep <= 1)
            {
                uint baseFrame = (Singleton<SimulationManager>.instance.m_currentTickIndex & 255U) << 4;
                for (uint i = 0U; i < 16U; i += 1U)
                {
                    this.SimulationStepImpl2(baseFrame | i);
                }
                return;
            }
        }
        else if (subStep != 0 && subStep != 1000)
        {
            this.SimulationStepImpl2(Singleton<SimulationManager>.instance.m_currentFrameIndex);
        }
    }


    /// <summary>
    /// Processes one 256-cell half row per frame, so 1024 frames sweep the whole grid. Even steps
    /// cover columns 0..255 of row step / 2, and odd steps cover 256..511. Step 5, for example, is
    /// row 2, columns 256..511.
    /// </summary>
    private void SimulationStepImpl2(uint simulationFrame)
    {
        int step = (int)(simulationFrame & 1023U);
        int row = step * 512 >> 10;
        int startX = (step * 512 * 512 >> 10) & 511;
        int endX = (((step + 1) * 512 * 512 >> 10) - 1) & 511;
        int minModifiedX = -1;
        int maxModifiedX = -1;
        int minModifiedBX = -1;
        int maxModifiedBX = -1;
        Vector3 position;
        // World z of the row's cell centres. Each cell's world x is set inside the loop.
        position.z = (float)((float)row - 256f + 0.5f) * 33.75f;
        position.y = 0f;
        int areaStep = 18;
        // Maps cells to the 9 by 9 areas in fixed point: areaIndex >> 10 equals (row × 18 >> 10) ×
        // 9 + (q × 18 >> 10). Row 100 gives area row 1, and column 300 gives area column 5, so the
        // cell adds into area 14. Each step of the loop adds 18 to move one column right.
        int areaIndex = ((row * areaStep >> 10) * (512 * areaStep)) + (areaStep * startX);
        var instance = Singleton<TerrainManager>.instance;

        // At the start of each full sweep, the collected dispose rate becomes active, temp goes
        // back to 1, and every area's temp sums move to final, so final holds the previous
        // complete sweep.
        if (step == 0)
        {
            this.m_finalPollutionDisposeRate = this.m_tempPollutionDisposeRate;
            this.m_tempPollutionDisposeRate = 1;
            for (int i = this.m_areaResources.Length, j = 0; j < i; j++)
            {
                NaturalResourceManager.ApplyAreaResources(ref this.m_areaResources[j]);
            }
        }
        // Every 4096 frames, four full sweeps, the used-resource counters roll over in the same
        // way.
        if ((simulationFrame & 4095U) == 0U)
        {
            NaturalResourceManager.ApplyAreaResources(ref this.m_usedResources);
        }

        for (int q = startX; q <= endX; q++)
        {
            position.x = (float)((float)q - 256f + 0.5f) * 33.75f;
            int z = row * 512 + q;
            ResourceCell resourceCell = this.m_naturalResources[z];

            int waterOut;
            int shoreOut;
            int heightOut;
            // Terrain coverage within 20 units gives a water target, a shore target and a third
            // value, heightOut, which is used below as the target for pollution.
            instance.CountWaterCoverage(position, 20f, out waterOut, out shoreOut, out heightOut);

            int waterArea = areaIndex >> 10;
            // Area sums take the raw water target, not the smoothed cell value, and the cell's
            // other resources as they are before this frame's changes.
            NaturalResourceManager.AddAreaResources(ref this.m_areaResources[waterArea], ref resourceCell, waterOut);
            areaIndex += areaStep;
            
            // Water moves toward its target by at most 10 per sweep, so rising from 0 to 255 takes
            // 26 sweeps. Shore rises by at most 5 and falls by at most 2.
            if (resourceCell.m_water < waterOut)
            {
                waterOut = Mathf.Min((int)(resourceCell.m_water + (byte)10), waterOut);
            }
            else if (resourceCell.m_water > waterOut)
            {
                waterOut = Mathf.Max((int)(resourceCell.m_water - (byte)10), waterOut);
            }
            else
            {
                waterOut = (int)resourceCell.m_water;
            }
            
            if (resourceCell.m_shore < shoreOut)
            {
                shoreOut = Mathf.Min((int)(resourceCell.m_shore + (byte)5), shoreOut);
            }
            else if (resourceCell.m_shore > shoreOut)
            {
                shoreOut = Mathf.Max((int)(resourceCell.m_shore - (byte)2), shoreOut);
            }
            else
            {
                shoreOut = (int)resourceCell.m_shore;
            }

            // Burned and destroyed fall by 2 per sweep until they reach 0.
            int burned = (int)resourceCell.m_burned;
            if (burned > 0) { burned = Mathf.Max(burned - 2, 0); }

            int destroyed = (int)resourceCell.m_destroyed;
            if (destroyed > 0) { destroyed = Mathf.Max(destroyed - 2, 0); }

            // Pollution rises by diff / 32 + 1, capped at the target: 0 toward 64 becomes 3. It
            // falls by diff × rate / 64 + rate, floored at the target: 100 toward 0 at rate 1
            // becomes 98. A dispose rate of 0 keeps pollution from falling at all.
            int pollutionDiff = heightOut - (int)resourceCell.m_pollution;
            if (pollutionDiff > 0)
            {
                heightOut = Mathf.Min((int)resourceCell.m_pollution + (pollutionDiff >> 5) + 1, heightOut);
            }
            else if (pollutionDiff < 0)
            {
                heightOut = Mathf.Max((int)resourceCell.m_pollution - (-pollutionDiff * this.m_finalPollutionDisposeRate >> 6) - this.m_finalPollutionDisposeRate, heightOut);
            }
            else
            {
                heightOut = (int)resourceCell.m_pollution;
            }

            bool changed = false;
            // A shore change or flag bit 1 rewrites water and shore and marks the column for the
            // resource texture. A change in water alone is stored without a texture mark, because
            // that texture reads shore, not water.
            if (shoreOut != (int)resourceCell.m_shore || ((int)resourceCell.m_modified & 1) != 0)
            {
                resourceCell.m_water = (byte)waterOut;
                resourceCell.m_shore = (byte)shoreOut;
                resourceCell.m_modified &= 254;
                if (minModifiedX == -1)
                    minModifiedX = q;
                maxModifiedX = q;
                changed = true;
            }
            else if (waterOut != (int)resourceCell.m_water)
            {
                resourceCell.m_water = (byte)waterOut;
                this.m_naturalResources[z] = resourceCell;
                changed = true;
            }

            // Any pollution, burned or destroyed change clears flag bit 2 and marks the column for
            // the destruction texture.
            if (heightOut != (int)resourceCell.m_pollution || burned != (int)resourceCell.m_burned || destroyed != (int)resourceCell.m_destroyed)
            {
                resourceCell.m_pollution = (byte)heightOut;
                resourceCell.m_burned = (byte)burned;
                resourceCell.m_destroyed = (byte)destroyed;
                resourceCell.m_modified &= 253;
                if (minModifiedBX == -1)
                    minModifiedBX = q;
                maxModifiedBX = q;
                changed = true;
            }

            if (changed)
            {
                this.m_naturalResources[z] = resourceCell;
            }
        }
        // One dirty mark per texture per frame covers the columns between the first and last
        // changed cell in the row.
        if (minModifiedX != -1)
        {
            this.AreaModified(minModifiedX, row, maxModifiedX, row);
        }
        if (minModifiedBX != -1)
        {
            this.AreaModifiedB(minModifiedBX, row, maxModifiedBX, row);
        }
    }

    /// <summary>
    /// Adds one cell into its area's running totals. An area covers about 57 by 57 cells, so the
    /// uint sums stay far below overflow.
    /// </summary>
    private static void AddAreaResources(ref AreaCell areaCell, ref ResourceCell resourceCell, int water)
    {
        areaCell.m_tempOre += resourceCell.m_ore;
        areaCell.m_tempOil += resourceCell.m_oil;
        areaCell.m_tempForest += resourceCell.m_forest;
        areaCell.m_tempFertility += resourceCell.m_fertility;
        areaCell.m_tempWater += (uint)water;
    }

    /// <summary>
    /// Publishes the collected totals and clears them for the next round. Callers apply it once per
    /// sweep for areas and once per 4096 frames for used resources.
    /// </summary>
    private static void ApplyAreaResources(ref AreaCell areaCell)
    {
        areaCell.m_finalOre = areaCell.m_tempOre;
        areaCell.m_finalOil = areaCell.m_tempOil;
        areaCell.m_finalForest = areaCell.m_tempForest;
        areaCell.m_finalFertility = areaCell.m_tempFertility;
        areaCell.m_finalWater = areaCell.m_tempWater;
        areaCell.m_tempOre = 0U;
        areaCell.m_tempOil = 0U;
        areaCell.m_tempForest = 0U;
        areaCell.m_tempFertility = 0U;
        areaCell.m_tempWater = 0U;
    }

    /// <summary>
    /// Tile coordinates are offset by 2, so tile (0,0) is area (2,2) and the 5 by 5 tiles occupy
    /// the middle of the 9 by 9 areas. Inputs must keep x + 2 and z + 2 within 0..8.
    /// </summary>
    public void GetTileResources(int x, int z, out uint ore, out uint oil, out uint forest, out uint fertility, out uint water)
    {
        int offset = 2;
        ore = 0U;
        oil = 0U;
        forest = 0U;
        fertility = 0U;
        water = 0U;
        this.GetTileResourcesImpl(x + offset, z + offset, ref ore, ref oil, ref forest, ref fertility, ref water);
    }

    private void GetTileResourcesImpl(int x, int z, ref uint ore, ref uint oil, ref uint forest, ref uint fertility, ref uint water)
    {
        int index = z * 9 + x;
        this.GetTileResourcesImpl(ref this.m_areaResources[index], ref ore, ref oil, ref forest, ref fertility, ref water);
    }

    private void GetTileResourcesImpl(ref AreaCell cell, ref uint ore, ref uint oil, ref uint forest, ref uint fertility, ref uint water)
    {
        ore += cell.m_finalOre;
        oil += cell.m_finalOil;
        forest += cell.m_finalForest;
        fertility += cell.m_finalFertility;
        water += cell.m_finalWater;
    }

    /// <summary>
    /// Sums the middle 5 by 5 areas, but only those GameAreaManager reports as unlocked, with j as
    /// the x index.
    /// </summary>
    public void CalculateUnlockedResources(out uint ore, out uint oil, out uint forest, out uint fertility, out uint water)
    {
        ore = 0U;
        oil = 0U;
        forest = 0U;
        fertility = 0U;
        water = 0U;

        var instance = Singleton<GameAreaManager>.instance;
        int offset = 2;
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 5; j++)
            {
                if (instance.IsUnlocked(j, i))
                {
                    this.GetTileResourcesImpl(j + offset, i + offset, ref ore, ref oil, ref forest, ref fertility, ref water);
                }
            }
        }
    }

    /// <summary>
    /// Sums all 25 middle areas whether or not they are unlocked.
    /// </summary>
    public void CalculateUnlockableResources(out uint ore, out uint oil, out uint forest, out uint fertility, out uint water)
    {
        ore = 0U;
        oil = 0U;
        forest = 0U;
        fertility = 0U;
        water = 0U;

        int offset = 2;
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 5; j++)
            {
                this.GetTileResourcesImpl(j + offset, i + offset, ref ore, ref oil, ref forest, ref fertility, ref water);
            }
        }
    }

    /// <summary>
    /// Sums all 81 areas, including the outer ring beyond the 5 by 5 tiles.
    /// </summary>
    public void CalculateTotalResources(out uint ore, out uint oil, out uint forest, out uint fertility, out uint water)
    {
        ore = 0U;
        oil = 0U;
        forest = 0U;
        fertility = 0U;
        water = 0U;

        for (int z = 0; z < 9; z++)
        {
            for (int x = 0; x < 9; x++)
            {
                this.GetTileResourcesImpl(x, z, ref ore, ref oil, ref forest, ref fertility, ref water);
            }
        }
    }

    /// <summary>
    /// Each result is the larger of the running temp counter and the last completed window. The
    /// figure therefore does not drop to near zero right after the 4096-frame rollover.
    /// </summary>
    public void CalculateUsedResources(out uint ore, out uint oil, out uint forest, out uint fertility)
    {
        ore = ((this.m_usedResources.m_tempOre <= this.m_usedResources.m_finalOre) ? this.m_usedResources.m_finalOre : this.m_usedResources.m_tempOre);
        oil = ((this.m_usedResources.m_tempOil <= this.m_usedResources.m_finalOil) ? this.m_usedResources.m_finalOil : this.m_usedResources.m_tempOil);
        forest = ((this.m_usedResources.m_tempForest <= this.m_usedResources.m_finalForest) ? this.m_usedResources.m_finalForest : this.m_usedResources.m_tempForest);
        fertility = ((this.m_usedResources.m_tempFertility <= this.m_usedResources.m_finalFertility) ? this.m_usedResources.m_finalFertility : this.m_usedResources.m_tempFertility);
    }

    /// <summary>
    /// Registers the Data container, so this manager's grids are saved and loaded with the level.
    /// </summary>
    public override void GetData(FastList<IDataContainer> data)
    {
        base.GetData(data);
        data.Add(new Data());
    }

    /// <summary>
    /// The explicit interface members below only forward to the base class or to this class's own
    /// methods, without adding behaviour.
    /// </summary>
    string ISimulationManager.GetName()
    {
        return base.GetName();
    }

    ThreadProfiler ISimulationManager.GetSimulationProfiler()
    {
        return base.GetSimulationProfiler();
    }

    void ISimulationManager.SimulationStep(int subStep)
    {
        base.SimulationStep(subStep);
    }

    string IRenderableManager.GetName()
    {
        return base.GetName();
    }

    DrawCallData IRenderableManager.GetDrawCallData()
    {
        return this.GetDrawCallData();
    }

    void IRenderableManager.BeginRendering(RenderManager.CameraInfo cameraInfo)
    {
        this.BeginRendering(cameraInfo);
    }

    void IRenderableManager.EndRendering(RenderManager.CameraInfo cameraInfo)
    {
        this.EndRendering(cameraInfo);
    }

    void IRenderableManager.BeginOverlay(RenderManager.CameraInfo cameraInfo)
    {
        this.BeginOverlay(cameraInfo);
    }

    void IRenderableManager.EndOverlay(RenderManager.CameraInfo cameraInfo)
    {
        this.EndOverlay(cameraInfo);
    }

    void IRenderableManager.UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
    {
        this.UndergroundOverlay(cameraInfo);
    }
}
