/*
 * Tool that does nothing but clear ToolBase.OverrideInfoMode after every late update.
 */
using UnityEngine;

public class IdleTool : ToolBase {
    protected override void OnToolLateUpdate() {
    	base.OnToolLateUpdate();
        ToolBase.OverrideInfoMode = false;
    }
}
