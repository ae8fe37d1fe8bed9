/*
 * Plays a looping tour of the loaded city through the demo camera: panoramic scrolls at hard-coded
 * coordinates, orbits around fixed building ids, random buildings and trains, each shot framed by
 * fades. StartDemo runs the sequence as a coroutine while the demo is running. The setup and orbit
 * helpers only set camera state, which the camera then animates by itself between waits.
 * Fixed-building shots fade in only when their building exists and fade out again before the next
 * block, so a missing building is skipped without a visible cut. Each group of fixed shots is
 * topped up with random buildings to four shots.
 */
using System.Collections;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Packaging;
using UnityStandardAssets.ImageEffects;

namespace Cities.DemoMode
{
    [CreateAssetMenu(fileName = "MuseumDemo.asset", menuName = "Create scriptable demo...")]
    public class MuseumDemo : ScriptableDemo
    {
        /// <summary>
        /// Depth-of-field curves for the first panorama, sampled at time zero during setup and then
        /// passed to ChangeFocus.
        /// </summary>
        public AnimationCurve m_FocalDist1;
        public AnimationCurve m_FocalSize1;
        public AnimationCurve m_Aperture1;
        public AnimationCurve m_MaxBlur1;

        /// <summary>
        /// Seconds each fade lasts.
        /// </summary>
        public float m_ShotFadeTime = 0.5f;
        /// <summary>
        /// Extra seconds held faded out before the next shot starts.
        /// </summary>
        public float m_ShotFadedTime = 0.7f;

        private void SetupFirstVistaWithDOF()
        {
            // Winter uses a shorter base distance for the first view.
            if(SimulationManager.instance.m_metaData.m_environment == "Winter")
            {
                camera.distanceFromTarget = 10f;
            }
            else
            {
                camera.distanceFromTarget = 20f;
            }

            Quaternion viewQuaternion = Quaternion.Euler(new Vector3(1.402F, -20.7f, 0f));

            // Zero size keeps the working distance equal to distanceFromTarget.
            camera.SetLookup(new Vector3(382.2f, 107f, -3733.9f), viewQuaternion, Vector3.zero);
            // Replaces the default depth of field applied by SetLookup with the curves' starting
            // values.
            camera.SetDOFSettings(m_FocalDist1.Evaluate(0), m_FocalSize1.Evaluate(0), m_Aperture1.Evaluate(0), m_MaxBlur1.Evaluate(0));

            camera.Scroll(new Vector3(0, 1, 0), 0.6f);
            // Slow yaw and pitch drift while closing in at 1.88 units per second, on top of a 0.6
            // units per second rise.
            camera.Orbit(0.35f, 0.18f, 1.88f);
        }

        private void SetupSecondVistaScroll()
        {
            // A zero distance places the camera on the look point itself.
            camera.distanceFromTarget = 0;

            Vector3 endPos = new Vector3(-460f, 207f, -3270f);
            Vector3 viewPos = new Vector3(-1442f, 207f, -1230f);
            Quaternion viewQuaternion = Quaternion.Euler(new Vector3(13f, 64.283f, 0));

            Vector3 scrollOffset = viewPos - endPos;
            {
                camera.SetLookup(endPos, viewQuaternion, Vector3.zero);
                camera.SetDOFSettings(500f, 0.300f, 3.300f, 2f);

                // The camera starts at endPos and moves toward viewPos, covering the whole offset
                // in 18 seconds. Example: the offset is (-982, 0, 2040), about 2264 units long,
                // giving about 126 units per second.
                camera.Scroll(scrollOffset.normalized, scrollOffset.magnitude / 18f);
            }
        }

        private void SetupThirdVistaScroll()
        {
            camera.distanceFromTarget = 0;

            Vector3 endPos = new Vector3(-2333.4f, 155.6f, 1717.2f);
            Vector3 viewPos = new Vector3(-2216.4f, 155.6f, 1591.2f);
            Quaternion viewQuaternion = Quaternion.Euler(new Vector3(14.359f, -132.875f, 0));

            Vector3 scrollOffset = viewPos - endPos;
            {
                camera.SetLookup(endPos, viewQuaternion, Vector3.zero);
                camera.SetDOFSettings(80f, 1.5f, 22f, 3f);

                // Same pattern, covering the offset in 12 seconds.
                camera.Scroll(scrollOffset.normalized, scrollOffset.magnitude / 12f);
            }
        }

