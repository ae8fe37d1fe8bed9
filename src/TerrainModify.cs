/*
 * Rebuilds terrain heights, surface paint and zone cells for rectangles of the TerrainManager
 * singleton's grid. UpdateArea records each requested rectangle as pending per channel. It applies
 * the work at once, or defers it between BeginUpdateArea and EndUpdateArea until the outermost End
 * or until merging grows too costly. A pass seeds the manager's temp buffers from the current raw
 * heights and from cleared surface and zone cells, then runs Managers_TerrainUpdated. It then
 * resolves the buffers into final, block and detail heights and into detail surface and zone
 * cells. The ApplyQuad overloads accumulate shapes into those same temp buffers, which are read
 * back only during a pass.
 */
using System;
using System.Threading;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Math;

public static class TerrainModify {
  /// <summary>
  /// Maps world X/Z to height-grid cell indices at 16 units per cell, with the grid centred on 540,
  /// then widens the rectangle by 2 cells on each side. Example: minX = maxX = 0 gives 540, so the
  /// cell range becomes 538..542. The cast truncates toward zero, which floors for any coordinate
  /// above -8640.
  /// </summary>
  public static void UpdateArea(float minX, float minZ, float maxX, float maxZ, bool heights, bool surface, bool zones) {
    int minHeightX = (int)(minX / 16f + 540f) - 2;
    int minHeightZ = (int)(minZ / 16f + 540f) - 2;
    int maxHeightX = (int)(maxX / 16f + 540f) + 2;
    int maxHeightZ = (int)(maxZ / 16f + 540f) + 2;
    UpdateArea(minHeightX, minHeightZ, maxHeightX, maxHeightZ, heights, surface, zones);
  }

