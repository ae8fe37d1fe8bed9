/*
 * Lists PNG, TIFF and RAW files in the heightmap folder, decodes the selected one in a background
 * task, and on Apply queues it as the terrain height map. File watchers are created in Start, and
 * they run only while the file list is visible. LoadSelected clears the shared result fields,
 * records the requested path and dispatches LoadImageThreaded. That worker posts its pixel buffer
 * and a preview image back through the dispatcher, where AssignPreview or ShowError updates the
 * UI. OnApply later reads whichever buffer is set and passes it to the terrain manager as a
 * simulation action.
 */
using UnityEngine;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Threading;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Importers;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;

public class ImportHeightmapPanel : HeightmapPanel
{
	/// <summary>
	/// Holds the extensions of the three accepted formats. The watcher array and the filter in
	/// Refresh both index into it, so their lengths and order must match.
	/// </summary>
	private static readonly string[] m_Extensions = Image.GetExtensions(Image.SupportedFileFormat.Png | Image.SupportedFileFormat.Tiff | Image.SupportedFileFormat.Raw);

	/// <summary>
	/// Holds one watcher per extension, at the same index as in m_Extensions. The slots stay null
	/// until Start, which is why every use checks for null first.
	/// </summary>
	private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

	/// <summary>
	/// Extra distance below the parent's bottom edge where the slide-in starts and the slide-out
	/// ends.
	/// </summary>
	public float m_SafeMargin = 20.0f;

	public float m_ShowHideTime = 0.3f;

	public EasingType m_ShowEasingType = EasingType.BackEaseOut;

	public EasingType m_HideEasingType = EasingType.BackEaseOut;

	public float m_RotationSpeed = 280.0f;

	/// <summary>
	/// These three are set on the main thread from the worker's result. LoadSelected
	/// clears them before each load, so at most one of the two buffers is set afterwards.
	/// </summary>
	bool m_Rescaled = false;
	byte[] m_LastHeightmap8 = null;
	byte[] m_LastHeightmap16 = null;
	/// <summary>
	/// Path of the most recent load request. A worker result for any other path is dropped, so only
	/// the latest selection reaches the preview.
	/// </summary>
	string m_LoadingPath = null;

	UILabel m_LoadingLabel;

	UIListBox m_FileList;

	UIButton m_ApplyButton;

	UITextureSprite m_PreviewSprite;

	UILabel m_ErrorLabel;

	UILabel m_InfoLabel;

	Transform m_LoadingProgress;

	public void OpenFolder()
	{
		Utils.OpenInFileBrowser(heightMapsPath);
	}

	void OnDestroy()
	{
		// Disposes each watcher and nulls its slot, so later visibility handlers skip it.
		for (int i = 0; i < ImportHeightmapPanel.m_Extensions.Length; i++)
		{
			if (m_FileSystemReporter[i] != null)
			{
				m_FileSystemReporter[i].Dispose();
				m_FileSystemReporter[i] = null;
			}
		}
	}