        private void SetupFourthVistaBridgeScroll()
        {
            camera.distanceFromTarget = 0;

            // light road
            Vector3 endPos = new Vector3(-2699f, 218.2f, 1635f);
            Vector3 viewPos = new Vector3(-2118.7f, 185.9f, 1026f);
            Quaternion viewQuaternion = Quaternion.Euler(new Vector3(12.8f, 155f, 0));

            Vector3 scrollOffset = viewPos - endPos;
            {
                camera.SetLookup(endPos, viewQuaternion, Vector3.zero);
                camera.SetDOFSettings(200f, 0.42f, 3.2f, 2f);

                camera.Scroll(scrollOffset.normalized, scrollOffset.magnitude / 19f);
                // Adds a yaw turn of 3.4 degrees per second with no pitch change or zoom.
                camera.Orbit(3.4f, 0f, 0f);
            }
        }

        private void SetupFifthVistaParkScroll()
        {
            camera.distanceFromTarget = 0;

            Vector3 endPos = new Vector3(-487.1f, 134.8f, 80.4f);
            Vector3 viewPos = new Vector3(-487.1f, 131.8f, 368.5f);
            Quaternion viewQuaternion = Quaternion.Euler(new Vector3(12.431f, -9.337001f, 0f));

            Vector3 scrollOffset = viewPos - endPos;
            {
                camera.SetLookup(endPos, viewQuaternion, Vector3.zero);
                camera.SetDOFSettings(200f, 0.42f, 3.2f, 2f);

                camera.Scroll(scrollOffset.normalized, scrollOffset.magnitude / 14f);
                // Turns yaw and pitch slowly in the negative direction while scrolling, with no
                // zoom.
                camera.Orbit(-0.8f, -0.3f, 0f);
            }
        }

        private void SetTopDownOrbitOnRandomBuilding(ItemClass.Service type, float distance)
        {
            // The distance must be set before SetTarget, because the lookup it triggers adds the
            // building's size to this value.
            camera.distanceFromTarget = distance;
            camera.Orbit(0.7f, 0.18f, 0.88f);

            InstanceID id = GetRandomBuilding(type, ItemClass.SubService.None, ItemClass.Placement.Manual);

            camera.SetTarget(id);
        }

        /// <summary>
        /// Orbits the building with this id and reports whether it exists, letting StartDemo count
        /// successful shots; angleX is the starting pitch and angleY the yaw, and a negative
        /// distance such as -20 shortens the offset that the building's size adds.
        /// </summary>
        private bool SetBuildingOrbitSettings(ushort id, float distance, float angleX, float angleY, float YOffset = 0)
        {
            InstanceID _id = new InstanceID();
            _id.Building = id;

            if (InstanceManager.IsValid(_id))
            {
                camera.distanceFromTarget = distance;
                camera.Orbit(0.35f, 0.18f, 1.88f);
                camera.SetTarget(_id, angleX, angleY, YOffset);

                return true;
            }

            return false;
        }

        /// <summary>
        /// With the defaults each transition holds 1.2 seconds between shots: 0.5 to fade and 0.7
        /// faded.
        /// </summary>
        private IEnumerator FadeOut()
        {
            yield return FadeOut(m_ShotFadeTime);
            yield return Wait(m_ShotFadedTime);
        }

        private IEnumerator FadeIn()
        {
            yield return FadeIn(m_ShotFadeTime);
        }

        /// <summary>
        /// Clears all motion and the target so the first panorama starts from a still camera.
        /// </summary>
        private void ResetCamera()
        {
            camera.StopScroll();
            camera.StopOrbit();
            camera.SetTarget(InstanceID.Empty);
        }

