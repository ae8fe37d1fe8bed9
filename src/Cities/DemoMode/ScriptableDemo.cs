/*
 * Base class for scripted demo sequences that run as Unity coroutines. A subclass supplies
 * StartDemo, and the owning DemoController is attached through Initialize, which must run before
 * any helper because every helper reads the controller's fade effect or camera. The timed helpers
 * count a timer down by Time.deltaTime and yield once per frame, turning the elapsed share into a
 * 0 to 1 value, and then set the exact end value after the loop. The building and train pickers
 * scan the simulation's buffers for a random matching instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using UnityEngine;

namespace Cities.DemoMode
{
    public abstract class ScriptableDemo : ScriptableObject
    {
        /// <summary>
        /// Set only by Initialize; the helpers dereference it with no null check.
        /// </summary>
        private DemoController m_Controller;

        public abstract IEnumerator StartDemo();

        /// <summary>
        /// Wildcard value: when GetRandomBuilding receives it, the placement-style filter is
        /// skipped.
        /// </summary>
        private const ItemClass.Placement kAnyPlacement = (ItemClass.Placement)100;
        /// <summary>
        /// Wildcard value: only this exact flag combination disables the layer filter, and the
        /// protected overload always passes it.
        /// </summary>
        private const ItemClass.Layer kAnyLayer = ItemClass.Layer.PublicTransport | ItemClass.Layer.ShipPaths | ItemClass.Layer.Markers;

        #region Public Methods
        public void Initialize(DemoController controller)
        {
            m_Controller = controller;
        }
        #endregion
        #region Protected Variables
        protected bool isRunning
        {
            get
            {
                return m_Controller.isRunning;
            }
        }
        public DemoCameraController camera { get { return m_Controller.cameraController; } }
        #endregion
        #region Protected Methods
        /// <summary>
        /// Fade amount rises from 0 to 1. With time 2, after 0.5 s currentTime is 1.5, so amount is
        /// 1 - 1.5/2 = 0.25. The loop runs while currentTime &gt;= 0, so the last frame can push
        /// the amount slightly past 1; the final assignment sets exactly 1.
        /// </summary>
        protected IEnumerator FadeOut(float time)
        {
            var currentTime = time;

            while (currentTime >= 0)
            {
                currentTime -= Time.deltaTime;
                m_Controller.fadeEffect.amount = 1 - currentTime / time;
                yield return 0;
            }

            m_Controller.fadeEffect.amount = 1;
        }

        /// <summary>
        /// Mirror of FadeOut: the amount falls from 1 toward 0 and is then set to exactly 0.
        /// </summary>
        protected IEnumerator FadeIn(float time)
        {
            var currentTime = time;

            while (currentTime >= 0)
            {
                currentTime -= Time.deltaTime;
                m_Controller.fadeEffect.amount = currentTime / time;
                yield return 0;
            }

            m_Controller.fadeEffect.amount = 0;
        }

        /// <summary>
        /// Yields one frame at a time until about time seconds have passed, with no other effect.
        /// </summary>
        protected IEnumerator Wait(float time)
        {
            var currentTime = time;

            while (currentTime >= 0)
            {
                currentTime -= Time.deltaTime;
                yield return 0;
            }
        }

        /// <summary>
        /// Samples all four curves once at debugTime and applies them, then yields a single frame.
        /// </summary>
        protected IEnumerator DebugChangeFocus(float time, AnimationCurve focalDist, AnimationCurve focalSize, AnimationCurve aperture, AnimationCurve maxBlur, float debugTime)
        {
            var alpha = debugTime;
            m_Controller.cameraController.SetDOFSettings(
                    focalDist.Evaluate(alpha),
                    focalSize.Evaluate(alpha),
                    aperture.Evaluate(alpha),
                    maxBlur.Evaluate(alpha)
                    );
            yield return 0;
        }
        /// <summary>
        /// Each curve is sampled at the normalized progress from 0 to 1, so curves are expected to
        /// span that range. The final call applies the values at 1 even if the last frame skipped
        /// past it.
        /// </summary>
        protected IEnumerator ChangeFocus(float time, AnimationCurve focalDist, AnimationCurve focalSize, AnimationCurve aperture, AnimationCurve maxBlur)
        {
            var currentTime = time;

            while (currentTime >= 0)
            {
                currentTime -= Time.deltaTime;
                var alpha = 1 - currentTime / time;
                m_Controller.cameraController.SetDOFSettings(
                    focalDist.Evaluate(alpha),
                    focalSize.Evaluate(alpha),
                    aperture.Evaluate(alpha),
                    maxBlur.Evaluate(alpha)
                    );
                yield return 0;
            }
            m_Controller.cameraController.SetDOFSettings(
                    focalDist.Evaluate(1),
                    focalSize.Evaluate(1),
                    aperture.Evaluate(1),
                    maxBlur.Evaluate(1)
                    );
        }
        /// <summary>
        /// Linear version of ChangeFocus. Mathf.Lerp clamps alpha to [0,1], so an overshooting last
        /// frame still gives end values, which the final call then sets exactly.
        /// </summary>
        protected IEnumerator ChangeFocus(float time, float startFocalDist, float endFocalDist, float startFocalSize, float endFocalSize, float startAperture, float endAperture, float startMaxSize, float endMaxSize)
        {
            var currentTime = time;

            while (currentTime >= 0)
            {
                currentTime -= Time.deltaTime;
                var alpha = 1 - currentTime / time;
                m_Controller.cameraController.SetDOFSettings(
                    Mathf.Lerp(startFocalDist, endFocalDist, alpha),
                    Mathf.Lerp(startFocalSize, endFocalSize, alpha),
                    Mathf.Lerp(startAperture, endAperture, alpha),
                    Mathf.Lerp(startMaxSize, endMaxSize, alpha)
                    );
                yield return 0;
            }
            m_Controller.cameraController.SetDOFSettings(
                    endFocalDist, endFocalSize, endAperture, endMaxSize
                    );
        }

        /// <summary>
        /// Searches every layer and moves the camera to the building only if the result is a valid
        /// instance. The id is returned either way, so callers must handle an invalid one.
        /// </summary>
        protected InstanceID GetRandomBuilding(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Placement placement)
        {
            ushort optionID = GetRandomBuilding(service, subService, placement, kAnyLayer);
            var id = new InstanceID
            {
                Building = optionID
            };
            if (InstanceManager.IsValid(id))
            {
                m_Controller.cameraController.SetTarget(id, 45f, 45f, 0f);
            }
            return id;


        }

        /// <summary>
        /// Walks the building buffer in a circle from a random start and returns the first in-use
        /// slot that passes the filters. The index is incremented before it is tested, so the start
        /// slot itself is checked last. A value of 49152 wraps to 1, so slot 0 is never returned.
        /// </summary>
        private ushort GetRandomBuilding(ItemClass.Service service, ItemClass.SubService subservice, ItemClass.Placement placementStyle, ItemClass.Layer layer)
        {
            SimulationManager simulationManager = Singleton<SimulationManager>.instance;
            BuildingManager buildingManager = Singleton<BuildingManager>.instance;
            ushort buildingID = (ushort)simulationManager.m_randomizer.UInt32(1u, 49151u);
            int attempts = 0;
            // At most 49152 steps, which is enough to visit every slot from 1 to 49151 at least
            // once.
            while (attempts++ < 49152)
            {
                if (++buildingID >= 49152)
                {
                    buildingID = 1;
                }
                ushort candidateID = buildingID;
                // A slot counts as an occupied building only when its flags are not None.
                if (buildingManager.m_buildings.m_buffer[(int)candidateID].m_flags != Building.Flags.None)
                {
                    if (placementStyle != kAnyPlacement && placementStyle != buildingManager.m_buildings.m_buffer[(int)candidateID].Info.m_placementStyle)
                    {
                        continue;
                    }
                    if (layer != kAnyLayer && (buildingManager.m_buildings.m_buffer[(int)candidateID].Info.m_class.m_layer & layer) == ItemClass.Layer.None)
                    {
                        continue;
                    }
                    // Service matching: if both are None, any building matches. If a service is
                    // given, it must match, and the subservice must match too unless it is None.
                    // If only a subservice is given, that subservice alone must match.
                    if (service == ItemClass.Service.None && subservice == ItemClass.SubService.None)
                    {
                        return candidateID;
                    }
                    if (service != ItemClass.Service.None)
                    {
                        if (buildingManager.m_buildings.m_buffer[(int)candidateID].Info.GetService() == service)
                        {
                            if (subservice == ItemClass.SubService.None)
                            {
                                return candidateID;
                            }
                            if (buildingManager.m_buildings.m_buffer[(int)candidateID].Info.GetSubService() == subservice)
                            {
                                return candidateID;
                            }
                        }
                    }
                    else if (subservice != ItemClass.SubService.None && buildingManager.m_buildings.m_buffer[(int)candidateID].Info.GetSubService() == subservice)
                    {
                        return candidateID;
                    }
                }
            }
            // When nothing matches, a random index is returned without any filter or occupancy
            // check.
            return (ushort)simulationManager.m_randomizer.UInt32(1u, 49151u);
        }
        #endregion
        /// <summary>
        /// Gathers the train lines, picks one at random, then picks a random vehicle on that line.
        /// If there is no such line, it returns a default InstanceID.
        /// </summary>
        protected InstanceID GetTrain()
        {
            List<ushort> metroLines = new List<ushort>();

            var id = new InstanceID();

            for (ushort line = 1; line < 256; line++)
            {
                // The mask requires Created to be set and Temporary to be clear.
                if ((Singleton<TransportManager>.instance.m_lines.m_buffer[(int)line].m_flags & (TransportLine.Flags.Temporary | TransportLine.Flags.Created)) == TransportLine.Flags.Created)
                {
                    var info = Singleton<TransportManager>.instance.m_lines.m_buffer[line].Info;

                    if (info.m_transportType == TransportInfo.TransportType.Train)
                    {
                        metroLines.Add(line);
                    }
                }
            }

            if (metroLines.Count == 0)
            {
                return id;
            }
            // The integer Random.Range excludes its upper bound, so the index is always a valid
            // list position.
            var randLineID = UnityEngine.Random.Range(0, metroLines.Count);
            ushort lineID = metroLines[randLineID];
            var vehicleCount = Singleton<TransportManager>.instance.m_lines.m_buffer[lineID].CountVehicles(lineID);
            var vehicleIndex = UnityEngine.Random.Range(0, vehicleCount);
            var firstVehicleID = Singleton<TransportManager>.instance.m_lines.m_buffer[lineID].GetVehicle(vehicleIndex);
            // The chosen vehicle is resolved through GetFirstVehicle, and that result is what goes
            // into the returned id.
            var lastVehicleID = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[firstVehicleID].GetFirstVehicle(firstVehicleID);

            id.Vehicle = lastVehicleID;
            return id;
        }
    }
}