	void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			m_FileList.Focus();
		}
	}

	void OnFileListVisibilityChanged(UIComponent comp, bool visible)
	{
		// Watchers start and stop with the file list, so folder changes are only tracked while it
		// is shown. Showing the list also rebuilds it, which picks up changes made while it was
		// hidden.
		if (comp == (UIComponent)m_FileList)
		{
			if (visible)
			{
				Refresh();

				for (int i = 0; i < ImportHeightmapPanel.m_Extensions.Length; i++)
				{
					if (m_FileSystemReporter[i] != null)
					{
						m_FileSystemReporter[i].Start();
					}
				}
			}
			else
			{
				for (int i = 0; i < ImportHeightmapPanel.m_Extensions.Length; i++)
				{
					if (m_FileSystemReporter[i] != null)
					{
						m_FileSystemReporter[i].Stop();
					}
				}
			}
		}
	}

	void Refresh(object sender, ReporterEventArgs e)
	{
		// Queues the list rebuild on the dispatcher instead of running it inside the watcher
		// callback, because Refresh touches UI components.
		ThreadHelper.dispatcher.Dispatch(delegate
					{
						Refresh();
					});
	}

	void Awake()
	{
		m_InfoLabel = Find<UILabel>("BitsLabel");
		m_FileList = Find<UIListBox>("FileList");
		m_ApplyButton = Find<UIButton>("Apply");
		m_PreviewSprite = Find<UITextureSprite>("Preview");
		m_ErrorLabel = Find<UILabel>("ErrorLabel");
		m_LoadingLabel = Find<UILabel>("LoadingLabel");
		m_LoadingProgress = m_LoadingLabel.Find<UISprite>("ProgressSprite").transform;

		m_FileList.eventVisibilityChanged += OnFileListVisibilityChanged;
	}

	void Start()
	{
		component.Hide();
		m_ErrorLabel.isVisible = false;
		m_InfoLabel.Hide();
		m_LoadingLabel.Hide();
		m_ApplyButton.isEnabled = false;

		Refresh();

		// Watchers are created after the first Refresh and are not started here;
		// OnFileListVisibilityChanged starts them.
		for (int i = 0; i < ImportHeightmapPanel.m_Extensions.Length; i++)
		{
			// Each watcher filters on "*" plus one extension and calls back into the two-argument
			// Refresh.
			m_FileSystemReporter[i] = new FileSystemReporter("*" + ImportHeightmapPanel.m_Extensions[i], HeightmapPanel.heightMapsPath, Refresh);
		}
	}

	public void Show()
	{
		if (!component.isVisible)
		{
			// This is the parent's bottom edge. Show slides the panel from SafeMargin below it up
			// until the panel's bottom rests on it. Example: a parent at y 100 with height 500
			// gives 600, so a 300-high panel animates from 620 to 300.
			float startY = component.parent.relativePosition.y + component.parent.size.y;
			component.Show();
			ValueAnimator.Animate(GetType().ToString(), val =>
			{
				Vector3 pos = component.relativePosition;
				pos.y = val;
				component.relativePosition = pos;
			},
			new AnimatedFloat(startY + m_SafeMargin, startY - component.size.y, m_ShowHideTime, m_ShowEasingType));
		}
	}

	public void Hide()
	{
		if (component.isVisible)
		{
			float startY = component.parent.relativePosition.y + component.parent.size.y;
			// Reverses the Show animation under the same key, and hides the component only after
			// the slide-out has finished.
			ValueAnimator.Animate(GetType().ToString(), val =>
			{
				Vector3 pos = component.relativePosition;
				pos.y = val;
				component.relativePosition = pos;
			},
			new AnimatedFloat(startY - component.size.y, startY + m_SafeMargin, m_ShowHideTime, m_HideEasingType),
			() =>
			{
				component.Hide();
			});
		}
	}

	private void Refresh()
	{
		component.Focus();
		List<string> filesNames = new List<string>();
		DirectoryInfo folderInfo = new DirectoryInfo(HeightmapPanel.heightMapsPath);
		// If the folder does not exist, the list, selection and Apply button are left unchanged.
		if (folderInfo.Exists)
		{
			FileInfo[] intersectionFiles = null;

			try
			{
				intersectionFiles = folderInfo.GetFiles();
				// Errors are logged and forwarded. If GetFiles itself throws, intersectionFiles
				// stays null, so the list is emptied and Apply is disabled.
				Sort(intersectionFiles, SortingType.Timestamp);
			}
			catch (Exception e)
			{
				Debug.LogError("An exception occured " + e);
				UIView.ForwardException(e);
			}
			if (intersectionFiles != null)
			{
				foreach (FileInfo info in intersectionFiles)
				{
					for (int i = 0; i < ImportHeightmapPanel.m_Extensions.Length; i++)
					{
						// The comparison is case-sensitive, so a file is listed only when its
						// extension matches an entry exactly, casing included.
						if (String.Compare(Path.GetExtension(info.Name), ImportHeightmapPanel.m_Extensions[i]) == 0)
						{
							filesNames.Add(info.Name);
						}
					}
				}
			}
			m_FileList.items = filesNames.ToArray();

			// Selects the first entry in timestamp-sorted order and enables Apply; Refresh does
			// not start a load itself.
			if (filesNames.Count > 0)
			{
				m_FileList.selectedIndex = 0;
				m_ApplyButton.isEnabled = true;
			}
			else
			{
				m_ApplyButton.isEnabled = false;
			}
		}
	}

	void AssignPreview(Image image)
	{
		// The previous preview texture is destroyed before its reference is replaced.
		if (m_PreviewSprite.texture != null)
		{
			DestroyImmediate(m_PreviewSprite.texture);
		}

		m_PreviewSprite.texture = image.CreateTexture();
		m_PreviewSprite.texture.wrapMode = TextureWrapMode.Clamp;

		// Fade in
		ValueAnimator.Animate("LoadingHeightmap", val =>
		{
			m_PreviewSprite.opacity = val;
			m_InfoLabel.opacity = val;
		}, new AnimatedFloat(0, 1, 0.2f, EasingType.SineEaseIn));

		// Apply and the bit-depth hint appear only when the worker produced a buffer. A second
		// line reading "Rescaled" is added if the source was resized.
		if (m_LastHeightmap8 != null || m_LastHeightmap16 != null)
		{
			m_ApplyButton.isEnabled = true;
			m_InfoLabel.Show();

			string hint = string.Empty;
			if (m_LastHeightmap8 != null)
			{
				hint += "8-bits map";
			}
			else if (m_LastHeightmap16 != null)
			{
				hint += "16-bits map";
			}
			if (m_Rescaled)
			{
				hint += "\n" + "Rescaled";
			}

			m_InfoLabel.text = hint;
		}

		m_LoadingLabel.Hide();
	}

	/// <summary>
	/// Runs as a task dispatched by LoadSelected. It works only on locals and the given path, and
	/// hands every result to the dispatcher rather than writing fields itself.
	/// </summary>
	void LoadImageThreaded(string path, uint flags)
	{
		System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
		bool rescaled = false;
		byte[] heightmap8 = null;
		byte[] heightmap16 = null;

		try
		{
			timer.Start();

			Image image = new Image(path, flags, Image.SupportedFileFormat.Png | Image.SupportedFileFormat.Tiff | Image.SupportedFileFormat.Raw);

			// Formats at or above kFormatAlpha16 are kept at 16 bits and fill heightmap16. All
			// other formats are reduced to Alpha8 and fill heightmap8.
			if (image.format >= Image.kFormatAlpha16)
			{
				image.Convert(Image.kFormatAlpha16);

				// Rescale
				if (image.width != 1081 || image.height != 1081)
				{
					// Images that are not 1081x1081 are resized. If Resize reports failure, the
					// exception reaches the catch block, which shows the load error.
					if (image.Resize(1081, 1081))
					{
						rescaled = true;
					}
					else
					{
						throw new Exception("Resize not supported: " + image.format + "-" + image.width + "x" + image.height + " Expected: " + 1081 + "x" + 1081);
					}
				}

				// Pixels are captured before the RGB24 conversion; the converted image is used
				// only to build the preview texture.
				heightmap16 = image.GetPixels();

				image.Convert(TextureFormat.RGB24);
			}
			else
			{
				image.Convert(TextureFormat.Alpha8);

				// Rescale
				if (image.width != 1081 || image.height != 1081)
				{
					if (image.Resize(1081, 1081))
					{
						rescaled = true;
					}
					else
					{
						throw new Exception("Resize not supported: " + image.format + "-" + image.width + "x" + image.height + " Expected: " + 1081 + "x" + 1081);
					}
				}

				heightmap8 = image.GetPixels();

				image.Convert(TextureFormat.RGB24);
			}

			timer.Stop();

			// Simulate a little work...
			if (timer.ElapsedMilliseconds < 200)
			{
				// Pads each load to at least 200 ms so the spinner is seen. For example, a decode
				// that takes 50 ms then sleeps another 150.
				System.Threading.Thread.Sleep(200 - (int)timer.ElapsedMilliseconds);
			}

			ThreadHelper.dispatcher.Dispatch(
			delegate
			{
				// Drops the result if another file was selected in the meantime, because
				// LoadSelected has already overwritten m_LoadingPath.
				if (path == m_LoadingPath)
				{
					m_Rescaled = rescaled;
					m_LastHeightmap8 = heightmap8;
					m_LastHeightmap16 = heightmap16;
					AssignPreview(image);
				}
			});
		}
		catch (Exception ex)
		{
			timer.Stop();

			Debug.LogError(ex.GetType() + " " + ex.Message + "[" + path + "]" + "\n" + Environment.StackTrace);
			ThreadHelper.dispatcher.Dispatch(delegate
						{
							ShowError(path);
						});
		}
	}

	void ShowError(string path)
	{
		m_LoadingLabel.Hide();
		m_ErrorLabel.Show();

		m_ErrorLabel.text = StringUtils.SafeFormat(Locale.Get("HEIGHTMAP_LOADERROR"), Path.GetFileName(path));

		// Fade in
		ValueAnimator.Animate("ErrorLoadingHeightmap", val =>
		{
			m_ErrorLabel.opacity = val;
		}, new AnimatedFloat(0, 1, 0.2f, EasingType.SineEaseIn));
	}

	public void LoadSelected()
	{
		// Clearing the old results first keeps Apply from using the previous file while the new
		// one loads.
		m_LastHeightmap8 = null;
		m_LastHeightmap16 = null;
		m_Rescaled = false;
		m_LoadingPath = null;

		m_ApplyButton.isEnabled = false;

		// Fade out
		ValueAnimator.Animate("ErrorLoadingHeightmap", val =>
		{
			m_ErrorLabel.opacity = val;
		}, new AnimatedFloat(1, 0, 0.2f, EasingType.SineEaseIn), () =>
		{
			m_ErrorLabel.Hide();
		});

		// Fade out
		ValueAnimator.Animate("LoadingHeightmap", val =>
		{
			m_PreviewSprite.opacity = val;
			m_InfoLabel.opacity = val;
		}, new AnimatedFloat(1, 0, 0.2f, EasingType.SineEaseIn), () =>
		{
			// The texture is destroyed before the reference is dropped.
			if (m_PreviewSprite.texture != null)
			{
				DestroyImmediate(m_PreviewSprite.texture);
			}
			m_PreviewSprite.texture = null;
			m_InfoLabel.Hide();
		});

		// If the list is empty or nothing is selected, nothing is loaded and the loading label
		// stays hidden.
		if (m_FileList.selectedIndex >= 0 && m_FileList.selectedIndex < m_FileList.items.Length)
		{
			string path = Path.Combine(HeightmapPanel.heightMapsPath, m_FileList.items[m_FileList.selectedIndex]);

			m_LoadingLabel.Show();
			// Set before the task is dispatched so the worker's path check can match it.
			m_LoadingPath = path;

			ThreadHelper.taskDistributor.Dispatch(
			delegate
			{
				LoadImageThreaded(path, 1081u);
			});
		}
	}

	public void OnHeightmapSelectionChanged(UIComponent comp, int index)
	{
		// Selection changes made while the panel is hidden do not start a load.
		if (component.isVisible)
		{
			LoadSelected();
		}
	}

	void Update()
	{
		if (m_LoadingLabel.isVisible)
		{
			// Spins the progress sprite by m_RotationSpeed degrees per second while the loading
			// label is shown.
			m_LoadingProgress.Rotate(Vector3.back, m_RotationSpeed * Time.deltaTime);
		}
	}

	public void OnApply()
	{
		// The undo history is reset before the new map is queued. The 8-bit buffer is checked
		// first, and if neither buffer is set nothing is queued.
		if (Singleton<SimulationManager>.exists)
		{
			// Reset undo buffer
			ToolsModifierControl.GetTool<TerrainTool>().ResetUndoBuffer();

			if (m_LastHeightmap8 != null)
			{
				Singleton<SimulationManager>.instance.AddAction(LoadHeightMap8(m_LastHeightmap8, 65536));
			}
			else if (m_LastHeightmap16 != null)
			{
				Singleton<SimulationManager>.instance.AddAction(LoadHeightMap16(m_LastHeightmap16));
			}
		}
	}

	/// <summary>
	/// Runs as a simulation action: it writes the buffer into the terrain manager, if one exists,
	/// and then yields once.
	/// </summary>
	IEnumerator LoadHeightMap8(byte[] heightmap, int scale)
	{
		if (Singleton<TerrainManager>.exists)
		{
			Singleton<TerrainManager>.instance.SetHeightMap8(heightmap, scale);
		}
		yield return 0;
	}

	IEnumerator LoadHeightMap16(byte[] heightmap)
	{
		if (Singleton<TerrainManager>.exists)
		{
			Singleton<TerrainManager>.instance.SetHeightMap16(heightmap);
		}
		yield return 0;
	}
}
