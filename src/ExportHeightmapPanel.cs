/*
 * Exports the current terrain heights to an image file in the shared heightmaps folder. Each time
 * the panel becomes visible, ReadHeightmap fetches the heights through a simulation-manager
 * action, stores them in m_CurrentHeightmap and shows a fading preview. The file list shows
 * existing heightmaps, newest first. One FileSystemReporter per extension watches that folder
 * while the list is visible, and a change triggers a rescan. OnApply writes m_CurrentHeightmap in
 * the format and precision picked in the two dropdowns, asking before overwriting an existing
 * file. Awake resolves child components that Start and later handlers rely on.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Importers;
using ColossalFramework.Threading;
using ColossalFramework.IO;
using ColossalFramework.UI;

public class ExportHeightmapPanel : HeightmapPanel
{
    /// <summary>
    /// The extensions that the listing accepts; this array also sets how many file reporters there
    /// are.
    /// </summary>
    private static readonly string[] m_Extensions = Image.GetExtensions((Image.SupportedFileFormat)164);

    private UIDropDown m_FormatDropdown;
    private UIDropDown m_PrecisionDropdown;
    private UITextField m_FileName;
    private UILabel m_LoadingLabel;
    private UIListBox m_FileList;
    private UIButton m_ExportButton;
    private UITextureSprite m_PreviewSprite;
    private Transform m_LoadingProgress;
    /// <summary>
    /// Sized from m_Extensions so that index i watches extension i. Slots stay null until Start
    /// fills them.
    /// </summary>
    private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

    /// <summary>
    /// Raw height bytes written by ReadHeightmap and read by AssignPreview and SaveHeightmap; null
    /// until the first successful read.
    /// </summary>
    private byte[] m_CurrentHeightmap;

    /// <summary>
    /// Extra distance below the parent's bottom edge where the slide-in starts and the slide-out
    /// ends.
    /// </summary>
    public float m_SafeMargin = 20f;
    public float m_ShowHideTime = 0.3f;
    public EasingType m_ShowEasingType = (EasingType)13;
    public EasingType m_HideEasingType = (EasingType)13;
    /// <summary>
    /// Spinner speed in degrees per second, applied each frame in Update.
    /// </summary>
    public float m_RotationSpeed = 280.0f;


    public void OpenFolder()
    {
        Utils.OpenInFileBrowser(HeightmapPanel.heightMapsPath);
    }

    /// <summary>
    /// Disposes each reporter and clears its slot, so later visibility handlers skip it through
    /// their null checks.
    /// </summary>
    void OnDestroy()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Dispose();
                m_FileSystemReporter[i] = null;
            }
        }
    }

    /// <summary>
    /// Watchers run only while the list is visible. The folder is rescanned first, so the list is
    /// current before change events start arriving.
    /// </summary>
    private void OnFileListVisibilityChanged(UIComponent comp, bool visible)
    {
        if (comp == m_FileList)
        {
            if (visible)
            {
                Refresh();

                // start listeners
                for (int i = 0; i < m_Extensions.Length; i++)
                {
                    if (m_FileSystemReporter[i] != null)
                    {
                        m_FileSystemReporter[i].Start();
                    }
                }
            }
            else
            {
                // release listeners
                for (int i = 0; i < m_Extensions.Length; i++)
                {
                    if (m_FileSystemReporter[i] != null)
                    {
                        m_FileSystemReporter[i].Stop();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reporter callback; the rescan is handed to ThreadHelper.dispatcher rather than run inside
    /// the callback.
    /// </summary>
    private void Refresh(object sender, ReporterEventArgs e)
    {
        ThreadHelper.dispatcher.Dispatch(delegate
        {
            // Update thread
            Refresh();
        });
    }

    void Awake()
    {
        m_FileName = Find<UITextField>("FileName");
        m_FormatDropdown = Find<UIDropDown>("FormatDropdown");
        m_PrecisionDropdown = Find<UIDropDown>("PrecisionDropdown");
        m_FileList = Find<UIListBox>("FileList");
        m_ExportButton = Find<UIButton>("Export");
        m_PreviewSprite = Find<UITextureSprite>("Preview");

        m_LoadingLabel = Find<UILabel>("LoadingLabel");
        m_LoadingProgress = Find<UISprite>("ProgressSprite").transform;

        // The visibility subscription is what starts and stops the folder watchers.
        this.m_FileList.eventVisibilityChanged += OnFileListVisibilityChanged;
    }

    void Start()
    {
        // The panel starts hidden with Export disabled. Refresh enables Export again if the folder
        // already holds matching files.
        component.Hide();
        m_LoadingLabel.Hide();
        m_ExportButton.isEnabled = false;

        Refresh();

        for (int i = 0; i < m_Extensions.Length; i++)
        {
            // Each reporter watches "*" plus one extension in the heightmaps folder and calls
            // Refresh(sender, e) when files change.
            m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], HeightmapPanel.heightMapsPath, Refresh);
        }
    }

    private void CreateHeightmapFromTerrain()
    {
        // The preview stays transparent until AssignPreview fades it in; the loading label also
        // starts the spinner in Update.
        m_PreviewSprite.opacity = 0;
        m_LoadingLabel.Show();
        StartCoroutine(ReadHeightmap());
    }

    /// <summary>
    /// Run as a simulation-manager action. Its single yielded value is what ReadHeightmap reads
    /// back from task.returnValue, and it is null when no TerrainManager exists.
    /// </summary>
    IEnumerator<byte[]> GetTerrainHeights()
    {
        if (Singleton<TerrainManager>.exists)
        {
            yield return Singleton<TerrainManager>.instance.GetHeightmap();
        }
        else
        {
            yield return null;
        }
    }

    IEnumerator ReadHeightmap()
    {
        // get new heights from simulation thread
        if (Singleton<SimulationManager>.exists)
        {
            // The coroutine waits on the queued task instead of reading terrain directly. Without
            // a SimulationManager nothing is read.
            var task = Singleton<SimulationManager>.instance.AddAction(GetTerrainHeights());
            yield return task.WaitTaskCompleted(this);

            // assign new heights
            if (task.returnValue != null)
            {
                // A null result leaves the previous heights and preview unchanged.
                m_CurrentHeightmap = task.returnValue;
                AssignPreview();
            }
        }
        yield return 0;
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            // Every time the panel is shown, the terrain is read again, so the export reflects the
            // latest edits.
            CreateHeightmapFromTerrain();
            m_FileList.Focus();
        }
    }

    public void Show()
    {
        if (!component.isVisible)
        {
            // The panel slides up from below its parent's bottom edge. For example, with a parent
            // at y 0, parent height 800 and panel height 200, y animates from 820 to 600.
            float from = component.parent.relativePosition.y + component.parent.size.y;
            float to = from - component.size.y;
            component.Show();
            ValueAnimator.Animate(this.GetType().ToString(), delegate (float val)
            {
                Vector3 relativePosition4 = component.relativePosition;
                relativePosition4.y = val;
                component.relativePosition = relativePosition4;
            }, new AnimatedFloat(from + m_SafeMargin, to, m_ShowHideTime, m_ShowEasingType));
        }
    }

    public void Hide()
    {
        if (component.isVisible)
        {
            // The reverse slide, from 600 to 820 in the same example. The panel is hidden only in
            // the completion callback, after the slide finishes. Show and Hide animate under the
            // same key.
            float to = component.parent.relativePosition.y + component.parent.size.y;
            float from = to - component.size.y;
            ValueAnimator.Animate(this.GetType().ToString(), delegate (float val)
            {
                Vector3 relativePosition2 = component.relativePosition;
                relativePosition2.y = val;
                component.relativePosition = relativePosition2;
            }, new AnimatedFloat(from, to + m_SafeMargin, m_ShowHideTime, m_HideEasingType), delegate
            {
                component.Hide();
            });
        }
    }

    /// <summary>
    /// Rebuilds the file list from the heightmaps folder, keeping only files whose extension
    /// exactly matches an entry in m_Extensions.
    /// </summary>
    private void Refresh()
    {
        component.Focus();

        List<string> files = new List<string>();
        DirectoryInfo directory = new DirectoryInfo(HeightmapPanel.heightMapsPath);

        if (directory.Exists)
        {
            // list files
            FileInfo[] fileInfo = null;

            try
            {
                fileInfo = directory.GetFiles();
                // Sorted by last write time, newest first, so index 0 is the most recent file.
                Sort(fileInfo, SortingType.Timestamp);

            }
            catch (Exception e)
            {
                // On failure the exception is logged and forwarded; fileInfo stays null, so the
                // list is emptied and Export is disabled.
                Debug.LogError("An exception occured " + e);
                UIView.ForwardException(e);
            }

            if (fileInfo != null)
            {
                foreach (FileInfo file in fileInfo)
                {
                    for (int i = 0; i < m_Extensions.Length; i++)
                    {
                        string extension = m_Extensions[i];
                        // String.Compare here is case-sensitive, so a name whose extension differs
                        // only in letter case from a listed one is skipped.
                        if (String.Compare(Path.GetExtension(file.Name), extension) == 0)
                        {
                            files.Add(file.Name);
                        }
                    }
                }
            }

            m_FileList.items = files.ToArray();

            // Enable / Disable interactions
            if (files.Count > 0)
            {
                // Selecting the newest file copies its name into the file name field, if the
                // selection handler is attached.
                m_FileList.selectedIndex = 0;
                m_ExportButton.isEnabled = true;
            }
            else
            {
                m_ExportButton.isEnabled = false;
            }
        }
    }

    private void AssignPreview()
    {
        if (m_PreviewSprite.texture != null)
        {
            // The previous preview texture is destroyed before a new one replaces it, so repeated
            // reads do not leave old textures behind.
            UnityEngine.Object.DestroyImmediate(m_PreviewSprite.texture);
        }

        // The 16-bit heights are converted to RGB24 only for display; the export path rebuilds its
        // own image from the same bytes.
        Image image = new Image(1081, 1081, Image.kFormatAlpha16, m_CurrentHeightmap);
        image.Convert(TextureFormat.RGB24);
        m_PreviewSprite.texture = image.CreateTexture();

        //fade it in
        ValueAnimator.Animate("ReadingHeightmap", delegate (float val)
        {
            m_PreviewSprite.opacity = val;
        }, new AnimatedFloat(0.0f, 1.0f, 0.2f, (EasingType)7));

        if (m_CurrentHeightmap != null)
        {
            m_ExportButton.isEnabled = true;
        }

        m_LoadingLabel.Hide();
    }

    /// <summary>
    /// Copies the selected file name into the name field. An out-of-range index, such as -1, clears
    /// the field.
    /// </summary>
    public void OnHeightmapSelectionChanged(UIComponent comp, int index)
    {
        if (index >= 0 && index < m_FileList.items.Length)
        {
            m_FileName.text = m_FileList.items[index];
        }
        else
        {
            m_FileName.text = string.Empty;
        }
    }

    void Update()
    {
        if (m_LoadingLabel.isVisible)
        {
            m_LoadingProgress.Rotate(Vector3.back, m_RotationSpeed * Time.deltaTime);
        }
    }

    /// <summary>
    /// Indexes 0, 1 and 2 here must line up with the same cases in GetExtensionFormat, so reorder
    /// both together with the dropdown. Any other index returns string.Empty.
    /// </summary>
    private string GetExtension()
    {
        switch (m_FormatDropdown.selectedIndex)
        {
            case 0:
                return ".png";
            case 1:
                return ".raw";
            case 2:
                return ".tiff";
        }
        return string.Empty;
    }

    private Image.BufferFileFormat GetExtensionFormat()
    {
        switch (m_FormatDropdown.selectedIndex)
        {
            case 0:
                return (Image.BufferFileFormat)0;
            case 1:
                return (Image.BufferFileFormat)5;
            case 2:
                return (Image.BufferFileFormat)6;
        }
        return (Image.BufferFileFormat)(-1);
    }

    /// <summary>
    /// Index 0 keeps 16-bit precision and index 1 reduces it to Alpha8; any other index returns
    /// Image.kFormatNone.
    /// </summary>
    private TextureFormat GetExportFormat()
    {
        switch (m_PrecisionDropdown.selectedIndex)
        {
            case 0:
                return Image.kFormatAlpha16;
            case 1:
                return TextureFormat.Alpha8;
        }
        return Image.kFormatNone;
    }

    /// <summary>
    /// Rebuilds a 16-bit image from m_CurrentHeightmap, converts it to the chosen precision,
    /// encodes it in the chosen file format and writes it, replacing any existing file.
    /// </summary>
    private void SaveHeightmap(string filePath)
    {
        Image image = new Image(1081, 1081, Image.kFormatAlpha16, m_CurrentHeightmap);
        image.Convert(GetExportFormat());

        byte[] fileContents = image.GetFormattedImage(GetExtensionFormat());
        File.WriteAllBytes(filePath, fileContents);
    }

    public void OnApply()
    {
        // The name is forced to the selected format's extension. For example, "island" becomes
        // "island.png" and "island.raw" becomes "island.png" when PNG is selected.
        string fileName = VerifyExtension(m_FileName.text, GetExtension());
        string finalPath = Path.Combine(
            HeightmapPanel.heightMapsPath,
            fileName
        );

        if (!File.Exists(finalPath))
        {
            SaveHeightmap(finalPath);
        }
        else
        {
            // finalPath is captured by the callback, and only a result of 1 writes the file.
            ConfirmPanel.ShowModal("CONFIRM_HEIGHTMAPOVERRIDE", delegate (UIComponent comp, int ret)
            {
                if (ret == 1)
                {
                    SaveHeightmap(finalPath);
                }
            });
        }
    }
}
