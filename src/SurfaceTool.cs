/*
 * Editor tool that paints or erases a surface type over a rectangle of 8-unit cells in the edited
 * prefab's decoration area. OnToolLateUpdate captures the mouse ray, and SimulationStep raycasts
 * it and snaps the hit to a cell centre. Mouse presses and releases are queued as simulation
 * actions. The Begin actions store the start cell, and the End actions write every cell between
 * start and current into the prefab, then refresh the terrain there. RenderOverlay draws the
 * pending rectangle, in grey when erasing.
 */
using System.Collections;
using UnityEngine;
using ColossalFramework.Math;

public class SurfaceTool : ToolBase {
    public TerrainModify.Surface m_surface;

    Vector3 m_startPosition;
    Vector3 m_startDirection;
    Vector3 m_mousePosition;
    Vector3 m_mouseDirection;
    Ray m_mouseRay;
    float m_mouseRayLength;

    bool m_drawing;
    bool m_erasing;
    bool m_validPosition;
    bool m_mouseRayValid;

    protected override void Awake() {
        base.Awake();
    }

    protected override void OnToolGUI(Event e) {
        if (m_toolController.IsInsideUI) {
            return;
        }
        if (e.type == EventType.MouseDown) {
            if (e.button == 0) {
                // These run later as simulation actions, in order with SimulationStep, which reads
                // and writes the same position fields.
                SimulationManager.instance.AddAction(BeginDrawing());
            } else if (e.button == 1) {
                SimulationManager.instance.AddAction(BeginErasing());
            }
        } else if (e.type == EventType.MouseUp) {
            if (e.button == 0) {
                SimulationManager.instance.AddAction(EndDrawing());
            } else if (e.button == 1) {
                SimulationManager.instance.AddAction(EndErasing());
            }
        }
    }

    protected override void OnEnable() {
        base.OnEnable();
    }

    protected override void OnDisable() {
        base.OnDisable();

        // The flags are reset so a re-enabled tool does not resume an old drag or use a stale ray.
        m_validPosition = false;
        m_drawing = false;
        m_erasing = false;
        m_mouseRayValid = false;
    }

    public override void RenderOverlay(RenderManager.CameraInfo cameraInfo) {
        bool drawing = m_drawing;
        bool erasing = m_erasing;
        bool validPosition = m_validPosition;

        // The overlay shows only while dragging or hovering a valid cell, with the cursor visible
        // and not over UI.
        if (!(drawing || erasing || validPosition) || (!Cursor.visible || m_toolController.IsInsideUI)) {
            base.RenderOverlay(cameraInfo);
            return;
        }

        Color toolColor;

        if (m_surface == TerrainModify.Surface.None || erasing) {
            toolColor = Color.gray;
        } else {
            toolColor = GetToolColor(false, false);
        }

        Vector3 startPosition = m_startPosition;
        Vector3 mousePosition = m_mousePosition;
        Vector3 startDirection = m_startDirection;
        Vector3 mouseDirection = m_mouseDirection;

        // When no drag is active, the start equals the mouse position, so the quad covers just the
        // hovered cell.
        Vector3 position1 = drawing || erasing ? startPosition : mousePosition;
        Vector3 position4 = mousePosition;
        Vector3 direction1 = drawing || erasing ? startDirection : mouseDirection;
        Vector3 direction2 = new Vector3(direction1.z, 0f, -direction1.x);
        // The drag vector is projected onto the direction and its perpendicular, then rounded to a
        // multiple of 8. Dragging from (4,4) to (20,-12) with direction forward gives
        // directionalLength -16 and normalLength 16.
        float directionalLength = Mathf.Round(((position4.x - position1.x) * direction1.x + (position4.z - position1.z) * direction1.z) * 0.125f) * 8f;
        float normalLength = Mathf.Round(((position4.x - position1.x) * direction2.x + (position4.z - position1.z) * direction2.z) * 0.125f) * 8f;
        float directionalAlign = directionalLength >= 0f ? 4f : -4f;
        float normalAlign = normalLength >= 0f ? 4f : -4f;

        Quad3 quad;

        quad = new Quad3();
        // Each corner reaches 4 units, half a cell, past the endpoint centres. In the example the
        // corners are (0,8), (24,8), (24,-16) and (0,-16), which cover the cells centred from 4 to
        // 20 in x and from -12 to 4 in z.
        quad.a = position1 - direction1 * directionalAlign - direction2 * normalAlign;
        quad.b = position1 - direction1 * directionalAlign + direction2 * (normalLength + normalAlign);
        quad.c = position1 + direction1 * (directionalLength + directionalAlign) + direction2 * (normalLength + normalAlign);
        quad.d = position1 + direction1 * (directionalLength + directionalAlign) - direction2 * normalAlign;

        // When the two signs differ, the quad is mirrored on one axis. Swapping b and d keeps the
        // corners in the same rotational order.
        if (directionalAlign != normalAlign) {
            Vector3 position = quad.b;
            quad.b = quad.d;
            quad.d = position;
        }

        ToolManager.instance.m_drawCallData.m_overlayCalls++;
        RenderManager.instance.OverlayEffect.DrawQuad(cameraInfo, toolColor, quad, -1f, 1025f, false, true);

        base.RenderOverlay(cameraInfo);
    }

