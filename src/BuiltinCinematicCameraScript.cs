/*
 * Runs an endless cinematic camera. After a half-second fade-out, it keeps choosing one of four
 * shot routines at random: following a citizen, following a road, orbiting a building or following
 * a vehicle. It waits for each routine to finish before choosing the next. Each routine picks a
 * random target, fades in and starts a 10-second camera move with random distance and angles. It
 * then fades out over the last half second. If no target is found, the routine ends at once and
 * the loop draws again.
 */
using System.Collections;
using ICities;
using ColossalFramework;
using UnityEngine;

public class BuiltinCinematicCameraScript : CameraExtensionBase
{
    public BuiltinCinematicCameraScript()
    {

    }

    public override string Name()
    {
        return "Cinematic Camera";
    }

    /// <summary>
    /// The loop never exits on its own. Each pass yields until the chosen routine, including its
    /// closing fade, has completed, so shots never overlap.
    /// </summary>
    public override IEnumerator OnStart(ICamera camera)
    {
        yield return WaitForRoutineToFinish(FadeOut(0.5f));
        while (true)
        {
            int choice = Singleton<SimulationManager>.instance.m_randomizer.Int32(0, 3);

            switch (choice)
            {
                case 0:
                    yield return WaitForRoutineToFinish(StartRoutine(CitizenFollower()));
                    break;

                case 1:
                    yield return WaitForRoutineToFinish(StartRoutine(RoadFollower()));
                    break;

                case 2:
                    yield return WaitForRoutineToFinish(StartRoutine(BuildingOrbiter()));
                    break;

                case 3:
                    yield return WaitForRoutineToFinish(StartRoutine(VehicleFollower()));
                    break;
            }
        }
    }

    #region Parameters

    /// <summary>
    /// Lowest rise of the camera above its target. Every routine uses it to work out its shortest
    /// allowed distance.
    /// </summary>
    private static readonly float kMinHeight = 80;

    #endregion

    #region Camera routines

    private IEnumerator CitizenFollower()
    {
        uint citizen = GetRandomCitizen();
        if (citizen != 0)
        {
            FadeIn(1);

            float duration = 10;
            float verticalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(20, 90);
            // The rise equals distance times sin(verticalAngle), so kMinHeight divided by that
            // sine is the shortest distance that keeps the rise at least kMinHeight. At 30 degrees
            // the sine is 0.5, giving 160, so distance is drawn between 160 and 320. At 90 degrees
            // the result is exactly 80.
            int minDistance = Mathf.CeilToInt(kMinHeight / Mathf.Sin(Mathf.Deg2Rad * verticalAngle));
            float distance = Singleton<SimulationManager>.instance.m_randomizer.Int32(minDistance, minDistance * 2);
            float horizontalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(0, 359);
            FollowCitizen(citizen, duration, distance, verticalAngle, horizontalAngle, false);

            // Waiting 9.5 seconds and then fading for 0.5 makes the fade end just as the 10-second
            // move does.
            yield return Wait(duration - 0.5f);
            yield return WaitForRoutineToFinish(FadeOut(0.5f));
        }
    }

    private IEnumerator RoadFollower()
    {
        ushort roadID = GetRandomRoad();
        // A zero ID means no road was found. The routine then yields nothing, and OnStart picks
        // again straight away.
        if (roadID != 0)
        {
            FadeIn(1);

            float speed = Singleton<SimulationManager>.instance.m_randomizer.Int32(10, 30);
            float duration = 10;
            float verticalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(20, 90);
            int minDistance = Mathf.CeilToInt(kMinHeight / Mathf.Sin(Mathf.Deg2Rad * verticalAngle));
            // Road shots allow up to three times the shortest distance, wider than the doubling
            // used for citizens and vehicles.
            float distance = Singleton<SimulationManager>.instance.m_randomizer.Int32(minDistance, minDistance * 3);
            float horizontalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(0, 359);
            FollowRoad(roadID, speed, duration, distance, verticalAngle, horizontalAngle, false, (RoadJunctionHandler)null);

            yield return Wait(duration - 0.5f);
            yield return WaitForRoutineToFinish(FadeOut(0.5f));
        }
    }

    private IEnumerator VehicleFollower()
    {
        ushort vehicleID = GetRandomVehicle(Service.None, SubService.None, Level.None);
        if (vehicleID != 0)
        {
            FadeIn(1);

            float duration = 10;
            float verticalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(20, 90);
            int minDistance = Mathf.CeilToInt(kMinHeight / Mathf.Sin(Mathf.Deg2Rad * verticalAngle));
            float distance = Singleton<SimulationManager>.instance.m_randomizer.Int32(minDistance, minDistance * 2);
            float horizontalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(0, 359);
            // Bicycles always get a relativeAngle of false, while other vehicles get a random true
            // or false.
            bool relativeAngle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicleID].Info.m_vehicleType == VehicleInfo.VehicleType.Bicycle ? false : (Singleton<SimulationManager>.instance.m_randomizer.Int32(0, 1) == 0 ? false : true);
            FollowVehicle(vehicleID, duration, distance, verticalAngle, horizontalAngle, relativeAngle);

            yield return Wait(duration - 0.5f);
            yield return WaitForRoutineToFinish(FadeOut(0.5f));
        }
    }

    private IEnumerator BuildingOrbiter()
    {
        ushort buildingID = GetRandomBuilding(Service.None, SubService.None, Level.None);
        if (buildingID != 0)
        {
            FadeIn(1);

            // The speed range includes negative values and zero, unlike the road follower's
            // positive range of 10 to 30.
            float speed = Singleton<SimulationManager>.instance.m_randomizer.Int32(-20, 20);
            float duration = 10;
            float verticalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(20, 90);
            int minDistance = Mathf.CeilToInt(kMinHeight / Mathf.Sin(Mathf.Deg2Rad * verticalAngle));
            float distance = Singleton<SimulationManager>.instance.m_randomizer.Int32(minDistance, minDistance * 3);
            float horizontalAngle = Singleton<SimulationManager>.instance.m_randomizer.Int32(0, 359);
            OrbitBuilding(buildingID, speed, duration, distance, verticalAngle, horizontalAngle);

            yield return Wait(duration - 0.5f);
            yield return WaitForRoutineToFinish(FadeOut(0.5f));
        }
    }

    #endregion
}
