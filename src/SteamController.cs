/*
 * Wraps the platform controller service in typed calls. Each enum value is cast to its int
 * position and passed as the action index, so reordering an enum changes which action each name
 * queries.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.PlatformServices;

public static class SteamController
{
	public enum DigitalInput
	{
		Select,
		Cancel,
		FreeCamera,
		Economy,
		Policies,
		AreaView,
		Escape,
		PauseSimulation,
		NormalSimSpeed,
		MediumSimSpeed,
		FastSimSpeed,
		Bulldoze,
		RotateMouse,
		ZoomIn,
		ZoomOut,
		ElevationUp,
		ElevationDown,
		Unlocking,
		InfoViews,
		PauseMenu,
		/// <summary>
		/// Not an action. Its value, 20, counts the actions above and serves as the loop bound.
		/// </summary>
		Max
	}

	public enum AnalogInput
	{
		CameraScroll,
		/// <summary>
		/// Count marker only. Its value, 1, means CameraScroll is the only analog action.
		/// </summary>
		Max
	}

	public static bool hasController {
		get
		{
			return PlatformService.IsControllerConnected();
		}
	}

	/// <summary>
	/// Stops at the first of indices 0 through 19 that reports down, and returns false when none
	/// does.
	/// </summary>
	public static bool GetAnyDigitalActionDown()
	{
		var max = (int)DigitalInput.Max;

		for (int i = 0; i < max; ++i)
		{
			if (PlatformService.GetDigitalActionDown(i))
			{
				return true;
			}
		}
		return false;
	}

	public static ControllerActionOrigin[] GetDigitalGlyphsAction(DigitalInput input)
	{
		return PlatformService.GetDigitalGlyphsAction((int)input);
	}

	public static bool GetDigitalActionDown(DigitalInput input)
	{
		return PlatformService.GetDigitalActionDown((int)input);
	}

	public static bool GetDigitalActionUp(DigitalInput input)
	{
		return PlatformService.GetDigitalActionUp((int)input);
	}

	public static bool GetDigitalAction(DigitalInput input)
	{
		return PlatformService.GetDigitalAction((int)input);
	}

	public static Vector2 GetAnalogAction(AnalogInput input)
	{
		// Reads the X and Y axes of the same action index in two calls and combines them into one
		// vector.
		return new Vector2(PlatformService.GetAnalogActionX((int)input), PlatformService.GetAnalogActionY((int)input));
	}
}
