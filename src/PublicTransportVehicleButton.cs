/*
 * Makes a button move the camera to a vehicle: a mouse press reads the vehicle number held in the
 * button's objectUserData, asks InstanceManager for that vehicle's current position, targets the
 * camera there, resets the transport panel's scroll and clears UI focus.
 */
using ColossalFramework.UI;
using UnityEngine;

public class PublicTransportVehicleButton : UICustomControl
{

	private static CameraController m_CameraController;

	public static CameraController cameraController
	{
		get
		{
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
        ushort vehicle = (ushort) but.objectUserData;

        var instanceID = InstanceID.Empty;
        instanceID.Vehicle = vehicle;

        Vector3 position;
        Quaternion rotation;
        Vector3 size;
		// Only the position is used; rotation and size are filled because the call requires them
		// as out parameters.
		InstanceManager.GetPosition(instanceID, out position, out rotation, out size);

        if (cameraController != null)
        {
            cameraController.SetTarget(instanceID, position, false);
        }

		PublicTransportWorldInfoPanel.ResetScrollPosition();
		
        UIView.SetFocus(null);
    }
}