  /// <summary>
  /// Marks a cell rectangle as pending for each requested channel and decides whether to apply it
  /// now. Outside a batch (modifying level 0) the pass always runs at the end. Inside a batch it
  /// runs only when merging would bloat a pending area or the request alone exceeds 10000 cells.
  /// Bounds are inclusive: a 538..542 square gives meCount 5 * 5 = 25.
  /// </summary>
  public static void UpdateArea(int minX, int minZ, int maxX, int maxZ, bool heights, bool surface, bool zones)
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      var heightsModified = instance.m_heightsModified;
      var surfaceModified = instance.m_surfaceModified;
      var zonesModified = instance.m_zonesModified;
      int meCount = (maxX - minX + 1) * (maxZ - minZ + 1);
      if (instance.m_modifyingLevel != 0)
      {
        if (instance.m_modifyingHeights && heights)
        {
          int num = (heightsModified.m_maxX - heightsModified.m_minX + 1) * (heightsModified.m_maxZ - heightsModified.m_minZ + 1);
          int num2 = (Mathf.Max(maxX, heightsModified.m_maxX) - Mathf.Min(minX, heightsModified.m_minX) + 1) * (Mathf.Max(maxZ, heightsModified.m_maxZ) - Mathf.Min(minZ, heightsModified.m_minZ) + 1);
          // Flushes first if the merged bounding box would exceed twice the pending area plus the
          // new one (the + binds before <<), or would exceed 10000 cells. Example: a pending 10x10
          // = 100 and a new 10x10 = 100 placed 40 cells apart give a 50x10 box of 500 > 400, so
          // the pending work is applied first. A flush clears every modifying flag, so the later
          // channel checks are then skipped.
          if (num2 > num + meCount << 1 || num2 > 10000)
          {
            UpdateAreaImplementation();
          }
        }
        if (instance.m_modifyingSurface && surface)
        {
          int num3 = (surfaceModified.m_maxX - surfaceModified.m_minX + 1) * (surfaceModified.m_maxZ - surfaceModified.m_minZ + 1);
          int num4 = (Mathf.Max(maxX, surfaceModified.m_maxX) - Mathf.Min(minX, surfaceModified.m_minX) + 1) * (Mathf.Max(maxZ, surfaceModified.m_maxZ) - Mathf.Min(minZ, surfaceModified.m_minZ) + 1);
          if (num4 > num3 + meCount << 1 || num4 > 10000)
          {
            UpdateAreaImplementation();
          }
        }
        if (instance.m_modifyingZones && zones)
        {
          int num5 = (zonesModified.m_maxX - zonesModified.m_minX + 1) * (zonesModified.m_maxZ - zonesModified.m_minZ + 1);
          int num6 = (Mathf.Max(maxX, zonesModified.m_maxX) - Mathf.Min(minX, zonesModified.m_minX) + 1) * (Mathf.Max(maxZ, zonesModified.m_maxZ) - Mathf.Min(minZ, zonesModified.m_minZ) + 1);
          if (num6 > num5 + meCount << 1 || num6 > 10000)
          {
            UpdateAreaImplementation();
          }
        }
      }
      // The flags are OR-ed in, so a channel already pending stays pending. After a flush above,
      // only the newly requested channels are set.
      instance.m_modifyingHeights = (instance.m_modifyingHeights || heights);
      instance.m_modifyingSurface = (instance.m_modifyingSurface || surface);
      instance.m_modifyingZones = (instance.m_modifyingZones || zones);
      if (heights)
      {
        heightsModified.AddArea(minX, minZ, maxX, maxZ);
        // Temp buffers hold 4 samples per cell plus one edge sample, so a span of max - min = 9
        // cells needs (9 << 2) + 1 = 37 samples. If width times height exceeds the buffer length,
        // max is cut to min + 128 cells. The rest of the requested rectangle is then left out of
        // this pass.
        int num7 = (heightsModified.m_maxX - heightsModified.m_minX << 2) + 1;
        int num8 = (heightsModified.m_maxZ - heightsModified.m_minZ << 2) + 1;
        if (num7 * num8 > instance.m_tempHeights.Length)
        {
          heightsModified.m_maxX = Mathf.Min(heightsModified.m_maxX, heightsModified.m_minX + 120 + 8);
          heightsModified.m_maxZ = Mathf.Min(heightsModified.m_maxZ, heightsModified.m_minZ + 120 + 8);
        }
      }
      if (surface)
      {
        surfaceModified.AddArea(minX, minZ, maxX, maxZ);
        int num9 = (surfaceModified.m_maxX - surfaceModified.m_minX << 2) + 1;
        int num10 = (surfaceModified.m_maxZ - surfaceModified.m_minZ << 2) + 1;
        if (num9 * num10 > instance.m_tempSurface.Length)
        {
          surfaceModified.m_maxX = Mathf.Min(surfaceModified.m_maxX, surfaceModified.m_minX + 120 + 8);
          surfaceModified.m_maxZ = Mathf.Min(surfaceModified.m_maxZ, surfaceModified.m_minZ + 120 + 8);
        }
      }
      if (zones)
      {
        zonesModified.AddArea(minX, minZ, maxX, maxZ);
        int num11 = (zonesModified.m_maxX - zonesModified.m_minX << 2) + 1;
        int num12 = (zonesModified.m_maxZ - zonesModified.m_minZ << 2) + 1;
        if (num11 * num12 > instance.m_tempZones.Length)
        {
          zonesModified.m_maxX = Mathf.Min(zonesModified.m_maxX, zonesModified.m_minX + 120 + 8);
          zonesModified.m_maxZ = Mathf.Min(zonesModified.m_maxZ, zonesModified.m_minZ + 120 + 8);
        }
      }
      // Applies immediately when not batching. Inside a batch it also applies when the request
      // alone covers more than 10000 cells.
      if (instance.m_modifyingLevel == 0 || meCount > 10000)
      {
        UpdateAreaImplementation();
      }
  }

  /// <summary>
  /// Forces a pass over whatever is pending, without touching the batching level.
  /// </summary>
  public static void RefreshAllModifications()
  {
      UpdateAreaImplementation();
  }

  /// <summary>
  /// Opens a batch. Batches nest, and each needs a matching EndUpdateArea, because only the level
  /// returning to zero triggers the deferred pass.
  /// </summary>
  public static void BeginUpdateArea()
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      instance.m_modifyingLevel++;
  }

  public static void EndUpdateArea()
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      // The pass runs only when the outermost batch closes and at least one channel is pending;
      // inner closes just decrement the level.
      if (--instance.m_modifyingLevel == 0 && (instance.m_modifyingHeights || instance.m_modifyingSurface || instance.m_modifyingZones))
      {
        UpdateAreaImplementation();
      }
  }

  /// <summary>
  /// Applies all pending modifications in two sweeps over the touched patches. The first sweep
  /// seeds the temp buffers: heights from the current terrain (resampled to 4x on detail patches),
  /// surface cells with zeros and zone cells with a reset value. Managers_TerrainUpdated then runs.
  /// The second sweep resolves each temp sample into final heights, block targets, detail heights
  /// and surface and zone cells. Patches are then marked under their locks, listeners are told, and
  /// flags and areas are reset.
  /// </summary>
  private static void UpdateAreaImplementation()
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      TerrainArea heightsModified = instance.m_heightsModified;
      TerrainArea surfaceModified = instance.m_surfaceModified;
      TerrainArea zonesModified = instance.m_zonesModified;
      HeightModification[] tempHeights = instance.m_tempHeights;
      TerrainManager.SurfaceCell[] tempSurface = instance.m_tempSurface;
      ZoneModification[] tempZones = instance.m_tempZones;
      ushort[] detailHeights = instance.m_detailHeights;
      ushort[] detailHeights2 = instance.m_detailHeights2;
      ushort[] rawHeights = instance.RawHeights;
      ushort[] rawHeights2 = instance.RawHeights2;
      ushort[] finalHeights = instance.FinalHeights;
      ushort[] blockHeightTargets = instance.BlockHeightTargets;
      TerrainManager.SurfaceCell[] detailSurface = instance.m_detailSurface;
      TerrainManager.ZoneCell[] detailZones = instance.m_detailZones;
      // Union of the three pending areas in cell units. Only the patches under this span are
      // visited, but each channel is still clipped to its own area inside the loops.
      int minX = Mathf.Min(Mathf.Min(heightsModified.m_minX, surfaceModified.m_minX), zonesModified.m_minX);
      int minZ = Mathf.Min(Mathf.Min(heightsModified.m_minZ, surfaceModified.m_minZ), zonesModified.m_minZ);
      int maxX = Mathf.Max(Mathf.Max(heightsModified.m_maxX, surfaceModified.m_maxX), zonesModified.m_maxX);
      int maxZ = Mathf.Max(Mathf.Max(heightsModified.m_maxZ, surfaceModified.m_maxZ), zonesModified.m_maxZ);
      // Patches are 120 cells square in a 9x9 layout, and num2 = (128 - 120) >> 1 = 4 cells of
      // margin picks up neighbours. Example: cells 538..542 give 534 / 120 = 4 and 546 / 120 = 4,
      // so only patch column 4 is visited; cells 116..118 give columns 0..1. The range is clamped
      // to 0..8.
      int num = 120;
      int num2 = 128 - num >> 1;
      int num3 = Mathf.Max(0, (minX - num2) / num);
      int num4 = Mathf.Min(8, (maxX + num2) / num);
      int num5 = Mathf.Max(0, (minZ - num2) / num);
      int num6 = Mathf.Min(8, (maxZ + num2) / num);
      for (int i = num5; i <= num6; i++)
      {
        for (int j = num3; j <= num4; j++)
        {
          // Row-major patch index in the 9x9 layout.
          int num7 = i * 9 + j;
          int num8 = instance.m_patches[num7].m_simDetailIndex;
          // A non-zero m_simDetailIndex marks a patch with detail buffers; in the second sweep,
          // its value minus one selects that patch's slot in the detail arrays.
          if (num8 != 0)
          {
            if (instance.m_modifyingHeights)
            {
              // Local cell range of the pending height area inside this patch, clamped to 0..120
              // so the border vertex shared with the next patch is included.
              int num9 = Mathf.Max(heightsModified.m_minX - j * num, 0);
              int num10 = Mathf.Min(heightsModified.m_maxX - j * num, num);
              int num11 = Mathf.Max(heightsModified.m_minZ - i * num, 0);
              int num12 = Mathf.Min(heightsModified.m_maxZ - i * num, num);
              int num13 = (heightsModified.m_maxX - heightsModified.m_minX << 2) + 1;
              int num14 = j * num;
              int num15 = i * num;
              // Neutral seed: divider 1 with target equal to the current height resolves to that
              // height. Ranges of 0..1024, block height 0 and dig height 1024 clamp nothing inside
              // 0..1024, so samples no quad touches come out as the existing terrain.
              HeightModification heightModification = default(HeightModification);
              heightModification.m_divider = 1f;
              heightModification.m_primaryMin = 0f;
              heightModification.m_primaryMax = 1024f;
              heightModification.m_secondaryMin = 0f;
              heightModification.m_secondaryMax = 1024f;
              heightModification.m_blockHeight = 0f;
              heightModification.m_digHeight = 1024f;
              for (int k = num11; k <= num12; k++)
              {
                for (int l = num9; l <= num10; l++)
                {
                  int num16 = l + num14;
                  int num17 = k + num15;
                  // One column before the cell, the cell itself and two after (and likewise for
                  // rows) form a 4x4 neighbourhood. Indices are clamped to 0..1080 of the
                  // 1081-wide raw grid, so at the edges they repeat instead of running past it.
                  int num18 = Mathf.Max(num16 - 1, 0);
                  int num19 = num16;
                  int num20 = Mathf.Min(num16 + 1, 1080);
                  int num21 = Mathf.Min(num16 + 2, 1080);
                  int num22 = Mathf.Max(num17 - 1, 0) * 1081;
                  int num23 = num17 * 1081;
                  int num24 = Mathf.Min(num17 + 1, 1080) * 1081;
                  int num25 = Mathf.Min(num17 + 2, 1080) * 1081;
                  // Keeps rawHeights2 equal to rawHeights for each cell of the pending area at the
                  // start of every pass.
                  rawHeights2[num23 + num19] = rawHeights[num23 + num19];
                  float num26 = rawHeights[num22 + num18];
                  float num27 = rawHeights[num22 + num19];
                  float num28 = rawHeights[num22 + num20];
                  float num29 = rawHeights[num22 + num21];
                  float num30 = rawHeights[num23 + num18];
                  float num31 = rawHeights[num23 + num19];
                  float num32 = rawHeights[num23 + num20];
                  float num33 = rawHeights[num23 + num21];
                  float num34 = rawHeights[num24 + num18];
                  float num35 = rawHeights[num24 + num19];
                  float num36 = rawHeights[num24 + num20];
                  float num37 = rawHeights[num24 + num21];
                  float num38 = rawHeights[num25 + num18];
                  float num39 = rawHeights[num25 + num19];
                  float num40 = rawHeights[num25 + num20];
                  float num41 = rawHeights[num25 + num21];
                  // Sub-samples per cell along X (and along Z below): normally 4, but fewer at the
                  // area's far edge or at the patch's 480-sample edge. Example: local cell l = 120
                  // with the area reaching past the patch gives min(480 - 480 + 1, 4) = 1, so only
                  // the shared border sample is written.
                  int num42 = Mathf.Min(Mathf.Min(heightsModified.m_maxX - j * num << 2, 480) - (l << 2) + 1, 4);
                  int num43 = Mathf.Min(Mathf.Min(heightsModified.m_maxZ - i * num << 2, 480) - (k << 2) + 1, 4);
                  for (int m = 0; m < num42; m++)
                  {
                    float u = (float)m * 0.25f;
                    // Each row of four raw heights is smoothed at u = m/4, then the four row
                    // results are smoothed at v = n/4, giving one 4x-resolution sample via
                    // TerrainManager.SmoothSample.
                    float num44 = TerrainManager.SmoothSample(num26, num27, num28, num29, u);
                    float num45 = TerrainManager.SmoothSample(num30, num31, num32, num33, u);
                    float num46 = TerrainManager.SmoothSample(num34, num35, num36, num37, u);
                    float num47 = TerrainManager.SmoothSample(num38, num39, num40, num41, u);
                    for (int n = 0; n < num43; n++)
                    {
                      float v = (float)n * 0.25f;
                      float num48 = TerrainManager.SmoothSample(num44, num45, num46, num47, v);
                      // Raw heights step by 1/64 unit, so 0..65535 maps to about 0..1024; the
                      // resolve step multiplies by 65536/1024 = 64 to convert back.
                      num48 *= 0.015625f;
                      heightModification.m_target = num48;
                      // Index = (sample row relative to the area minimum) * stride + sample
                      // column. (cell - area min) << 2 converts cells to samples, and n and m add
                      // the sub-sample offset.
                      tempHeights[((k + i * num - heightsModified.m_minZ << 2) + n) * num13 + (l + j * num - heightsModified.m_minX << 2) + m] = heightModification;
                    }
                  }
                }
              }
            }
            if (instance.m_modifyingSurface)
            {
              // Surface and zone cells use 480 per patch (0..479) with no shared border, unlike
              // the 481 height samples, so the range tops out at 479.
              int num49 = Mathf.Max((surfaceModified.m_minX << 2) - j * 480, 0);
              int num50 = Mathf.Min((surfaceModified.m_maxX << 2) - j * 480, 479);
              int num51 = Mathf.Max((surfaceModified.m_minZ << 2) - i * 480, 0);
              int num52 = Mathf.Min((surfaceModified.m_maxZ << 2) - i * 480, 479);
              int num53 = (surfaceModified.m_maxX - surfaceModified.m_minX << 2) + 1;
              // Every surface channel starts at zero, and ApplyQuad only raises channels by taking
              // a max. The result is therefore rebuilt entirely from the quads applied during this
              // pass.
              TerrainManager.SurfaceCell surfaceCell = default(TerrainManager.SurfaceCell);
              surfaceCell.m_clipped = 0;
              surfaceCell.m_ruined = 0;
              surfaceCell.m_gravel = 0;
              surfaceCell.m_field = 0;
              surfaceCell.m_pavementA = 0;
              surfaceCell.m_pavementB = 0;
              for (int num54 = num51; num54 <= num52; num54++)
              {
                for (int num55 = num49; num55 <= num50; num55++)
                {
                  tempSurface[(num54 + i * 480 - (surfaceModified.m_minZ << 2)) * num53 + num55 + j * 480 - (surfaceModified.m_minX << 2)] = surfaceCell;
                }
              }
            }
            if (instance.m_modifyingZones)
            {
              int num56 = Mathf.Max((zonesModified.m_minX << 2) - j * 480, 0);
              int num57 = Mathf.Min((zonesModified.m_maxX << 2) - j * 480, 479);
              int num58 = Mathf.Max((zonesModified.m_minZ << 2) - i * 480, 0);
              int num59 = Mathf.Min((zonesModified.m_maxZ << 2) - i * 480, 479);
              int num60 = (zonesModified.m_maxX - zonesModified.m_minX << 2) + 1;
              ZoneModification zoneModification = default(ZoneModification);
              zoneModification.m_angle = 0;
              // Reset zone value 15 with zero angle and offsets. m_minD2 = 1 lets a quad claim a
              // cell whose squared distance outside that quad is at most 1; cells inside a quad
              // have distance 0.
              zoneModification.m_zone = 15;
              zoneModification.m_offsetX = 0;
              zoneModification.m_offsetZ = 0;
              zoneModification.m_minD2 = 1f;
              for (int num61 = num58; num61 <= num59; num61++)
              {
                for (int num62 = num56; num62 <= num57; num62++)
                {
                  tempZones[(num61 + i * 480 - (zonesModified.m_minZ << 2)) * num60 + num62 + j * 480 - (zonesModified.m_minX << 2)] = zoneModification;
                }
              }
            }
          }
          else if (instance.m_modifyingHeights)
          {
            // Patches without detail buffers keep heights only at cell corners. Only the sample at
            // every fourth index is seeded, taken directly from the raw height with no smoothing.
            int num63 = Mathf.Max(heightsModified.m_minX - j * num, 0);
            int num64 = Mathf.Min(heightsModified.m_maxX - j * num, num);
            int num65 = Mathf.Max(heightsModified.m_minZ - i * num, 0);
            int num66 = Mathf.Min(heightsModified.m_maxZ - i * num, num);
            int num67 = (heightsModified.m_maxX - heightsModified.m_minX << 2) + 1;
            int num68 = j * num;
            int num69 = i * num;
            HeightModification heightModification2 = default(HeightModification);
            heightModification2.m_divider = 1f;
            heightModification2.m_primaryMin = 0f;
            heightModification2.m_primaryMax = 1024f;
            heightModification2.m_secondaryMin = 0f;
            heightModification2.m_secondaryMax = 1024f;
            heightModification2.m_blockHeight = 0f;
            heightModification2.m_digHeight = 1024f;
            for (int num70 = num65; num70 <= num66; num70++)
            {
              for (int num71 = num63; num71 <= num64; num71++)
              {
                int num72 = (num69 + num70) * 1081 + num71 + num68;
                ushort num73 = rawHeights[num72];
                rawHeights2[num72] = num73;
                float num74 = (float)num73;
                num74 *= 0.015625f;
                heightModification2.m_target = num74;
                // Only the sub-sample with m = n = 0 is written, which is also the only one the
                // coarse resolve loop reads back.
                tempHeights[(num70 + i * num - heightsModified.m_minZ << 2) * num67 + (num71 + j * num - heightsModified.m_minX << 2)] = heightModification2;
              }
            }
          }
        }
      }
      // Recomputes each area's bounds before the listeners see them.
      heightsModified.UpdateBounds();
      surfaceModified.UpdateBounds();
      zonesModified.UpdateBounds();
      // Runs between the seed and resolve sweeps, so any ApplyQuad call made during it writes into
      // the freshly seeded temp buffers and is folded into the result below.
      TerrainManager.Managers_TerrainUpdated(heightsModified, surfaceModified, zonesModified);
      if (instance.m_modifyingHeights)
      {
        short[] modifiedBlockMinX = instance.m_modifiedBlockMinX;
        short[] modifiedBlockMaxX = instance.m_modifiedBlockMaxX;
        // Widens each touched row's recorded column span to include this height area; the per-row
        // arrays only ever grow here.
        for (int num75 = heightsModified.m_minZ; num75 <= heightsModified.m_maxZ; num75++)
        {
          if (heightsModified.m_minX < (int)modifiedBlockMinX[num75])
          {
            modifiedBlockMinX[num75] = (short)heightsModified.m_minX;
          }
          if (heightsModified.m_maxX > (int)modifiedBlockMaxX[num75])
          {
            modifiedBlockMaxX[num75] = (short)heightsModified.m_maxX;
          }
        }
      }
      // Second sweep over the same patches, turning the accumulated temp samples into stored data.
      for (int num76 = num5; num76 <= num6; num76++)
      {
        for (int num77 = num3; num77 <= num4; num77++)
        {
          int num78 = num76 * 9 + num77;
          int num79 = instance.m_patches[num78].m_simDetailIndex;
          if (instance.m_modifyingHeights)
          {
            int num80 = Mathf.Max(heightsModified.m_minX - num77 * num, 0);
            int num81 = Mathf.Min(heightsModified.m_maxX - num77 * num, num);
            int num82 = Mathf.Max(heightsModified.m_minZ - num76 * num, 0);
            int num83 = Mathf.Min(heightsModified.m_maxZ - num76 * num, num);
            int num84 = (heightsModified.m_maxX - heightsModified.m_minX << 2) + 1;
            int num85 = num77 * num;
            int num86 = num76 * num;
            for (int num87 = num82; num87 <= num83; num87++)
            {
              for (int num88 = num80; num88 <= num81; num88++)
              {
                HeightModification heightModification3 = tempHeights[(num87 + num76 * num - heightsModified.m_minZ << 2) * num84 + (num88 + num77 * num - heightsModified.m_minX << 2)];
                // Weighted average first, then the secondary range, then the primary range, so
                // primary limits win any conflict. Example: target 400 with divider 4 gives 100.
                // With a primary range of 0..1024 it stays 100 and is stored as (int)(100 * 64) =
                // 6400, clamped to 0..65535.
                float num89 = heightModification3.m_target / heightModification3.m_divider;
                num89 = Mathf.Max(num89, heightModification3.m_secondaryMin);
                num89 = Mathf.Min(num89, heightModification3.m_secondaryMax);
                num89 = Mathf.Max(num89, heightModification3.m_primaryMin);
                num89 = Mathf.Min(num89, heightModification3.m_primaryMax);
                int num90 = (num86 + num87) * 1081 + num88 + num85;
                ushort num91 = (ushort)Mathf.Clamp((int)(num89 * 65536f / 1024f), 0, 65535);
                finalHeights[num90] = num91;
                // The block target starts from the final height. It is raised to the block height,
                // lowered to the dig height, then capped again by the primary maximum, so
                // primaryMax bounds both outputs.
                num89 = Mathf.Max(num89, heightModification3.m_blockHeight);
                num89 = Mathf.Min(num89, heightModification3.m_digHeight);
                num89 = Mathf.Min(num89, heightModification3.m_primaryMax);
                num91 = (ushort)Mathf.Clamp((int)(num89 * 65536f / 1024f), 0, 65535);
                blockHeightTargets[num90] = num91;
              }
            }
          }
          if (num79 != 0)
          {
            if (instance.m_modifyingHeights)
            {
              int num92 = Mathf.Max((heightsModified.m_minX << 2) - num77 * 480, 0);
              int num93 = Mathf.Min((heightsModified.m_maxX << 2) - num77 * 480, 480);
              int num94 = Mathf.Max((heightsModified.m_minZ << 2) - num76 * 480, 0);
              int num95 = Mathf.Min((heightsModified.m_maxZ << 2) - num76 * 480, 480);
              int num96 = (heightsModified.m_maxX - heightsModified.m_minX << 2) + 1;
              // Detail heights use a 481x481 slot per patch at (index - 1). The resolve mirrors
              // the coarse one at every 4x sample, including the shared border at 480.
              int num97 = (num79 - 1) * 481 * 481;
              for (int num98 = num94; num98 <= num95; num98++)
              {
                for (int num99 = num92; num99 <= num93; num99++)
                {
                  HeightModification heightModification4 = tempHeights[(num98 + num76 * 480 - (heightsModified.m_minZ << 2)) * num96 + num99 + num77 * 480 - (heightsModified.m_minX << 2)];
                  float num100 = heightModification4.m_target / heightModification4.m_divider;
                  num100 = Mathf.Max(num100, heightModification4.m_secondaryMin);
                  num100 = Mathf.Min(num100, heightModification4.m_secondaryMax);
                  num100 = Mathf.Max(num100, heightModification4.m_primaryMin);
                  num100 = Mathf.Min(num100, heightModification4.m_primaryMax);
                  float num101 = num100 * 65536f / 1024f;
                  int num102 = num97 + num98 * 481 + num99;
                  detailHeights[num102] = (ushort)Mathf.Clamp((int)num101, 0, 65535);
                  num100 = Mathf.Max(num100, heightModification4.m_blockHeight);
                  num100 = Mathf.Min(num100, heightModification4.m_digHeight);
                  num100 = Mathf.Min(num100, heightModification4.m_primaryMax);
                  float num103 = num100 * 65536f / 1024f;
                  detailHeights2[num102] = (ushort)Mathf.Clamp((int)num103, 0, 65535);
                }
              }
            }
            if (instance.m_modifyingSurface)
            {
              int num104 = Mathf.Max((surfaceModified.m_minX << 2) - num77 * 480, 0);
              int num105 = Mathf.Min((surfaceModified.m_maxX << 2) - num77 * 480, 479);
              int num106 = Mathf.Max((surfaceModified.m_minZ << 2) - num76 * 480, 0);
              int num107 = Mathf.Min((surfaceModified.m_maxZ << 2) - num76 * 480, 479);
              int num108 = (surfaceModified.m_maxX - surfaceModified.m_minX << 2) + 1;
              // Surface cells are copied directly from the temp buffer into this detail patch's
              // 480x480 slot.
              int num109 = (num79 - 1) * 480 * 480;
              for (int num110 = num106; num110 <= num107; num110++)
              {
                for (int num111 = num104; num111 <= num105; num111++)
                {
                  TerrainManager.SurfaceCell surfaceCell2 = tempSurface[(num110 + num76 * 480 - (surfaceModified.m_minZ << 2)) * num108 + num111 + num77 * 480 - (surfaceModified.m_minX << 2)];
                  detailSurface[num109 + num110 * 480 + num111] = surfaceCell2;
                }
              }
            }
            if (instance.m_modifyingZones)
            {
              int num112 = Mathf.Max((zonesModified.m_minX << 2) - num77 * 480, 0);
              int num113 = Mathf.Min((zonesModified.m_maxX << 2) - num77 * 480, 479);
              int num114 = Mathf.Max((zonesModified.m_minZ << 2) - num76 * 480, 0);
              int num115 = Mathf.Min((zonesModified.m_maxZ << 2) - num76 * 480, 479);
              int num116 = (zonesModified.m_maxX - zonesModified.m_minX << 2) + 1;
              int num117 = (num79 - 1) * 480 * 480;
              for (int num118 = num114; num118 <= num115; num118++)
              {
                for (int num119 = num112; num119 <= num113; num119++)
                {
                  ZoneModification zoneModification2 = tempZones[(num118 + num76 * 480 - (zonesModified.m_minZ << 2)) * num116 + num119 + num77 * 480 - (zonesModified.m_minX << 2)];
                  // Zone cells keep the angle, zone and offsets. m_minD2 only ranks quads during
                  // ApplyQuad and is dropped here.
                  var zoneCell = default(TerrainManager.ZoneCell);
                  zoneCell.m_angle = zoneModification2.m_angle;
                  zoneCell.m_zone = zoneModification2.m_zone;
                  zoneCell.m_offsetX = zoneModification2.m_offsetX;
                  zoneCell.m_offsetZ = zoneModification2.m_offsetZ;
                  detailZones[num117 + num118 * 480 + num119] = zoneCell;
                }
              }
            }
          }
        }
      }
      // Called with the height area whether or not heights are pending.
      instance.UpdateBounds(heightsModified.m_minX, heightsModified.m_minZ, heightsModified.m_maxX, heightsModified.m_maxZ);
      for (int num120 = num5; num120 <= num6; num120++)
      {
        for (int num121 = num3; num121 <= num4; num121++)
        {
          int num122 = num120 * 9 + num121;
          // Retries TryEnter with the simulation timeout until the lock is acquired; the body runs
          // only while the lock is held, and finally releases it.
          while (!Monitor.TryEnter(instance.m_patches[num122].m_modifiedLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
          {
          }
          try
          {
            if (instance.m_modifyingHeights)
            {
              // Both the height area and the surface area are merged into the patch's
              // m_surfaceModified; zones have their own area.
              instance.m_patches[num122].m_surfaceModified.AddArea(heightsModified);
            }
            if (instance.m_modifyingSurface)
            {
              instance.m_patches[num122].m_surfaceModified.AddArea(surfaceModified);
            }
            if (instance.m_modifyingZones)
            {
              instance.m_patches[num122].m_zonesModified.AddArea(zonesModified);
            }
            // Copies the simulation detail index into m_tmpDetailIndex under the same lock as the
            // area updates.
            instance.m_patches[num122].m_tmpDetailIndex = instance.m_patches[num122].m_simDetailIndex;
          }
          finally
          {
            Monitor.Exit(instance.m_patches[num122].m_modifiedLock);
          }
        }
      }
      // Second listener call, made after all stored data and patch areas are updated.
      TerrainManager.Managers_AfterTerrainUpdate(heightsModified, surfaceModified, zonesModified);
      if (instance.m_modifyingHeights)
      {
        // The wrapper receives the height area's world-space bounds (m_min, m_max), not cell
        // indices.
        instance.m_TerrainWrapper.OnAfterHeightsModified(heightsModified.m_min.x, heightsModified.m_min.z, heightsModified.m_max.x, heightsModified.m_max.z);
      }
      // Clearing the flags and resetting the areas ends the pass. The next UpdateArea starts a
      // fresh accumulation, and the zone ApplyQuad returns early until then.
      instance.m_modifyingHeights = false;
      instance.m_modifyingSurface = false;
      instance.m_modifyingZones = false;
      heightsModified.Reset();
      surfaceModified.Reset();
      zonesModified.Reset();
  }

  /// <summary>
  /// Paints one zone quad into the temp zone buffer, grown by up to 4 units outward. Per cell, the
  /// quad with the smallest squared outside distance wins, and ties go to the later call. The
  /// corners must wind so that the cross-product test below is negative outside each edge. Does
  /// nothing unless zones are pending.
  /// </summary>
  public static void ApplyQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, ItemClass.Zone zone, bool occupied, float angle, Vector2 pos, Vector2 xDir, Vector2 zDir, int xs, int xe, int zs, int ze)
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      var zonesModified = instance.m_zonesModified;
      ZoneModification[] tempZones = instance.m_tempZones;
      if (!instance.m_modifyingZones)
      {
        return;
      }
      // Bounding box in 4-unit zone samples: world / 4 + 2160 puts world 0 at sample 2160. The box
      // is then clipped to the pending zone area scaled by << 2. Example: x from -8 to 8 gives
      // samples 2158..2162.
      int num = Mathf.Max((int)(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)) / 4f + 2160f), zonesModified.m_minX << 2);
      int num2 = Mathf.Max((int)(Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)) / 4f + 2160f), zonesModified.m_minZ << 2);
      int num3 = Mathf.Min((int)(Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)) / 4f + 2160f), zonesModified.m_maxX << 2);
      int num4 = Mathf.Min((int)(Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)) / 4f + 2160f), zonesModified.m_maxZ << 2);
      // 17280 is the world width used to centre the samples: sample j's centre is j * 4 - 8640 +
      // 2. num7 = 16 is the squared 4-unit growth limit.
      float num5 = 17280f;
      int num6 = (zonesModified.m_maxX - zonesModified.m_minX << 2) + 1;
      float num7 = 4f;
      num7 *= num7;
      // The zone byte is the zone value plus 16 when occupied; the angle is scaled, rounded and
      // wrapped into a byte by & 255.
      byte b2 = (byte)((int)zone + ((!occupied) ? 0 : 16));
      byte b3 = (byte)(Mathf.RoundToInt(angle * 162.97466f) & 255);
      for (int i = num2; i <= num4; i++)
      {
        for (int j = num; j <= num3; j++)
        {
          Vector2 vector;
          vector.x = (float)j * 4f - num5 * 0.5f + 2f;
          vector.y = (float)i * 4f - num5 * 0.5f + 2f;
          float num8 = 0f;
          // Cross product of (point - a) with edge ab; a negative value puts the point outside
          // this edge, and its squared distance to the edge line raises num8. The sample is
          // skipped as soon as that maximum reaches 16.
          if ((vector.x - a.x) * (b.y - a.y) - (vector.y - a.y) * (b.x - a.x) < 0f)
          {
            num8 = Mathf.Max(num8, SqrOffset(a, b, vector));
            if (num8 >= num7)
            {
              continue;
            }
          }
          if ((vector.x - b.x) * (c.y - b.y) - (vector.y - b.y) * (c.x - b.x) < 0f)
          {
            num8 = Mathf.Max(num8, SqrOffset(b, c, vector));
            if (num8 >= num7)
            {
              continue;
            }
          }
          if ((vector.x - c.x) * (d.y - c.y) - (vector.y - c.y) * (d.x - c.x) < 0f)
          {
            num8 = Mathf.Max(num8, SqrOffset(c, d, vector));
            if (num8 >= num7)
            {
              continue;
            }
          }
          if ((vector.x - d.x) * (a.y - d.y) - (vector.y - d.y) * (a.x - d.x) < 0f)
          {
            num8 = Mathf.Max(num8, SqrOffset(d, a, vector));
            if (num8 >= num7)
            {
              continue;
            }
          }
          // Only an equally close or closer quad overwrites the cell; otherwise the existing value
          // is written back unchanged.
          int num9 = (i - (zonesModified.m_minZ << 2)) * num6 + (j - (zonesModified.m_minX << 2));
          ZoneModification zoneModification = tempZones[num9];
          Vector2 vector2;
          if (num8 <= zoneModification.m_minD2)
          {
            vector2 = new Vector2(pos.x - vector.x, pos.y - vector.y);
            // Projects the offset from the cell centre to pos onto xDir and zDir, scales it by
            // 1/64, rounds to a whole step and clamps to xs..xe and zs..ze. Subtracting that
            // snapped point leaves the cell's residual offset.
            float num10 = Mathf.Clamp(Mathf.Round((vector2.x * xDir.x + vector2.y * xDir.y) * 0.015625f), (float)xs, (float)xe);
            float num11 = Mathf.Clamp(Mathf.Round((vector2.x * zDir.x + vector2.y * zDir.y) * 0.015625f), (float)zs, (float)ze);
            vector2.x -= num10 * xDir.x + num11 * zDir.x;
            vector2.y -= num10 * xDir.y + num11 * zDir.y;
            zoneModification.m_angle = b3;
            zoneModification.m_zone = b2;
            // The residual is scaled by 15.9375 and rounded into a signed byte.
            zoneModification.m_offsetX = (sbyte)Mathf.RoundToInt(vector2.x * 15.9375f);
            zoneModification.m_offsetZ = (sbyte)Mathf.RoundToInt(vector2.y * 15.9375f);
            zoneModification.m_minD2 = num8;
          }
          tempZones[num9] = zoneModification;
        }
      }
  }

  /// <summary>
  /// For unit vectors this returns the sine of the angle between them, sqrt(1 - cos²), floored at
  /// 0.1. Dividing an inset distance by it gives how far to slide a corner along the neighbouring
  /// edge. At 90 degrees an inset of 4 stays 4, at 30 degrees it becomes 8, and nearly parallel
  /// edges are capped at 10 times the inset.
  /// </summary>
  private static float GetAdjustedLength(Vector2 a, Vector2 b)
  {
      float num = a.x * b.x + a.y * b.y;
      return Mathf.Max(0.1f, Mathf.Sqrt(1f - num * num));
  }

  /// <summary>
  /// Routes one 3D quad to the height painter and the surface painter, each only when its channel
  /// is pending and some of its flags are requested. Heights get no height array, so their levels
  /// come from the quad's planes.
  /// </summary>
  public static void ApplyQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Edges edges, Heights heights, Surface surface)
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      if (instance.m_modifyingHeights && heights != Heights.None)
      {
        ApplyQuad(a, b, c, d, edges, heights, null);
      }
      if (instance.m_modifyingSurface && surface != Surface.None)
      {
        // With inset edges (edges set and no Expand), Clip is painted in a separate call from the
        // other surface flags, because the surface painter insets Clip edges by 5.5 instead of 4.
        // Without insets, one call covers all flags.
        if (edges != Edges.None && (edges & Edges.Expand) == Edges.None)
        {
          if ((surface & Surface.Clip) != Surface.None)
          {
            ApplyQuad(Quad2.XZ(a, b, c, d), edges, surface & Surface.Clip);
          }
          if ((surface & ~Surface.Clip) != Surface.None)
          {
            ApplyQuad(Quad2.XZ(a, b, c, d), edges, surface & ~Surface.Clip);
          }
        }
        else
        {
          ApplyQuad(Quad2.XZ(a, b, c, d), edges, surface);
        }
      }
  }

  /// <summary>
  /// Squared distance from p to the infinite line through a and b, found by projecting a - p onto
  /// ab and removing that component. Example: a (0,0), b (10,0), p (3,4) gives projection factor
  /// -0.3, residual (0,-4) and result 16. If a equals b, the division is skipped and the result is
  /// |a - p|².
  /// </summary>
  private static float SqrOffset(Vector2 a, Vector2 b, Vector2 p)
  {
      float num = b.x - a.x;
      float num2 = b.y - a.y;
      float num3 = a.x - p.x;
      float num4 = a.y - p.y;
      float num5 = num * num3 + num2 * num4;
      float num6 = num * num + num2 * num2;
      if (num6 != 0f)
      {
        num5 /= num6;
      }
      float num7 = num3 - num * num5;
      float num8 = num4 - num2 * num5;
      return num7 * num7 + num8 * num8;
  }

  /// <summary>
  /// Same distance to a line, measured in the XZ plane from the edge vector and a - point; Y is
  /// ignored.
  /// </summary>
  private static float SqrOffset(Vector3 ab, Vector3 pa)
  {
      float num = ab.x * pa.x + ab.z * pa.z;
      float num2 = ab.x * ab.x + ab.z * ab.z;
      if (num2 != 0f)
      {
        num /= num2;
      }
      float num3 = pa.x - ab.x * num;
      float num4 = pa.z - ab.z * num;
      return num3 * num3 + num4 * num4;
  }

  /// <summary>
  /// Solves r = u*a + v*b in XZ and returns only the vertical term: MathUtils.Determinant3x3(a, b,
  /// r) divided by the XZ cross product of a and b. ApplyQuad uses it as the height of the quad's
  /// plane at the point. If a and b are parallel in XZ, the result is 0.
  /// </summary>
  private static float SolveDown(Vector3 a, Vector3 b, Vector3 r)
  {
      float num = a.x * b.z - a.z * b.x;
      if (num == 0f)
      {
        return 0f;
      }
      return MathUtils.Determinant3x3(a, b, r) / num;
  }

  /// <summary>
  /// Cramer's rule on the XZ components gives u and v, the multiples of a and b that reach r; t is
  /// the same vertical term as above. All three are 0 when a and b are parallel in XZ.
  /// </summary>
  public static void SolveDown(Vector3 a, Vector3 b, Vector3 r, out float u, out float v, out float t)
  {
      float num = a.x * b.z - a.z * b.x;
      if (num == 0f)
      {
        u = 0f;
        v = 0f;
        t = 0f;
        return;
      }
      num = 1f / num;
      u = (r.x * b.z - r.z * b.x) * num;
      v = (a.x * r.z - a.z * r.x) * num;
      t = MathUtils.Determinant3x3(a, b, r) * num;
  }

  /// <summary>
  /// Paints one quad into the temp height buffer. Flagged edges are softened: pushed out and
  /// blended over a falloff band. Unflagged edges cut hard. Inside the inner radius, the requested
  /// Heights flags set targets and limits; in the outer band, only level flags add a fading weight.
  /// A non-null heightArray is a 17x17 grid of offsets added to the quad's plane.
  /// </summary>
  public static void ApplyQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Edges edges, Heights heights, float[] heightArray)
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      TerrainArea area = instance.m_heightsModified;
      HeightModification[] array = instance.m_tempHeights;
      float num;
      float num2;
      // Inner radius num is 0 when digging or for a secondary-only level. It is 5.656854 where the
      // quad centre has detail mapping, and 4 * sqrt(2) * 4 ≈ 22.63 otherwise, four times the
      // detail value.
      if ((heights & (Heights.DigHeight)) != Heights.None)
      {
          num = 0f;
      }
      else if ((heights & (Heights.PrimaryLevel | Heights.SecondaryLevel)) == Heights.SecondaryLevel)
      {
          num = 0f;
      }
      else if (instance.HasDetailMapping((a + b + c + d) * 0.25f))
      {
          num = 5.656854f;
      }
      else
      {
          num = 4f * Mathf.Sqrt(2f) * 4f;
      }
      // Outer radius num2 adds a 12-unit blend band for level requests; other flags get no band
      // beyond num.
      if ((heights & (Heights.PrimaryLevel | Heights.SecondaryLevel)) != Heights.None)
      {
          num2 = num + 12f;
      }
      else
      {
          num2 = num;
      }
      Vector3 vector = a;
      Vector3 vector2 = b;
      Vector3 vector3 = c;
      Vector3 vector4 = d;
      // Each flagged edge is pushed outward by num2 along its two neighbouring edges, so the
      // bounding box below covers the whole falloff band. AB moves back along d - a and c - b, and
      // CD moves forward along the same directions.
      if ((edges & (Edges.AB | Edges.CD)) != Edges.None)
      {
          Vector3 vector5 = (c - b).normalized * num2;
          Vector3 vector6 = (d - a).normalized * num2;
          if ((edges & Edges.AB) != Edges.None)
          {
              vector -= vector6;
              vector2 -= vector5;
          }
          if ((edges & Edges.CD) != Edges.None)
          {
              vector4 += vector6;
              vector3 += vector5;
          }
      }
      if ((edges & (Edges.BC | Edges.DA)) != Edges.None)
      {
          Vector3 vector7 = (b - a).normalized * num2;
          Vector3 vector8 = (d - c).normalized * num2;
          if ((edges & Edges.BC) != Edges.None)
          {
              vector2 += vector7;
              vector3 -= vector8;
          }
          if ((edges & Edges.DA) != Edges.None)
          {
              vector -= vector7;
              vector4 += vector8;
          }
      }
      // Bounding box in 4-unit height samples, clipped to the pending area; the minimum starts one
      // sample past the truncated value. Sample j sits at world j * 4 - 8640, on vertices rather
      // than cell centres.
      int num3 = Mathf.Max((int)(Mathf.Min(Mathf.Min(vector.x, vector2.x), Mathf.Min(vector3.x, vector4.x)) / 4f + 2160f) + 1, area.m_minX << 2);
      int num4 = Mathf.Max((int)(Mathf.Min(Mathf.Min(vector.z, vector2.z), Mathf.Min(vector3.z, vector4.z)) / 4f + 2160f) + 1, area.m_minZ << 2);
      int num5 = Mathf.Min((int)(Mathf.Max(Mathf.Max(vector.x, vector2.x), Mathf.Max(vector3.x, vector4.x)) / 4f + 2160f), area.m_maxX << 2);
      int num6 = Mathf.Min((int)(Mathf.Max(Mathf.Max(vector.z, vector2.z), Mathf.Max(vector3.z, vector4.z)) / 4f + 2160f), area.m_maxZ << 2);
      float num7 = 17280f;
      int num8 = (area.m_maxX - area.m_minX << 2) + 1;
      num *= num;
      num2 *= num2;
      // num and num2 are now squared radii, and edges is inverted so its bits mark the edges that
      // cut hard.
      edges = ~edges;
      Vector3 vector9 = b - a;
      Vector3 vector10 = c - b;
      Vector3 vector11 = d - c;
      Vector3 vector12 = a - d;
      Vector3 vector13 = c - a;
      for (int i = num4; i <= num6; i++)
      {
        for (int j = num3; j <= num5; j++)
        {
          Vector3 point;
          point.x = (float)j * 4f - num7 * 0.5f;
          point.y = 0f;
          point.z = (float)i * 4f - num7 * 0.5f;
          Edges edges2 = Edges.None;
          // A point outside any hard edge is dropped at once. A point outside a soft edge has that
          // edge recorded in edges2 for the falloff test.
          if ((point.x - a.x) * vector9.z - (point.z - a.z) * vector9.x < 0f)
          {
            edges2 |= Edges.AB;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          if ((point.x - b.x) * vector10.z - (point.z - b.z) * vector10.x < 0f)
          {
            edges2 |= Edges.BC;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          if ((point.x - c.x) * vector11.z - (point.z - c.z) * vector11.x < 0f)
          {
            edges2 |= Edges.CD;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          if ((point.x - d.x) * vector12.z - (point.z - d.z) * vector12.x < 0f)
          {
            edges2 |= Edges.DA;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          // Largest squared distance past any soft edge the point lies outside of; points inside
          // every edge keep 0. At or beyond num2 the point is outside the band and is skipped.
          float num9 = 0f;
          if ((edges2 & Edges.AB) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector9, a - point));
            if (num9 >= num2)
            {
              continue;
            }
          }
          if ((edges2 & Edges.BC) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector10, b - point));
            if (num9 >= num2)
            {
              continue;
            }
          }
          if ((edges2 & Edges.CD) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector11, c - point));
            if (num9 >= num2)
            {
              continue;
            }
          }
          if ((edges2 & Edges.DA) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector12, d - point));
            if (num9 >= num2)
            {
              continue;
            }
          }
          float num10;
          if (heightArray != null)
          {
            float num11;
            float num12;
            float num13;
            // With a height array, u and v are the point's positions along ab and along ad (v is
            // negated because the axis passed is a - d). Both are scaled to 0..16 grid units and
            // clamped, and t is the plane height at the point.
            SolveDown(vector9, vector12, point - a, out num11, out num12, out num13);
            float v = Mathf.Clamp(num12 * -4f * 4f, 0f, 16f);
            float u = Mathf.Clamp(num11 * 4f * 4f, 0f, 16f);
            // Cell indices are clamped to 0..15 so the +1 neighbours stay inside the 17-wide
            // array; rows follow u and columns follow v.
            int num14 = Mathf.Clamp(Mathf.FloorToInt(v), 0, 15);
            int num15 = Mathf.Clamp(Mathf.FloorToInt(u), 0, 15);
            float num16 = heightArray[num15 * 17 + num14];
            float num17 = heightArray[num15 * 17 + num14 + 1];
            float num18 = heightArray[(num15 + 1) * 17 + num14];
            float num19 = heightArray[(num15 + 1) * 17 + num14 + 1];
            num16 += (num17 - num16) * (v - (float)num14);
            num18 += (num19 - num18) * (v - (float)num14);
            // Bilinear blend of the four grid values, added to the plane height. Example: v = 2.5
            // between values 1 and 3 gives 2. If the added offset is below 0.01 the point is
            // skipped, so zero entries leave the terrain alone.
            num10 = num13 + (num16 + (num18 - num16) * (u - (float)num15));
            if (num10 < num13 + 0.01f)
            {
              continue;
            }
          }
          else if ((point.x - a.x) * vector13.z - (point.z - a.z) * vector13.x < 0f)
          {
            // Without an array, the quad is split along diagonal a-c. Points on the side the cross
            // product marks negative take the plane through a, b and c; the rest take the plane
            // through a, c and d.
            num10 = SolveDown(vector9, vector10, point - b);
          }
          else
          {
            num10 = SolveDown(vector12, vector11, point - d);
          }
          int num20 = (i - (area.m_minZ << 2)) * num8 + (j - (area.m_minX << 2));
          HeightModification heightModification = array[num20];
          // Within the inner radius, every requested flag applies fully. Level flags push min up
          // and max down to this height, and add the height with weight 4. If quads at different
          // heights meet, primaryMin ends above primaryMax, and the resolve step returns
          // primaryMax, the lowest of those heights.
          if (num9 <= num)
          {
            if ((heights & Heights.PrimaryLevel) != Heights.None)
            {
              heightModification.m_primaryMin = Mathf.Max(heightModification.m_primaryMin, num10);
              heightModification.m_primaryMax = Mathf.Min(heightModification.m_primaryMax, num10);
              heightModification.m_target += num10 * 4f;
              heightModification.m_divider += 4f;
            }
            if ((heights & Heights.SecondaryLevel) != Heights.None)
            {
              heightModification.m_secondaryMin = Mathf.Max(heightModification.m_secondaryMin, num10);
              heightModification.m_secondaryMax = Mathf.Min(heightModification.m_secondaryMax, num10);
              heightModification.m_target += num10 * 4f;
              heightModification.m_divider += 4f;
            }
            if ((heights & Heights.PrimaryMax) != Heights.None)
            {
              heightModification.m_primaryMax = Mathf.Min(heightModification.m_primaryMax, num10);
            }
            if ((heights & Heights.BlockHeight) != Heights.None)
            {
              heightModification.m_blockHeight = Mathf.Max(heightModification.m_blockHeight, num10);
            }
            if ((heights & Heights.DigHeight) != Heights.None)
            {
              heightModification.m_digHeight = Mathf.Min(heightModification.m_digHeight, num10);
            }
            if ((heights & Heights.SecondaryMin) != Heights.None)
            {
              heightModification.m_secondaryMin = Mathf.Max(heightModification.m_secondaryMin, num10);
            }
            if ((heights & Heights.SecondaryMax) != Heights.None)
            {
              heightModification.m_secondaryMax = Mathf.Min(heightModification.m_secondaryMax, num10);
            }
            if ((heights & Heights.RawHeight) != Heights.None)
            {
              uint num21 = 3u;
              // RawHeight writes straight into RawHeights2, bypassing the temp buffer. It writes
              // only at samples whose two indices are both multiples of 4, which are the coarse
              // vertices; >> 2 turns them back into coarse indices.
              if ((j & num21) == 0L && (i & num21) == 0L)
              {
                int x = j >> 2;
                int y = i >> 2;
                instance.RawHeights2[y * 1081 + x] = (ushort)Mathf.Clamp((int)(num10 * 65536f / 1024f), 0, 65535);
              }
            }
          }
          else if ((heights & (Heights.PrimaryLevel | Heights.SecondaryLevel)) != Heights.None)
          {
            // Outer-band weight: with s = distance - 5.656854, weight = max(0, (sqrt(12 / max(s,
            // 0.18787879)) * 0.5 - 0.5) * 4). Example: s = 3 gives 2, s = 12 gives 0, and s at the
            // floor gives about 14. Influence therefore fades to nothing 12 units past 5.656854.
            float num22 = Mathf.Sqrt(num9) - 5.656854f;
            float num23 = Mathf.Sqrt(12f / Mathf.Max(0.18787879f, num22)) * 0.5f - 0.5f;
            num23 = Mathf.Max(0f, num23 * 4f);
            heightModification.m_target += num10 * num23;
            heightModification.m_divider += num23;
          }
          array[num20] = heightModification;
        }
      }
  }

  /// <summary>
  /// Paints surface channels for one 2D quad, with y standing for world Z. Flagged edges get an
  /// 8-unit linear fade; without Expand they are first pulled inward by 4 (5.5 for Clip). Channel
  /// values only rise, since each becomes the max of its old value and this quad's strength.
  /// </summary>
  private static void ApplyQuad(Quad2 quad, Edges edges, Surface surface)
  {
      TerrainManager instance = Singleton<TerrainManager>.instance;
      TerrainArea area = instance.m_surfaceModified;
      TerrainManager.SurfaceCell[] tempSurface = instance.m_tempSurface;
      float num = 8f;
      Vector2 vector = quad.a;
      Vector2 vector2 = quad.b;
      Vector2 vector3 = quad.c;
      Vector2 vector4 = quad.d;
      if ((edges & (Edges.AB | Edges.CD)) != Edges.None)
      {
          Vector2 vector5 = (quad.c - quad.b).normalized * num;
          Vector2 vector6 = (quad.d - quad.a).normalized * num;
          if ((edges & Edges.AB) != Edges.None)
          {
              vector -= vector6;
              vector2 -= vector5;
          }
          if ((edges & Edges.CD) != Edges.None)
          {
              vector4 += vector6;
              vector3 += vector5;
          }
      }
      if ((edges & (Edges.BC | Edges.DA)) != Edges.None)
      {
          Vector2 vector7 = (quad.b - quad.a).normalized * num;
          Vector2 vector8 = (quad.d - quad.c).normalized * num;
          if ((edges & Edges.BC) != Edges.None)
          {
              vector2 += vector7;
              vector3 -= vector8;
          }
          if ((edges & Edges.DA) != Edges.None)
          {
              vector -= vector7;
              vector4 += vector8;
          }
      }
      // The ± 0.5 rounds the box ends to the nearest sample indices before clipping them to the
      // pending surface area.
      int num2 = Mathf.Max((int)(Mathf.Min(Mathf.Min(vector.x, vector2.x), Mathf.Min(vector3.x, vector4.x)) / 4f + 2160f + 0.5f), area.m_minX << 2);
      int num3 = Mathf.Max((int)(Mathf.Min(Mathf.Min(vector.y, vector2.y), Mathf.Min(vector3.y, vector4.y)) / 4f + 2160f + 0.5f), area.m_minZ << 2);
      int num4 = Mathf.Min((int)(Mathf.Max(Mathf.Max(vector.x, vector2.x), Mathf.Max(vector3.x, vector4.x)) / 4f + 2160f - 0.5f), area.m_maxX << 2);
      int num5 = Mathf.Min((int)(Mathf.Max(Mathf.Max(vector.y, vector2.y), Mathf.Max(vector3.y, vector4.y)) / 4f + 2160f - 0.5f), area.m_maxZ << 2);
      float num6 = 17280f;
      int num7 = (area.m_maxX - area.m_minX << 2) + 1;
      num *= num;
      // Each edge gets its own copy of its two endpoints, so each edge can be inset independently
      // of the others.
      Vector2 vector9 = quad.a;
      Vector2 vector10 = quad.b;
      Vector2 vector11 = quad.b;
      Vector2 vector12 = quad.c;
      Vector2 vector13 = quad.c;
      Vector2 vector14 = quad.d;
      Vector2 vector15 = quad.d;
      Vector2 vector16 = quad.a;
      if (edges != Edges.None && (edges & Edges.Expand) == Edges.None)
      {
          float num8 = 4f;
          if ((surface & Surface.Clip) != Surface.None)
          {
              num8 = 5.5f;
          }
          Vector2 lhs = (quad.b - quad.a).normalized;
          Vector2 lhs2 = (quad.c - quad.b).normalized;
          Vector2 lhs3 = (quad.d - quad.c).normalized;
          Vector2 lhs4 = (quad.a - quad.d).normalized;
          if ((edges & Edges.AB) != Edges.None)
          {
              // Slides a toward d and b toward c by num8 / sine, which moves edge AB inward by
              // num8 measured perpendicular to it. If the moved endpoints reverse along AB, the
              // quad is too thin for this inset and nothing is painted. The same check applies to
              // each edge below.
              vector9 -= lhs4 * (num8 / GetAdjustedLength(lhs4, lhs));
              vector10 += lhs2 * (num8 / GetAdjustedLength(lhs2, lhs));
              if ((vector10.x - vector9.x) * lhs.x + (vector10.y - vector9.y) * lhs.y <= 0f)
              {
                  return;
              }
          }
          if ((edges & Edges.BC) != Edges.None)
          {
              vector11 -= lhs * (num8 / GetAdjustedLength(lhs, lhs2));
              vector12 += lhs3 * (num8 / GetAdjustedLength(lhs3, lhs2));
              if ((vector12.x - vector11.x) * lhs2.x + (vector12.y - vector11.y) * lhs2.y <= 0f)
              {
                  return;
              }
          }
          if ((edges & Edges.CD) != Edges.None)
          {
              vector13 -= lhs2 * (num8 / GetAdjustedLength(lhs2, lhs3));
              vector14 += lhs4 * (num8 / GetAdjustedLength(lhs4, lhs3));
              if ((vector14.x - vector13.x) * lhs3.x + (vector14.y - vector13.y) * lhs3.y <= 0f)
              {
                  return;
              }
          }
          if ((edges & Edges.DA) != Edges.None)
          {
              vector15 -= lhs3 * (num8 / GetAdjustedLength(lhs3, lhs4));
              vector16 += lhs * (num8 / GetAdjustedLength(lhs, lhs4));
              if ((vector16.x - vector15.x) * lhs4.x + (vector16.y - vector15.y) * lhs4.y <= 0f)
              {
                  return;
              }
          }
      }
      // From here on, set bits in edges mark hard edges; a sample outside one of them is skipped,
      // as in the height painter.
      edges = ~edges;
      for (int i = num3; i <= num5; i++)
      {
        for (int j = num2; j <= num4; j++)
        {
          Vector2 point;
          point.x = (float)j * 4f - num6 * 0.5f + 2f;
          point.y = (float)i * 4f - num6 * 0.5f + 2f;
          Edges edges2 = Edges.None;
          if ((point.x - vector9.x) * (vector10.y - vector9.y) - (point.y - vector9.y) * (vector10.x - vector9.x) < 0f)
          {
            edges2 |= Edges.AB;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          if ((point.x - vector11.x) * (vector12.y - vector11.y) - (point.y - vector11.y) * (vector12.x - vector11.x) < 0f)
          {
            edges2 |= Edges.BC;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          if ((point.x - vector13.x) * (vector14.y - vector13.y) - (point.y - vector13.y) * (vector14.x - vector13.x) < 0f)
          {
            edges2 |= Edges.CD;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          if ((point.x - vector15.x) * (vector16.y - vector15.y) - (point.y - vector15.y) * (vector16.x - vector15.x) < 0f)
          {
            edges2 |= Edges.DA;
            if ((edges & edges2) != Edges.None)
            {
              continue;
            }
          }
          float num9 = 0f;
          if ((edges2 & Edges.AB) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector9, vector10, point));
            if (num9 >= num)
            {
              continue;
            }
          }
          if ((edges2 & Edges.BC) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector11, vector12, point));
            if (num9 >= num)
            {
              continue;
            }
          }
          if ((edges2 & Edges.CD) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector13, vector14, point));
            if (num9 >= num)
            {
              continue;
            }
          }
          if ((edges2 & Edges.DA) != Edges.None)
          {
            num9 = Mathf.Max(num9, SqrOffset(vector15, vector16, point));
            if (num9 >= num)
            {
              continue;
            }
          }
          int num10 = (i - (area.m_minZ << 2)) * num7 + (j - (area.m_minX << 2));
          TerrainManager.SurfaceCell surfaceCell = tempSurface[num10];
          // Strength falls linearly from 1 on the edge line to 0 at 8 units outside. Example: 2
          // units out gives 1 - sqrt(4 / 64) = 0.75, written as 191 for full channels because the
          // cast truncates.
          float num11 = 1f - Mathf.Sqrt(num9 / num);
          if ((surface & Surface.Clip) != Surface.None)
          {
            surfaceCell.m_clipped = (byte)Mathf.Max((float)surfaceCell.m_clipped, num11 * 255f);
          }
          if ((surface & Surface.PavementA) != Surface.None)
          {
            surfaceCell.m_pavementA = (byte)Mathf.Max((float)surfaceCell.m_pavementA, num11 * 255f);
          }
          if ((surface & Surface.PavementB) != Surface.None)
          {
            surfaceCell.m_pavementB = (byte)Mathf.Max((float)surfaceCell.m_pavementB, num11 * 255f);
          }
          if ((surface & Surface.Ruined) != Surface.None)
          {
            surfaceCell.m_ruined = (byte)Mathf.Max((float)surfaceCell.m_ruined, num11 * 255f);
          }
          if ((surface & Surface.RuinedWeak) != Surface.None)
          {
            // RuinedWeak writes into the same ruined channel but tops out at 208 instead of 255.
            surfaceCell.m_ruined = (byte)Mathf.Max((float)surfaceCell.m_ruined, num11 * 208f);
          }
          if ((surface & Surface.Gravel) != Surface.None)
          {
            surfaceCell.m_gravel = (byte)Mathf.Max((float)surfaceCell.m_gravel, num11 * 255f);
          }
          if ((surface & Surface.Field) != Surface.None)
          {
            surfaceCell.m_field = (byte)Mathf.Max((float)surfaceCell.m_field, num11 * 255f);
          }
          tempSurface[num10] = surfaceCell;
        }
      }
  }

  /// <summary>
  /// Bit flags naming the quad edges to soften. All covers the four edges; Expand lies outside All
  /// and turns off the surface inset while keeping the outward fade.
  /// </summary>
  [Flags]
  public enum Edges
  {
    None = 0,
    AB = 1,
    BC = 2,
    CD = 4,
    DA = 8,
    All = 15,
    Expand = 0x10
  }

  /// <summary>
  /// Per-sample accumulator built during a pass and resolved into heights at the end of it.
  /// </summary>
  public struct HeightModification
  {
    /// <summary>
    /// Sum of weighted heights; the resolved height is m_target / m_divider.
    /// </summary>
    public float m_target;

    public float m_divider;

    /// <summary>
    /// Lower bound for the primary clamp; level quads raise it to their height with Max.
    /// </summary>
    public float m_primaryMin;

    /// <summary>
    /// Upper bound for the primary clamp. It is applied last and also caps the block target.
    /// </summary>
    public float m_primaryMax;

    /// <summary>
    /// The secondary bounds are applied before the primary ones, so primary limits override them.
    /// </summary>
    public float m_secondaryMin;

    public float m_secondaryMax;

    /// <summary>
    /// Floor applied only to the block-height output; the final heights ignore it.
    /// </summary>
    public float m_blockHeight;

    /// <summary>
    /// Ceiling applied only to the block-height output; dig quads lower it.
    /// </summary>
    public float m_digHeight;
  }

  /// <summary>
  /// Bit flags selecting what a height quad writes; a single quad can combine several.
  /// </summary>
  [Flags]
  public enum Heights
  {
    None = 0,
    PrimaryLevel = 1,
    SecondaryLevel = 2,
    PrimaryMax = 4,
    BlockHeight = 8,
    SecondaryMin = 0x10,
    DigHeight = 0x20,
    RawHeight = 0x40,
    SecondaryMax = 0x80,
    Any = 0xFF
  }

  /// <summary>
  /// Bit flags selecting the surface channels a quad paints. Each flag maps to one SurfaceCell
  /// field, except RuinedWeak, which shares m_ruined.
  /// </summary>
  [Flags]
  public enum Surface
  {
    None = 0,
    [EnumPosition(4)]
    Clip = 1,
    PavementA = 2,
    [EnumPosition(0)]
    PavementB = 4,
    [EnumPosition(2)]
    Ruined = 8,
    [EnumPosition(1)]
    Gravel = 0x10,
    [EnumPosition(3)]
    Field = 32,
    RuinedWeak = 64,
    Any = 0xFF
  }

  /// <summary>
  /// Per-cell zone accumulator; ApplyQuad keeps the values of the closest quad.
  /// </summary>
  public struct ZoneModification
  {
    /// <summary>
    /// Squared distance of the winning quad outside its edges; 0 for cells inside that quad.
    /// </summary>
    public float m_minD2;

    public byte m_angle;

    public byte m_zone;

    public sbyte m_offsetX;

    public sbyte m_offsetZ;
  }
}