    protected override void OnToolLateUpdate() {
        var mousePosition = Input.mousePosition;
        m_mouseRay = Camera.main.ScreenPointToRay(mousePosition);
        m_mouseRayLength = Camera.main.farClipPlane;
        // The ray counts only when the pointer is outside UI and the cursor is visible.
        m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
        OverrideInfoMode = false;
    }

    IEnumerator BeginDrawing() {
        // A press only starts a drag when the hovered cell is valid, and the drag starts from that
        // snapped cell.
        if (m_validPosition) {
            m_erasing = false;
            m_drawing = true;
            m_startPosition = m_mousePosition;
            m_startDirection = m_mouseDirection;
        }
        yield return 0;
    }

    IEnumerator BeginErasing() {
        if (m_validPosition) {
            m_drawing = false;
            m_erasing = true;
            m_startPosition = m_mousePosition;
            m_startDirection = m_mouseDirection;
        }
        yield return 0;
    }

    IEnumerator EndDrawing() {
        if (m_drawing) {
            // ApplyDrawing reads m_drawing and m_erasing to choose the surface, so the flag is
            // cleared only after it returns.
            ApplyDrawing();
            m_drawing = false;
        }
        yield return 0;
    }

    IEnumerator EndErasing() {
        if (m_erasing) {
            // Erasing goes through the same path, and ApplyDrawing writes Surface.None because
            // m_erasing is still set.
            ApplyDrawing();
            m_erasing = false;
        }
        yield return 0;
    }

    public override void SimulationStep() {
        RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
        RaycastOutput output;
        if (m_mouseRayValid && RayCast(input, out output)) {
            PrefabInfo editPrefabInfo = m_toolController.m_editPrefabInfo;
            if (editPrefabInfo != null) {
                int width, length;
                float offset;
                editPrefabInfo.GetDecorationArea(out width, out length, out offset);

                // The cell grid is centred on the origin in x and shifted by offset in z. With
                // width 4, a hit at x -5 gives -0.625 + 2 = 1.375, so cell 1, which snaps to
                // centre x -4.
                int cellX = Mathf.FloorToInt(output.m_hitPos.x / 8f + width * 0.5f);
                int cellZ = Mathf.FloorToInt(output.m_hitPos.z / 8f + length * 0.5f - offset / 8f);

                if (cellX >= 0 && cellX < width && cellZ >= 0 && cellZ < length) {
                    m_mousePosition.x = (cellX + 0.5f - width * 0.5f) * 8f;
                    m_mousePosition.z = (cellZ + 0.5f - length * 0.5f) * 8f + offset;
                    m_mouseDirection = Vector3.forward;
                    m_validPosition = true;
                    return;
                }
            }
            // A hit outside the area still updates the mouse position but marks it invalid, so no
            // drag can start there.
            m_mousePosition = output.m_hitPos;
            m_mouseDirection = Vector3.forward;
            m_validPosition = false;
        } else {
            m_validPosition = false;
        }
    }

    void ApplyDrawing() {
        TerrainModify.Surface surface;

        if (m_drawing) {
            surface = m_surface;
        } else if (m_erasing) {
            surface = TerrainModify.Surface.None;
        } else {
            return;
        }

        PrefabInfo editPrefabInfo = m_toolController.m_editPrefabInfo;
        if (editPrefabInfo != null) {
            // EnsureCellSurface is called before any SetCellSurface write.
            editPrefabInfo.EnsureCellSurface();

            int width, length;
            float offset;
            editPrefabInfo.GetDecorationArea(out width, out length, out offset);

            // The start and end stored positions are snapped cell centres, so flooring gives back
            // their cell indices.
            int startX = Mathf.FloorToInt(m_startPosition.x / 8f + width * 0.5f);
            int startZ = Mathf.FloorToInt(m_startPosition.z / 8f + length * 0.5f - offset / 8f);
            int endX = Mathf.FloorToInt(m_mousePosition.x / 8f + width * 0.5f);
            int endZ = Mathf.FloorToInt(m_mousePosition.z / 8f + length * 0.5f - offset / 8f);

            // The rectangle is clamped to the grid. areaWidth and areaLength are the highest
            // included indices, not sizes.
            int areaX = Mathf.Max(0, Mathf.Min(startX, endX));
            int areaZ = Mathf.Max(0, Mathf.Min(startZ, endZ));
            int areaWidth = Mathf.Min(width - 1, Mathf.Max(startX, endX));
            int areaLength = Mathf.Min(length - 1, Mathf.Max(startZ, endZ));

            for (int z = areaZ; z <= areaLength; ++z) {
                for (int x = areaX; x <= areaWidth; ++x) {
                    // The stored grid is mirrored on both axes and indexed row by row. With width
                    // 4 and length 3, cell (0,0) becomes (3,2), index 11.
                    int cellX = width - x - 1;
                    int cellZ = length - z - 1;
                    editPrefabInfo.SetCellSurface(cellZ * width + cellX, surface);
                }
            }

            // These are the outer world edges of the painted cells. With width 4, areaX 1 and
            // areaWidth 2 give x from -8 to 8, so the terrain refresh covers exactly the changed
            // cells.
            float minX = (areaX - width * 0.5f) * 8f;
            float minZ = (areaZ - length * 0.5f) * 8f + offset;
            float maxX = (areaWidth + 1f - width * 0.5f) * 8f;
            float maxZ = (areaLength + 1f - length * 0.5f) * 8f + offset;

            TerrainModify.UpdateArea(minX, minZ, maxX, maxZ, false, true, false);
        }
    }
}
