/*
 * Makes a button move the camera to a transport stop: a mouse press reads the net node number held
 * in the button's objectUserData, targets the camera on that node's position, resets the transport
 * panel's scroll and clears UI focus.
 */
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework.IO;


public class PublicTransportStopButton : UICustomControl
{

	private static CameraController m_CameraController;

	public static CameraController cameraController
	{
		get
		{
			// Cached after the first successful lookup; stays null, and is looked up again on the
			// next call, while no object tagged MainCamera exists.
			if (m_CameraController == null)
			{
				var go = GameObject.FindGameObjectWithTag("MainCamera");
				if (go != null)
				{
					m_CameraController = go.GetComponent<CameraController>();
				}
			}
			return m_CameraController;
		}
	}

    void Awake()
    {
        component.eventMouseDown += OnMouseDown;
    }

    private void OnMouseDown(UIComponent component, UIMouseEventParameter eventParam)
    {
        var but = component as UIButton;
        ushort netnode = (ushort) but.objectUserData;

        var pos = NetManager.instance.m_nodes.m_buffer[(int) netnode].m_position;
        var instanceID = InstanceID.Empty;
        instanceID.NetNode = netnode;

        if (cameraController != null)
        {
            cameraController.SetTarget(instanceID, pos, false);
        }
		
		PublicTransportWorldInfoPanel.ResetScrollPosition();
		
        UIView.SetFocus(null);
    }
}
