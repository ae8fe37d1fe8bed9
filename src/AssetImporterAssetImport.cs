/*
 * Lets the user pick a model file from the add-ons Import folder, loads it into an ImportAsset
 * subclass chosen by the selected template's component type, and shows it through a PreviewCamera.
 * OnEnter, ImportModel, ImportBuildingSubMesh or ImportVehicleSubMesh must set m_CurrentAsset
 * before a file is selected, because OnFileSelectionChanged, Update, OnContinue and OnBack all use
 * it. Update polls that asset every frame to drive the loading spinner, the Continue button and
 * the preview target, and applies a default scale once per finished load. Scale, 90-degree
 * rotations and bottom pivot are kept in fields and reapplied in full on each change. Continue
 * either hands meshes to a callback, hands a sub-mesh component to a callback, or installs the
 * asset as the tool controller's edit prefab.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.Threading;
using ColossalFramework.PlatformServices;

public class AssetImporterAssetImport : AssetImporterPanelBase
{
  

    /// <summary>
    /// Renders the current asset into the small or the large preview sprite; Update sets its target
    /// each frame.
    /// </summary>
    public PreviewCamera m_PreviewCamera;
    /// <summary>
    /// When set, the large preview is looked up under this component instead of two parents up, and
    /// Continue and Back only hide this component rather than moving the wizard.
    /// </summary>
    public bool m_StandaloneModelImporter;

    /// <summary>
    /// Each entry gets its own FileSystemReporter at the same index, and RefreshAssetList compares
    /// extensions case-sensitively, so both casings are listed.
    /// </summary>
    protected static readonly string[] m_ModelExtensions = new string[] { ".fbx", ".FBX", ".obj", ".OBJ", ".3ds", ".3DS", ".dae", ".DAE", ".dxf", ".DXF" };
    /// <summary>
    /// Files whose name without extension ends with this suffix, in any case, are left out of the
    /// file list: "house_LOD.fbx" is hidden, "house.fbx" is shown.
    /// </summary>
    protected static readonly string sLODModelSignature = "_lod";

    private UITextureSprite m_LargePreview;
    private UITextureSprite m_SmallPreview;
    private UIButton m_ContinueButton;
    private UIButton m_BackButton;
    private UILabel m_LoadingLabel;
    private Transform m_LoadingProgress;
    /// <summary>
    /// Filled lazily by assetImportPath and shared by every instance.
    /// </summary>
    public static string m_AssetsPath;
    private UIListBox m_FileList;
    private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_ModelExtensions.Length];
    /// <summary>
    /// Asset being edited now; null after a standalone Continue or after Back.
    /// </summary>
    private ImportAsset m_CurrentAsset;
    /// <summary>
    /// Last asset handed to the tool controller on the normal Continue path; it is destroyed when
    /// the next one replaces it, so at most one stays alive.
    /// </summary>
    private ImportAsset m_PreviousAsset;
    private UITextField m_Scale;
    private UICheckBox m_BottomPivot;
    /// <summary>
    /// Accumulated rotation in degrees, raised by 90 on one axis per button press and zeroed by
    /// ResetTransformFields.
    /// </summary>
    private Vector3 m_Rotation;
    private UIPanel m_PreviewSettingsContainer;
    private UIPanel m_LargePreviewSettingsContainer;
    /// <summary>
    /// Edge flag for Update: cleared while a model loads and set after the default scale and
    /// transform are applied, so that happens once per completed load.
    /// </summary>
    private Boolean m_HadModelLastTime;

    public float m_RotationSpeed = 280.0f;

    public delegate void ModelImportCallbackHandler(Mesh mesh, Material material, Mesh lodMesh, Material lodMaterial);
    /// <summary>
    /// Set only by ImportModel and invoked by OnContinue in standalone mode.
    /// </summary>
    private ModelImportCallbackHandler m_ModelImportCallback = null;
    public delegate void BuildingSubMeshImportCallbackHandler(BuildingInfoSub bis);
    /// <summary>
    /// A non-null value puts OnContinue and OnBack into building sub-mesh mode.
    /// </summary>
    public BuildingSubMeshImportCallbackHandler m_BuildingSubmeshImportCallback = null;
    public delegate void VehicleSubMeshImportCallbackHandler(VehicleInfoSub vis);
    public VehicleSubMeshImportCallbackHandler m_VehicleSubmeshImportCallback = null;

    /// <summary>
    /// True only when the large preview sprite exists and is visible.
    /// </summary>
    public bool IsLargePreviewOpen
    {
      get
      {
        bool flag = true;
        return (UnityEngine.Object) this.m_LargePreview != (UnityEngine.Object) null && this.m_LargePreview.isVisible == flag;
      }
    }

    /// <summary>
    /// Template chosen in the owner's template panel; null when there is no owner or no panel.
    /// </summary>
    private PrefabInfo selectedTemplate
    {
      get
      {
        if (this.owner != null && this.owner.assetTemplatePanel != null)
          return this.owner.assetTemplatePanel.selectedPrefabInfo;
        return (PrefabInfo) null;
      }
    }

    private bool hasPreview
    {
      get
      {
        if (this.owner != null && this.owner.assetTemplatePanel != null)
          return this.owner.assetTemplatePanel.hasPreview;
        return false;
      }
    }

    private bool loadExistingDecoration
    {
      get
      {
        if ((UnityEngine.Object) this.owner != (UnityEngine.Object) null && (UnityEngine.Object) this.owner.assetTemplatePanel != (UnityEngine.Object) null)
          return this.owner.assetTemplatePanel.loadExistingDecoration;
        return false;
      }
    }

    /// <summary>
    /// Hides the spinner and large preview and disables Continue; used by Awake, ImportModel,
    /// OnDestroy and when the file selection index is out of range.
    /// </summary>
    public void Reset()
    {
      this.m_LoadingLabel.Hide();
      this.m_ContinueButton.isEnabled = false;
      this.m_LargePreview.Hide();
    }

    /// <summary>
    /// Combines the add-ons path with "Import" on first read, and creates the directory on every
    /// read if it is missing, so callers get an existing folder.
    /// </summary>
    public static string assetImportPath
    {
      get
      {
        if (AssetImporterAssetImport.m_AssetsPath == null)
          AssetImporterAssetImport.m_AssetsPath = Path.Combine(DataLocation.addonsPath, "Import");
        if (!Directory.Exists(AssetImporterAssetImport.m_AssetsPath))
          Directory.CreateDirectory(AssetImporterAssetImport.m_AssetsPath);
        return AssetImporterAssetImport.m_AssetsPath;
      }
    }

    /// <summary>
    /// Looks up the child controls, wires their events, and creates one FileSystemReporter per
    /// extension watching the import folder; the reporters are started only when the file list
    /// becomes visible. The component ends hidden.
    /// </summary>
    private void Awake()
    {
      if(m_StandaloneModelImporter)
      {
        this.m_LargePreview = this.Find<UITextureSprite>("LargePreview");
      }
      else{
        // Inside the wizard the large preview lives two levels above this panel.
        this.m_LargePreview = this.component.parent.parent.Find<UITextureSprite>("LargePreview");
      }
      
      this.m_SmallPreview = this.Find<UITextureSprite>("Preview");
      this.m_LargePreview.Hide();
      this.m_Scale = this.Find<UITextField>("Scale");
      this.m_Scale.text = (1.0f).ToString();
      this.m_BottomPivot = this.Find<UICheckBox>("BottomPivot");
      this.m_BottomPivot.isChecked = false;
      this.m_LoadingLabel = this.Find<UILabel>("LoadingLabel");
      this.m_LoadingProgress = this.m_LoadingLabel.Find<UISprite>("ProgressSprite").transform;
      this.m_FileList = this.Find<UIListBox>("FileList");
      this.m_FileList.eventSelectedIndexChanged += new PropertyChangedEventHandler<int>(this.OnFileSelectionChanged);
      this.m_FileList.eventVisibilityChanged += new PropertyChangedEventHandler<bool>(this.OnFileListVisibilityChanged);
      this.m_ContinueButton = this.Find<UIButton>("Continue");
      this.m_ContinueButton.eventClick += new MouseEventHandler(this.OnContinue);
      this.m_BackButton = this.Find<UIButton>("Back");
      this.m_BackButton.eventClick += new MouseEventHandler(this.OnBack);
      this.m_PreviewSettingsContainer = this.Find<UIPanel>("PreviewSettingsContainer");
      // Writing 0 turns the preview grid on.
      this.showGrid = 0;
      for (int index = 0; index < m_ModelExtensions.Length; ++index)
        this.m_FileSystemReporter[index] = new FileSystemReporter("*" + m_ModelExtensions[index], AssetImporterAssetImport.assetImportPath, new FileSystemReporter.ReporterEventHandler(this.RefreshAssetList));
      this.Reset();
      m_HadModelLastTime = false;
      this.component.Hide();
    }

    /// <summary>
    /// Chooses the ImportAsset subclass by testing the selected template for components in this
    /// order: building, tree, prop, vehicle, citizen, building sub-mesh, vehicle sub-mesh; the
    /// first match wins, and if none matches m_CurrentAsset keeps its earlier value. Only citizens
    /// hide the transform fields. selectedTemplate must be non-null, since GetComponent is called
    /// on it directly.
    /// </summary>
    public void OnEnter()
    {

      this.ShowTransformFields();

        // Both callbacks are cleared so the panel starts in normal mode; the sub-mesh entry points
        // set theirs only after calling OnEnter, so that order matters.
        m_BuildingSubmeshImportCallback = null;
        m_VehicleSubmeshImportCallback = null;

        BuildingInfo template = selectedTemplate.GetComponent<BuildingInfo>();
        if (template != null)
        {
            m_CurrentAsset = new ImportAssetBuilding(selectedTemplate.gameObject, m_PreviewCamera, loadExistingDecoration);
        }
        else
        {
            TreeInfo template2 = selectedTemplate.GetComponent<TreeInfo>();
            if (template2 != null)
            {
                m_CurrentAsset = new ImportAssetTree(selectedTemplate.gameObject, m_PreviewCamera);
            }
            else
            {
                PropInfo template3 = selectedTemplate.GetComponent<PropInfo>();
                if (template3 != null)
                {
                    m_CurrentAsset = new ImportAssetProp(selectedTemplate.gameObject, m_PreviewCamera);
                }
                else
                {
                    VehicleInfo template4 = selectedTemplate.GetComponent<VehicleInfo>();
                    if (template4 != null)
                    {
                        m_CurrentAsset = new ImportAssetVehicle(selectedTemplate.gameObject, m_PreviewCamera);
                    }
                    else
                    {
                        CitizenInfo template5 = selectedTemplate.GetComponent<CitizenInfo>();
                        if (template5 != null)
                        {
                            this.HideTransformFields();
                            m_CurrentAsset = new ImportAssetCitizen(selectedTemplate.gameObject, m_PreviewCamera);
                        }
                        else
                        {
              BuildingInfoSub template6 = selectedTemplate.GetComponent<BuildingInfoSub>();
                       if (template6 != null)
                        {
                            m_CurrentAsset = new ImportAssetBuildingSubMesh(selectedTemplate.gameObject, m_PreviewCamera);
                        }
                        else{
                            VehicleInfoSub template7 = selectedTemplate.GetComponent<VehicleInfoSub>();
                            if(template7 != null)
                            {
                                m_CurrentAsset = new ImportAssetVehicleSubMesh(selectedTemplate.gameObject, m_PreviewCamera);
                            }
                        }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Standalone entry point: shows and raises this component and creates an ImportAssetModel with
    /// no template object and the given shader; the callback receives the meshes and materials on
    /// Continue.
    /// </summary>
    public void ImportModel(Shader shader, AssetImporterAssetImport.ModelImportCallbackHandler callback)
    {
      this.component.Show();
      this.component.BringToFront();
      this.Reset();
      this.m_ModelImportCallback = callback;
      this.m_CurrentAsset = (ImportAsset) new ImportAssetModel((GameObject) null, this.m_PreviewCamera, shader);
    }

    /// <summary>
    /// Points the template panel at the building sub-mesh template without preview so OnEnter
    /// builds an ImportAssetBuildingSubMesh, stores the callback after OnEnter has cleared it, then
    /// opens the wizard modally on this panel.
    /// </summary>
    public void ImportBuildingSubMesh(BuildingSubMeshImportCallbackHandler callback)
    {
        this.owner.assetTemplatePanel.selectedPrefabInfo = this.owner.assetTemplatePanel.m_BuildingSubMeshTemplate;
        this.owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.NoPreview;
        this.OnEnter();
        this.m_BuildingSubmeshImportCallback = callback;
        this.owner.GoTo((AssetImporterPanelBase)this);
        UIView.library.ShowModal<AssetImporterWizard>("AssetImporterPanel");
    }
    /// <summary>
    /// Same sequence as ImportBuildingSubMesh, using the vehicle sub-mesh template and callback.
    /// </summary>
    public void ImportVehicleSubMesh(VehicleSubMeshImportCallbackHandler callback)
    {
        this.owner.assetTemplatePanel.selectedPrefabInfo = this.owner.assetTemplatePanel.m_VehicleSubMeshTemplate;
        this.owner.assetTemplatePanel.templateMode = AssetImporterAssetTemplate.TemplateMode.NoPreview;
        this.OnEnter();
        this.m_VehicleSubmeshImportCallback = callback;
        this.owner.GoTo((AssetImporterPanelBase)this);
        UIView.library.ShowModal<AssetImporterWizard>("AssetImporterPanel");
    }

    /// <summary>
    /// Scale text back to 1, rotation to zero and pivot off; runs on every file selection change so
    /// each new file starts untransformed.
    /// </summary>
    private void ResetTransformFields()
    {
        this.m_Scale.text = 1.ToString();
        this.m_Rotation = new Vector3();
        this.m_BottomPivot.isChecked = false;
    }

    private void ShowTransformFields()
    {
      this.m_PreviewSettingsContainer.Show();
      this.SetLargePreviewSettingsVisibility(true);
    }

    private void HideTransformFields()
    {
      this.m_PreviewSettingsContainer.Hide();
      this.SetLargePreviewSettingsVisibility(false);
    }

    /// <summary>
    /// The settings container is found inside the large preview once and cached; if it is not
    /// found, the call does nothing.
    /// </summary>
    private void SetLargePreviewSettingsVisibility(bool visible)
    {
      if ((UnityEngine.Object) this.m_LargePreviewSettingsContainer == (UnityEngine.Object) null)
        this.m_LargePreviewSettingsContainer = this.m_LargePreview.Find<UIPanel>("LargePreviewSettingsContainer");
      if ((UnityEngine.Object) this.m_LargePreviewSettingsContainer != (UnityEngine.Object) null)
      {
        if (visible)
          this.m_LargePreviewSettingsContainer.Show();
        else
          this.m_LargePreviewSettingsContainer.Hide();
      }
    }

    /// <summary>
    /// Restores full shading, which the view mode selection may have switched to lighting only, and
    /// disposes every reporter.
    /// </summary>
    private void OnDestroy()
    {
      this.Reset();
      PreviewCamera.InfoRenderer.FullShading();
      for (int index = 0; index < m_ModelExtensions.Length; ++index)
      {
        if (this.m_FileSystemReporter[index] != null)
        {
          this.m_FileSystemReporter[index].Dispose();
          this.m_FileSystemReporter[index] = (FileSystemReporter) null;
        }
      }
    }

    /// <summary>
    /// Continue is first enabled whenever an asset exists, then turned off while the model loads,
    /// while textures load, while the asset is not ready for editing, or, for ImportAssetModel,
    /// while its Tasks are missing or still executing.
    /// </summary>
    protected void Update()
    {
      if (this.m_CurrentAsset != null)
      {
        this.m_ContinueButton.isEnabled = true;
        if (this.m_CurrentAsset.IsLoadingModel)
        {
          this.m_LoadingLabel.Show();
          this.m_FileList.isEnabled = false;
          this.m_ContinueButton.isEnabled = false;
          this.m_HadModelLastTime = false;
        }
        else
        {
          this.m_LoadingLabel.Hide();
          this.m_FileList.isEnabled = true;
          if(!m_HadModelLastTime)
          {
            // Runs on the first frame the asset is seen not loading after a load, because
            // m_HadModelLastTime was false.
            SetDefaultScale();
            ApplyTransform();
            m_HadModelLastTime = true;
          }
        }
        // The preview shows nothing until the asset is ready for editing.
        this.m_PreviewCamera.target = this.m_CurrentAsset.ReadyForEditing ? this.m_CurrentAsset.Object : (GameObject) null;
        if (this.m_CurrentAsset.IsLoadingTextures || !this.m_CurrentAsset.ReadyForEditing)
          this.m_ContinueButton.isEnabled = false;
        //only do this for models, the normal import takes care of itself
        if (m_CurrentAsset is ImportAssetModel)
        {
          // FinalizeImport is called only on frames where texture loading has finished and Tasks
          // is still null.
          if (this.m_CurrentAsset.TextureLoadingFinished && this.m_CurrentAsset.Tasks == null)
            this.m_CurrentAsset.FinalizeImport();
          if (this.m_CurrentAsset.Tasks == null || this.m_CurrentAsset.Tasks.isExecuting)
            this.m_ContinueButton.isEnabled = false;
        }
      }
      if (this.m_LoadingLabel.isVisible)
        this.m_LoadingProgress.Rotate(Vector3.back, this.m_RotationSpeed * Time.deltaTime);
    }

    /// <summary>
    /// The current transform is applied first so every branch below receives the transformed asset.
    /// </summary>
    private void OnContinue(UIComponent comp, UIMouseEventParameter p)
    {
      this.m_ContinueButton.isEnabled = false;
      PreviewCamera.InfoRenderer.FullShading();
      this.m_CurrentAsset.ApplyTransform(this.GetScaleMesh(), m_Rotation, m_BottomPivot.isChecked);
      if(m_StandaloneModelImporter)
      {
        component.Hide();
        if (this.m_ModelImportCallback != null)
        {
          m_ModelImportCallback.Invoke(m_CurrentAsset.mesh, m_CurrentAsset.material, m_CurrentAsset.lodMesh, m_CurrentAsset.lodMaterial);
        }
        // The callback already holds the mesh and material references when the asset is destroyed
        // and cleared.
        m_CurrentAsset.DestroyAsset();
        m_CurrentAsset = null;
      }
      else if(m_BuildingSubmeshImportCallback != null)
      {
        m_CurrentAsset.FinalizeImport();
        if (this.m_BuildingSubmeshImportCallback != null)
        {
            // Hands back the BuildingInfoSub on the asset's object; the callback is then cleared
            // so later runs use normal mode.
            m_BuildingSubmeshImportCallback.Invoke(m_CurrentAsset.Object.GetComponent<BuildingInfoSub>());
        }
        m_BuildingSubmeshImportCallback = null;
        this.owner.Complete();
      }
      else if(m_VehicleSubmeshImportCallback != null)
      {
        m_CurrentAsset.FinalizeImport();
        if (this.m_VehicleSubmeshImportCallback != null)
        {
            // Hands back the VehicleInfoSub on the asset's object, then clears the callback before
            // completing the wizard.
            m_VehicleSubmeshImportCallback.Invoke(m_CurrentAsset.Object.GetComponent<VehicleInfoSub>());
        }
        m_VehicleSubmeshImportCallback = null;
        this.owner.Complete();
      }
      else
      {        
        m_CurrentAsset.FinalizeImport();

        if (this.m_PreviousAsset != null)
          this.m_PreviousAsset.DestroyAsset();
        this.m_PreviousAsset = this.m_CurrentAsset;

        // An existing edit prefab that is not a NetInfo is detached and destroyed immediately
        // before the new one is assigned.
        if ((UnityEngine.Object) ToolsModifierControl.toolController.m_editPrefabInfo != (UnityEngine.Object) null && !(ToolsModifierControl.toolController.m_editPrefabInfo is NetInfo))
        {
          PrefabInfo editPrefabInfo = ToolsModifierControl.toolController.m_editPrefabInfo;
          ToolsModifierControl.toolController.m_editPrefabInfo = (PrefabInfo) null;
          UnityEngine.Object.DestroyImmediate((UnityEngine.Object) editPrefabInfo.gameObject);
        }
        ToolsModifierControl.toolController.m_editPrefabInfo = this.m_CurrentAsset.Object.GetComponent<PrefabInfo>();
        ToolsModifierControl.toolController.m_templatePrefabInfo = this.m_CurrentAsset.TemplateObject.GetComponent<PrefabInfo>();
        // A fresh instance id and an invalid workshop id mark the edited asset as new rather than
        // tied to a published item.
        SimulationManager.instance.m_metaData.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
        SimulationManager.instance.m_metaData.m_WorkshopPublishedFileId = PublishedFileId.invalid;
        this.owner.Complete();
      }
    }

    /// <summary>
    /// m_CurrentAsset must be non-null here. In sub-mesh modes the callback gets null to signal a
    /// cancel and the wizard completes; in normal mode the wizard goes back one step.
    /// </summary>
    private void OnBack(UIComponent comp, UIMouseEventParameter p)
    {
      this.m_CurrentAsset.DestroyAsset();
      this.m_CurrentAsset = (ImportAsset) null;
      if(m_StandaloneModelImporter)
        this.component.Hide();
      else if(m_BuildingSubmeshImportCallback != null)
      {
            this.m_BuildingSubmeshImportCallback.Invoke(null);
            this.m_BuildingSubmeshImportCallback = null;
            this.owner.Complete();
      }
      else if(m_VehicleSubmeshImportCallback != null)
      {
            this.m_VehicleSubmeshImportCallback.Invoke(null);
            this.m_VehicleSubmeshImportCallback = null;
            this.owner.Complete();
      }
      else
        this.owner.GoBack();
    }

    /// <summary>
    /// Index 0 loads the template's default model when the template has a preview, because
    /// RefreshAssetList puts the template entry first; any other valid index imports that file and
    /// sets a default scale; an out-of-range index such as -1 resets the panel.
    /// </summary>
    public void OnFileSelectionChanged(UIComponent comp, int index)
    {
        this.ResetTransformFields();
      if (index >= 0 && index < this.m_FileList.items.Length)
      {
        this.m_ContinueButton.isEnabled = false;
        if (this.selectedTemplate != (UnityEngine.Object) null && this.hasPreview && index == 0)
          this.m_CurrentAsset.ImportDefault();
        else
        { 

          // m_AssetsPath is already set here because Awake read assetImportPath when creating the
          // reporters.
          this.m_CurrentAsset.Import(AssetImporterAssetImport.m_AssetsPath, this.m_FileList.items[index]);
          SetDefaultScale();
        }
      }
      else
        this.Reset();
    }

    /// <summary>
    /// Reporters run only while the file list is visible; on showing, the list is rebuilt before
    /// they start.
    /// </summary>
    private void OnFileListVisibilityChanged(UIComponent comp, bool visible)
    {
      if (comp != this.m_FileList)
        return;
      if (visible)
      {
        this.RefreshAssetList(m_ModelExtensions);
        for (int index = 0; index < m_ModelExtensions.Length; ++index)
        {
          if (this.m_FileSystemReporter[index] != null)
            this.m_FileSystemReporter[index].Start();
        }
      }
      else
      {
        for (int index = 0; index < m_ModelExtensions.Length; ++index)
        {
          if (this.m_FileSystemReporter[index] != null)
            this.m_FileSystemReporter[index].Stop();
        }
      }
    }

    /// <summary>
    /// The camera renders into the large sprite at 0.88 of screen resolution while the sprite fades
    /// from 0 to 1 and grows from 0.66 to 0.88 of the screen over 0.15, re-centered each step; at
    /// 1920x1080 that is 1267.2x712.8 growing to 1689.6x950.4.
    /// </summary>
    public void OnOpenLargePreview()
    {
      this.m_SmallPreview.texture = (Texture) null;
      this.m_PreviewCamera.SetPreview(this.m_LargePreview, this.m_LargePreview.GetUIView().GetScreenResolution() * 0.88f);
      this.m_PreviewCamera.alpha = false;
      this.m_LargePreview.Show();
      Vector2 startSize = this.m_LargePreview.GetUIView().GetScreenResolution() * 0.66f;
      Vector2 endSize = this.m_LargePreview.GetUIView().GetScreenResolution() * 0.88f;
      ColossalFramework.ValueAnimator.Animate("LargePreview", (Action<float>) (val =>
      {
        if ((UnityEngine.Object) this.m_LargePreview != (UnityEngine.Object) null)
        {
          this.m_LargePreview.opacity = val;
          this.m_LargePreview.size = Vector2.Lerp(startSize, endSize, val);
          this.m_LargePreview.CenterTo((UIComponent) null);
        }
      }), new ColossalFramework.AnimatedFloat(0.0f, 1f, 0.15f));
    }

    /// <summary>
    /// Runs the open animation backwards; on completion the camera returns to the small preview
    /// with alpha and the large sprite is hidden. The null checks guard against the components
    /// being destroyed mid-animation.
    /// </summary>
    public void OnCloseLargePreview()
    {
      Vector2 startSize = this.m_LargePreview.GetUIView().GetScreenResolution() * 0.66f;
      Vector2 endSize = this.m_LargePreview.GetUIView().GetScreenResolution() * 0.88f;
      ColossalFramework.ValueAnimator.Animate("LargePreview", (Action<float>) (val =>
      {
        if ((UnityEngine.Object) this.m_LargePreview != (UnityEngine.Object) null)
        {
          this.m_LargePreview.opacity = val;
          this.m_LargePreview.size = Vector2.Lerp(startSize, endSize, val);
          this.m_LargePreview.CenterTo((UIComponent) null);
        }
      }), new ColossalFramework.AnimatedFloat(1f, 0.0f, 0.15f), (Action) (() =>
      {
        if ((UnityEngine.Object) this.m_LargePreview != (UnityEngine.Object) null)
        {
          if ((UnityEngine.Object) this.m_PreviewCamera != (UnityEngine.Object) null)
          {
            this.m_PreviewCamera.burnedAmount = 0.0f;
            this.m_PreviewCamera.preview = this.m_SmallPreview;
            this.m_PreviewCamera.alpha = true;
          }
          this.m_LargePreview.Hide();
        }
      }));
    }
    /// <summary>
    /// Reapplies the full scale, rotation and pivot state rather than a delta; does nothing without
    /// a current asset.
    /// </summary>
    public void ApplyTransform()
    {
        if (this.m_CurrentAsset != null)
        {
            this.m_CurrentAsset.ApplyTransform(this.GetScaleMesh(), m_Rotation, m_BottomPivot.isChecked);
        }
    }

    public void OnScaleSubmitted()
    {
        ApplyTransform();
    }

  public void OnBottomPivotChanged()
  {
        ApplyTransform();
  }
  /// <summary>
  /// Each press adds 90 degrees and the value is not wrapped, so four presses give 360.
  /// </summary>
  public void OnRotateX()
    {
        m_Rotation.x += 90.0f;
        ApplyTransform();
    }
    public void OnRotateY()
    {
        m_Rotation.y += 90.0f;
        ApplyTransform();
    }
    public void OnRotateZ()
    {
        m_Rotation.z += 90.0f;
        ApplyTransform();
    }

    /// <summary>
    /// Index 0 selects full shading and 1 lighting only; other indices change nothing.
    /// </summary>
    public void OnViewModeSelectionChanged(UIComponent comp, int index)
    {
      switch (index)
      {
        case 0:
          PreviewCamera.InfoRenderer.FullShading();
          break;
        case 1:
          PreviewCamera.InfoRenderer.LightingOnly();
          break;
      }
    }

    /// <summary>
    /// Maps a two-entry selection to a bool: index 0 shows the grid, any other value hides it;
    /// reading gives 0 or 1.
    /// </summary>
    public int showGrid
    {
      get
      {
        return !this.m_PreviewCamera.showGrid ? 1 : 0;
      }
      set
      {
        this.m_PreviewCamera.showGrid = (value == 0);
      }
    }

    public void OpenFolder()
    {
      ColossalFramework.Utils.OpenInFileBrowser(assetImportPath);
    }

    /// <summary>
    /// Reporter events are forwarded through ThreadHelper.dispatcher instead of rebuilding the list
    /// directly in the handler.
    /// </summary>
    private void RefreshAssetList(object sender, ReporterEventArgs e)
    {
      ThreadHelper.dispatcher.Dispatch((Action) (() => this.RefreshAssetList(m_ModelExtensions)));
    }

    /// <summary>
    /// Builds the list with the template entry first when the template has a preview, then every
    /// file whose extension exactly matches one given, skipping LOD-suffixed names. If reading the
    /// folder fails, the error is logged and forwarded and only the template entry remains; if the
    /// folder is missing, the items are left as they were. Selecting index 0 at the end loads the
    /// template default.
    /// </summary>
    private void RefreshAssetList(string[] extensions)
    {
      this.component.Focus();
      List<string> stringList = new List<string>();
      if (this.selectedTemplate != (UnityEngine.Object)null && this.hasPreview)
        stringList.Add(Locale.Get("ASSETIMPORTER_TEMPLATE"));
      DirectoryInfo directoryInfo = new DirectoryInfo(assetImportPath);
      if (directoryInfo.Exists)
      {
        FileInfo[] files = (FileInfo[])null;
        try
        {
          files = directoryInfo.GetFiles();
        }
        catch (Exception ex)
        {
          UnityEngine.Debug.LogError("An exception occured " + (object)ex);
          UIView.ForwardException(ex);
        }
        if (files != null)
        {
          foreach (FileInfo fileInfo in files)
          {
            if (!Path.GetFileNameWithoutExtension(fileInfo.Name).EndsWith(sLODModelSignature, StringComparison.OrdinalIgnoreCase))
            {
              for (int i = 0; i < extensions.Length; ++i)
              {
                // String.Compare is case-sensitive, so "a.Fbx" matches no entry.
                if (String.Compare(Path.GetExtension(fileInfo.Name), extensions[i]) == 0)
                  stringList.Add(fileInfo.Name);
              }
            }
          }
        }
        this.m_FileList.items = stringList.ToArray();
      }
      // The bool cast uses Unity's existence check on the template object.
      if (!(bool)((UnityEngine.Object)this.selectedTemplate) || !this.hasPreview)
        return;
      this.m_FileList.selectedIndex = 0;
    }

    /// <summary>
    /// Uniform scale from the text box: "2.5" gives (2.5, 2.5, 2.5), and text that does not parse
    /// gives (1, 1, 1).
    /// </summary>
    private Vector3 GetScaleMesh()
    {
      float result;
      if (float.TryParse(this.m_Scale.text, out result))
        return new Vector3(result, result, result);
      return Vector3.one;
    }

    /// <summary>
    /// Escape clicks Back and Return clicks Continue, marking the event used; events already used
    /// are ignored.
    /// </summary>
    private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
      if ((bool) ((UIComponentEventParameter) p).used)
        return;
      if (p.keycode == KeyCode.Escape)
      {
        this.m_BackButton.SimulateClick();
        ((UIComponentEventParameter) p).Use();
      }
      else
      {
        if (p.keycode != KeyCode.Return)
          return;
        this.m_ContinueButton.SimulateClick();
        ((UIComponentEventParameter) p).Use();
      }
    }

    /// <summary>
    /// The asset's suggested scale is floored when above 1, otherwise 1 is used: 3.7 gives "3", 0.4
    /// gives "1".
    /// </summary>
    private void SetDefaultScale()
    {
      float defualtScale = this.m_CurrentAsset.CalculateDefaultScale();
      if ((double)defualtScale > 1.0)
        this.m_Scale.text = System.Math.Floor((double)defualtScale).ToString();
      else
        this.m_Scale.text = (1.0f).ToString();
    }
}
