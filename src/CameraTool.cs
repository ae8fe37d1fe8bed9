/*
 * Puts the main camera's controller into free-camera mode while this tool is enabled, and takes it
 * out again when the tool is disabled. The controller is looked up once on Awake, and the disable
 * callback fires afterwards.
 */
using System;
using ColossalFramework;
using ColossalFramework.Plugins;
using UnityEngine;
using ColossalFramework.Math;
using ColossalFramework.Globalization;

public class CameraTool : ToolBase {
    /// <summary>
    /// This stays null if no object tagged MainCamera exists at Awake; the camera toggles are then
    /// skipped.
    /// </summary>
    private CameraController m_cameraController;
    public Action onCameraToolDisabled;

    protected override void Awake() {
        base.Awake();

        GameObject camera = GameObject.FindGameObjectWithTag("MainCamera");
        if (camera != null) {
            m_cameraController = camera.GetComponent<CameraController>();
        }
    }

    protected override void OnEnable() {
        base.OnEnable();

        if (m_cameraController != null) {
            m_cameraController.m_freeCamera = true;
        }
    }

    protected override void OnDisable() {
        if (m_cameraController != null) {
            m_cameraController.m_freeCamera = false;
        }

        // Listeners run after free camera is already switched off.
        if (this.onCameraToolDisabled != null) {
            this.onCameraToolDisabled();
        }

        base.OnDisable();
    }

    protected override void OnToolLateUpdate() {
        base.OnToolLateUpdate();
        // This is reset on every late update, so the tool never leaves info mode overridden.
        ToolBase.OverrideInfoMode = false;
    }
}