        public override IEnumerator StartDemo()
        {
            // The UI stays hidden for the whole demo; the loop below ends once the demo stops, and
            // DemoController also stops this coroutine and shows the UI again.
            camera.ShowUI(false);

            while (isRunning)
            {

                #region Panorama 1

                yield return FadeOut();

                ResetCamera();

                SetupFirstVistaWithDOF();

                yield return FadeIn();
                yield return Wait(2);

                // Animates depth of field along the curves.
                yield return ChangeFocus(6f, m_FocalDist1, m_FocalSize1, m_Aperture1, m_MaxBlur1);

                #endregion

                #region Panorama 2
                yield return FadeOut();

                SetupSecondVistaScroll();

                yield return FadeIn();

                yield return Wait(9 + 7);

                #endregion

                #region Monument
                yield return FadeOut();

                // Ends the panorama scroll; the next helper sets a new orbit.
                camera.StopScroll();

                SetTopDownOrbitOnRandomBuilding(ItemClass.Service.Monument, 2000);

                yield return FadeIn();

                yield return Wait(5);

                #endregion

                // Counts the fixed building shots in this group that succeed.
                int orbitCount = 0;


                #region Office Tower 1
                yield return FadeOut();

                if (SetBuildingOrbitSettings(28644, 30f, 45f, -120f))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }
                #endregion

                #region Office Tower 2

                if (SetBuildingOrbitSettings(25244, 40f, 26f, 140f, 40))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #endregion

                #region Residential 1

                if (SetBuildingOrbitSettings(4833, -20, 30f, -265f))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #endregion

                #region Highrise residential
                if (SetBuildingOrbitSettings(2502, 60, 25f, -49f))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }


                #endregion

                // Some predefined buildings are underneath the billboards
                // Limit the iteration count
                for (int i = orbitCount; i < 4; i++)
                {
                    // Example: if two of the four fixed ids are missing, two random buildings are
                    // shown to make four.
                    SetTopDownOrbitOnRandomBuilding(ItemClass.Service.None, 40);

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #region Panorama 3

                // No fade out first, since every path through the preceding blocks ends faded out.
                SetupThirdVistaScroll();

                yield return FadeIn();

                yield return Wait(9);

                // This overload takes explicit values instead of curves.
                yield return ChangeFocus(3f, 80f, 400f, 1.5f, 1.5f, 22f, 22f, 3f, 2f);

                #endregion

                #region Panorama 4 , High Road
                yield return FadeOut();

                SetupFourthVistaBridgeScroll();

                yield return FadeIn();

                yield return Wait(17);

                #endregion

                #region Train

                yield return FadeOut();

                // Stopping both motions lets the camera's LateUpdate tracking take over once a
                // vehicle is targeted.
                camera.StopScroll();
                camera.StopOrbit();

                // Lets repeat these shots twice.
                for (int i = 0; i < 2; i++)
                {
                    InstanceID trainID = GetTrain();

                    // A missing train skips its shot without fading in, so the screen stays faded
                    // out until the next shot.
                    if (InstanceManager.IsValid(trainID))
                    {
                        camera.distanceFromTarget = 0;
                        camera.SetTarget(trainID);

                        yield return FadeIn();

                        yield return Wait(10);

                        yield return FadeOut();
                    }
                }
                #endregion

                #region PowerPlant

                SetTopDownOrbitOnRandomBuilding(ItemClass.Service.Electricity, 500);

                yield return FadeIn();

                yield return Wait(5);

                yield return FadeOut();

                // Reused to count this second group of fixed buildings.
                orbitCount = 0;
                if (SetBuildingOrbitSettings(14363, 300f, -6.81f, -89.79f, 50))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #endregion

                #region Education Tower
                if (SetBuildingOrbitSettings(11827, 60, 18.8f, 185.1f))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #endregion

                #region Education Building 2

                if (SetBuildingOrbitSettings(12090, 60, 19.784f, 310.447f, 100))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #endregion

                #region Stadium

                ushort stadiumID = 21475;
                // Winter uses a different stadium id.
                if (SimulationManager.instance.m_metaData.m_environment == "Winter")
                {
                    stadiumID = 31416;
                }

                if (SetBuildingOrbitSettings(stadiumID, 40f, 50.014f, 172.57f))
                {
                    orbitCount++;

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }

                #endregion

                // Some predefined buildings are underneath the billboards
                // Limit the iteration count
                for (int i = orbitCount; i < 4; i++)
                {
                    SetTopDownOrbitOnRandomBuilding(ItemClass.Service.None, 40);

                    yield return FadeIn();

                    yield return Wait(5);

                    yield return FadeOut();
                }
                #region Panorama 5 , Park
                // After this shot the loop returns to the first panorama, whose fade out ends this
                // one.
                SetupFifthVistaParkScroll();

                yield return FadeIn();

                yield return Wait(14);

                #endregion
            }
        }
    }
}
