/*
 * Controls the model of a road segment or node: importing or clearing its meshes and materials,
 * choosing one of five shader labels, and editing the material's _Color. Initialize stores
 * m_Target, and every later read or write goes through AssetEditorRoadUtils helpers or reflection
 * on its fixed field names. Import and delete both end in OnModelImported, which releases the old
 * model, writes the four fields and refreshes the button and colour fields. Colour, shader and
 * model changes raise EventModelChanged. The colour handlers are detached while the fields are
 * refreshed, so programmatic updates cannot re-enter SetColor.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class REModelImport : UICustomControl
{
    public event ModelChangedHandler EventModelChanged;

    public delegate void ModelChangedHandler();

    public UILabel m_ImportLabel;
    public UIButton m_ImportButton;
    public UILabel m_ShaderLabel;
    public UIButton m_DeleteButton;
    public UIDropDown m_ShaderDropDown;
    public UIColorField m_Color;
    public UITextField m_Red;
    public UITextField m_Green;
    public UITextField m_Blue;

    /// <summary>
    /// Name of the material colour property read by RefreshColorFields and written by SetColor.
    /// </summary>
    public static readonly string kColorProperty = "_Color";
    /// <summary>
    /// Internal shader names, translated to and from the five dropdown labels by
    /// UserToInternalShader and InternalToUserShader.
    /// </summary>
    private static readonly string RoadShader = "Custom/Net/Road";
    private static readonly string RoadBridgeShader = "Custom/Net/RoadBridge";
    private static readonly string TrainShader = "Custom/Net/Train";
    private static readonly string TrainBridgeShader = "Custom/Net/TrainBridge";
    private static readonly string ElectricityShader = "Custom/Net/Electricity";
    private static readonly string FenceShader = "Custom/Net/Fence";

    /// <summary>
    /// The object whose mesh and material fields are edited, expected to be a NetInfo.Segment or
    /// NetInfo.Node; it is set only by Initialize.
    /// </summary>
    public object m_Target;



    void OnEnable()
    {
        if (m_ImportButton != null)
        {
            m_ImportButton.eventClick += ImportModel;
        }
        if (m_DeleteButton != null)
        {
            m_DeleteButton.eventClick += OnDeleteModel;
        }
        EnableEvents();
    }


    void OnDisable()
    {
        if (m_ImportButton != null)
        {
            m_ImportButton.eventClick -= ImportModel;
        }
        if (m_DeleteButton != null)
        {
            m_DeleteButton.eventClick -= OnDeleteModel;
        }
        DisableEvents();
    }

    void EnableEvents()
    {
        // Removing first makes repeated calls safe: RefreshColorFields calls this on every
        // refresh, and each handler still ends up attached exactly once.
        DisableEvents();

        if (m_Color != null)
        {
            m_Color.eventSelectedColorReleased += OnColor;
        }

        if (m_Red != null)
        {
            m_Red.eventTextSubmitted += OnRed;
        }

        if (m_Green != null)
        {
            m_Green.eventTextSubmitted += OnGreen;
        }

        if (m_Blue != null)
        {
            m_Blue.eventTextSubmitted += OnBlue;
        }
    }

    void DisableEvents()
    {
        if (m_Color != null)
        {
            m_Color.eventSelectedColorReleased -= OnColor;
        }

        if (m_Red != null)
        {
            m_Red.eventTextSubmitted -= OnRed;
        }

        if (m_Green != null)
        {
            m_Green.eventTextSubmitted -= OnGreen;
        }

        if (m_Blue != null)
        {
            m_Blue.eventTextSubmitted -= OnBlue;
        }
    }

    void OnDeleteModel(UIComponent comp, UIMouseEventParameter param)
    {
        // Delete reuses the import path with empty meshes and fresh materials on the selected
        // shader; the arguments follow OnModelImported's order of mesh, material, LOD mesh, LOD
        // material.
        OnModelImported(new Mesh(), new Material(GetShader()), new Mesh(), new Material(GetShader()));
    }

    void OnColor(UIComponent component, Color value)
    {
        SetColor(value);
    }

    void OnRed(UIComponent comp, string text)
    {
        float val;
        if (float.TryParse(text, out val))
        {
            // The text is a 0–255 channel that is clamped and then scaled to 0–1, so "300" becomes
            // 1.0 and "51" becomes 0.2; the other channels and alpha are kept from the colour
            // field.
            val = Mathf.Clamp(val, 0f, 255f);
            Color color = m_Color.selectedColor;
            SetColor(new Color(val/255, color.g, color.b, color.a));
        }
    }

    void OnGreen(UIComponent comp, string text)
    {
        float val;
        if (float.TryParse(text, out val))
        {
            val = Mathf.Clamp(val, 0f, 255f);
            Color color = m_Color.selectedColor;
            SetColor(new Color(color.r, val / 255, color.b, color.a));
        }
    }

    void OnBlue(UIComponent comp, string text)
    {
        float val;
        if (float.TryParse(text, out val))
        {
            val = Mathf.Clamp(val, 0f, 255f);
            Color color = m_Color.selectedColor;
            SetColor(new Color(color.r, color.g, val/255, color.a));
        }
    }

    /// <summary>
    /// The event is raised even when the target has no material or no _Color property, and the
    /// fields are then resynchronised from the material.
    /// </summary>
    void SetColor(Color value)
    {
        Material mat = AssetEditorRoadUtils.GetMaterial(m_Target);
        if (mat != null && mat.HasProperty(kColorProperty))
        {
            mat.SetColor(kColorProperty, value);
        }

        if (EventModelChanged != null)
        {
            EventModelChanged.Invoke();
        }

        RefreshColorFields();
    }
    
    /// <summary>
    /// When showColorField is false, the child panel named "ColorPanel" is hidden; Refresh then
    /// fills the shader menu, button text and colours from the new target.
    /// </summary>
    public void Initialize(String label, object target, bool showColorField)
    {
        if (m_ImportLabel != null)
        {
            m_ImportLabel.text = label;
        }
        
        m_Target = target;

        if (!showColorField)
        {
            UIPanel panel = this.Find<UIPanel>("ColorPanel");
            if (panel != null)
            {
                panel.Hide();
            }
        }

        Refresh();
    }

    public void Refresh()
    {
        InitShaderMenu();
        RefreshButtonText();
        RefreshColorFields();
    }

    void RefreshColorFields()
    {
        Material mat = AssetEditorRoadUtils.GetMaterial(m_Target);

        if (mat != null && mat.HasProperty(kColorProperty))
        {
            // Handlers are detached while the colour field and text boxes are set, so these
            // assignments cannot call back into SetColor.
            DisableEvents();
            
            Color col = mat.GetColor(kColorProperty);
            m_Color.selectedColor = col;

            if (m_Red != null && m_Green != null && m_Blue != null)
            {
                // Components are scaled from 0–1 back to 0–255 and rounded; for example, 0.25
                // gives 63.75, which rounds to 64.
                m_Red.text = Mathf.RoundToInt(col.r * 255).ToString();
                m_Green.text = Mathf.RoundToInt(col.g * 255).ToString();
                m_Blue.text = Mathf.RoundToInt(col.b * 255).ToString();
            }

            EnableEvents();
        }
    }

    
    /// <summary>
    /// Turns a dropdown label into an internal shader name, and any unknown label falls back to the
    /// road shader. "Rail" selects the train bridge shader, while InternalToUserShader shows both
    /// train shaders as "Rail".
    /// </summary>
    static string UserToInternalShader(string shader)
    {
        if (shader == "Basic")
        {
            return RoadShader;
        }
        if (shader == "Bridge")
        {
            return RoadBridgeShader;
        }
        if (shader == "Rail")
        {
            return TrainBridgeShader;
        }
        if (shader == "Wire")
        {
            return ElectricityShader;
        }
        if (shader == "Fence")
        {
            return FenceShader;
        }

        return RoadShader;
    }

    /// <summary>
    /// Any shader not listed is shown as "Basic".
    /// </summary>
    static string InternalToUserShader(string shader)
    {
        if (shader == RoadShader)
        {
            return "Basic";
        }
        if (shader == RoadBridgeShader)
        {
            return "Bridge";
        }
        if (shader == TrainShader || shader == TrainBridgeShader)
        {
            return "Rail";
        }
        if (shader == ElectricityShader)
        {
            return "Wire";
        }
        if (shader == FenceShader)
        {
            return "Fence";
        }

        return "Basic";
    }

    void InitShaderMenu()
    {
        // The handler is detached while items and selection are set, so filling the menu does not
        // replace the target's materials.
        m_ShaderDropDown.eventSelectedIndexChanged -= OnShaderSelectionChanged;

        m_ShaderDropDown.items = new String[] { "Basic", "Bridge", "Rail", "Wire", "Fence" };

        string name = InternalToUserShader(AssetEditorRoadUtils.GetShaderName(m_Target));

        ((UIButton)m_ShaderDropDown.triggerButton).text = name;
        m_ShaderDropDown.selectedValue = name;

        m_ShaderDropDown.eventSelectedIndexChanged += OnShaderSelectionChanged;
    }

    void OnShaderSelectionChanged(UIComponent comp, int value)
    {
        // value is the new selected index into the items array.
        string selection = m_ShaderDropDown.items[value];
        ((UIButton)((UIDropDown)comp).triggerButton).text = selection;
        RefreshShader();

        if (EventModelChanged != null)
        {
            EventModelChanged.Invoke();
        }
    }

    void RefreshButtonText()
    {
        if (m_ImportButton != null)
        {
            m_ImportButton.text = AssetEditorRoadUtils.GetMeshName(m_Target);
        }
    }

    /// <summary>
    /// The default parameters let this be called directly as well as used as a click handler; if
    /// the import panel or its component is not found, nothing happens.
    /// </summary>
    public void ImportModel(UIComponent c = null, UIMouseEventParameter e = null)
    {
        UIComponent importPanel = UIView.Find("ModelImportPanel");
        AssetImporterAssetImport panel = (importPanel != null) ? importPanel.GetComponent<AssetImporterAssetImport>() : null;

        if (panel != null)
        {
            panel.ImportModel(GetShader(), OnModelImported);
        }
    }

    /// <summary>
    /// The old model is released before new values overwrite the fields; each field goes through
    /// SetField, which skips null values and type mismatches.
    /// </summary>
    void OnModelImported(Mesh mesh, Material material, Mesh lodMesh, Material lodMaterial)
    {
        if (m_Target is NetInfo.Segment)
        {
            AssetEditorRoadUtils.ReleaseModel(m_Target as NetInfo.Segment);
        }
        else if (m_Target is NetInfo.Node)
        {
            AssetEditorRoadUtils.ReleaseModel(m_Target as NetInfo.Node);
        }

        // Mesh
        SetField(AssetEditorRoadUtils.kMeshField, mesh);

        // Material
        SetField(AssetEditorRoadUtils.kMaterialField, material);

        // LOD Mesh
        SetField(AssetEditorRoadUtils.kLodMeshField, lodMesh);

        // LOD Material
        SetField(AssetEditorRoadUtils.kLodMaterialField, lodMaterial);

        RefreshButtonText();
        RefreshColorFields();

        if (EventModelChanged != null)
        {
            EventModelChanged.Invoke();
        }
    }

    /// <summary>
    /// The main material is replaced only when its shader differs from the selection, while the LOD
    /// material is replaced whenever it exists. Both GetField results are dereferenced, so the
    /// target must expose public fields with those names.
    /// </summary>
    void RefreshShader()
    {
        Shader selectedShader = GetShader();

        if (selectedShader != null)
        {
            Type type = m_Target.GetType();

            FieldInfo matField = type.GetField(AssetEditorRoadUtils.kMaterialField, BindingFlags.Public | BindingFlags.Instance);
            Material origMat = matField.GetValue(m_Target) as Material;

            if ((origMat != null) && (origMat.shader != selectedShader))
            {
                matField.SetValue(m_Target, CopyMaterialWithShader(origMat, selectedShader));
            }
            
            FieldInfo lodMatField = type.GetField(AssetEditorRoadUtils.kLodMaterialField, BindingFlags.Public | BindingFlags.Instance);
            Material origLodMat = lodMatField.GetValue(m_Target) as Material;

            if (origLodMat != null)
            {
                lodMatField.SetValue(m_Target, CopyMaterialWithShader(origLodMat, selectedShader));
            }
        }
    }

    Material CopyMaterialWithShader(Material original, Shader shader)
    {
        // Create new material with new shader then copy textures, as creating a material
        // instance then setting the shader tends to break texture assignments 

        Material result = new Material(shader);
        // Copies the main, XYS and APR textures through the NetManager property IDs.
        NetManager nm = NetManager.instance;
        Shader electricityShader = Shader.Find(ElectricityShader);
        // When either the old or the new shader is the electricity shader, the new material is
        // returned without any textures.
        if (original.shader == electricityShader || shader == electricityShader)
        {
            // electricity shader has no useful texture data so pass through
            return result;
        }

        // Each texture is copied only if both materials declare the property, so properties the
        // new shader lacks are dropped.
        if (original.HasProperty(nm.ID_MainTex) && result.HasProperty(nm.ID_MainTex))
        {
            result.SetTexture(nm.ID_MainTex, original.GetTexture(nm.ID_MainTex));
        }

        if (original.HasProperty(nm.ID_XYSMap) && result.HasProperty(nm.ID_XYSMap))
        {
            result.SetTexture(nm.ID_XYSMap, original.GetTexture(nm.ID_XYSMap));
        }

        if (original.HasProperty(nm.ID_APRMap) && result.HasProperty(nm.ID_APRMap))
        {
            result.SetTexture(nm.ID_APRMap, original.GetTexture(nm.ID_APRMap));
        }

        return result;
    }

    void SetField(string fieldName, System.Object value)
    {
        if (fieldName != null && value != null && m_Target != null)
        {
            Type type = m_Target.GetType();

            FieldInfo fieldInfo = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);

            // The types must match exactly, so a value whose runtime type differs from the
            // declared field type is silently not written.
            if (fieldInfo != null && fieldInfo.FieldType == value.GetType())
            {
                fieldInfo.SetValue(m_Target, value);
            }
        }
    }

    Shader GetShader()
    {
        // Shader.Find returns null for an unknown name; RefreshShader checks for this before
        // changing anything.
        return Shader.Find(UserToInternalShader(m_ShaderDropDown.selectedValue));
    }
}
