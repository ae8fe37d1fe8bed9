/*
 * Draws the loading profilers held by LoadingManager as stacked timeline bands, each a third of a
 * screen area inset 150 px at the sides and 250 px at top and bottom. m_CustomContent selects
 * between the main, simulation and scenes profilers and the custom content and custom asset
 * profilers, the last drawn with the coloured view. All bands use the largest GetMaxTime among
 * them, so they share one time scale, and the hover text from the band under the mouse is shown as
 * a black label at the cursor.
 */
using UnityEngine;
using ColossalFramework;

public class LoadingProfilerUI : MonoBehaviour
{
	/// <summary>
	/// When true, only the two custom bands are drawn instead of the three main ones.
	/// </summary>
	public bool m_CustomContent;

	private void OnGUI()
	{
		if (!m_CustomContent)
		{
			Rect rect = new Rect(150f, 250f, (float)Screen.width - 300f, (float)Screen.height - 500f);
			long num = Singleton<LoadingManager>.instance.m_loadingProfilerMain.GetMaxTime();
			long maxTime = Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.GetMaxTime();
			long maxTime2 = Singleton<LoadingManager>.instance.m_loadingProfilerScenes.GetMaxTime();
			if (maxTime > num)
			{
				num = maxTime;
			}
			if (maxTime2 > num)
			{
				num = maxTime2;
			}
			Rect rect2 = new Rect(rect.x, rect.y, rect.width, rect.height / 3f);
			string result = Singleton<LoadingManager>.instance.m_loadingProfilerMain.DrawGUI(rect2, num);
			Rect rect3 = new Rect(rect.x, rect.y + rect.height / 3f, rect.width, rect.height / 3f);
			string text = Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.DrawGUI(rect3, num);
			Rect rect4 = new Rect(rect.x, rect.y + rect.height * 2f / 3f, rect.width, rect.height / 3f);
			string text2 = Singleton<LoadingManager>.instance.m_loadingProfilerScenes.DrawGUI(rect4, num);
			// Later bands win, though the bands do not overlap vertically, so at most one of them
			// can return hover text.
			if (text != null)
			{
				result = text;
			}
			if (text2 != null)
			{
				result = text2;
			}
			if (result != null)
			{
				Vector3 mousePosition = Input.mousePosition;
				mousePosition.y = (float)Screen.height - mousePosition.y;
				// A 200 by 50 label box with its top-left corner at the cursor.
				Rect position = new Rect(mousePosition.x, mousePosition.y, 200f, 50f);
				GUI.color = Color.black;
				GUI.Label(position, result);
			}
		}
		else
		{
			Rect rect = new Rect(150f, 250f, (float)Screen.width - 300f, (float)Screen.height - 500f);
			long num = Singleton<LoadingManager>.instance.m_loadingProfilerCustomContent.GetMaxTime();
			long maxTime = Singleton<LoadingManager>.instance.m_loadingProfilerCustomAsset.GetMaxTime();
			if (maxTime > num)
			{
				num = maxTime;
			}
			// The two bands are shifted 2 px apart, one up and one down, leaving a 4 px gap
			// between them.
			Rect rect2 = new Rect(rect.x, rect.y - 2f, rect.width, rect.height / 3f);
			string result = Singleton<LoadingManager>.instance.m_loadingProfilerCustomContent.DrawGUI(rect2, num);
			Rect rect3 = new Rect(rect.x, rect.y + rect.height / 3f + 2f, rect.width, rect.height / 3f);
			string text = Singleton<LoadingManager>.instance.m_loadingProfilerCustomAsset.DrawColoredGUI(rect3, num);
			if (text != null)
			{
				result = text;
			}
			if (result != null)
			{
				Vector3 mousePosition = Input.mousePosition;
				mousePosition.y = (float)Screen.height - mousePosition.y;
				Rect position = new Rect(mousePosition.x, mousePosition.y, 200f, 50f);
				// DrawColoredGUI leaves GUI.color tinted, so it is reset to black for the label.
				GUI.color = Color.black;
				GUI.Label(position, result);
			}
		}
	}
}
