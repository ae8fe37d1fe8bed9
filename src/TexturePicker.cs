using System;
using System.Collections.Generic;
using System.IO;
using ColossalFramework;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.UI;
using UnityEngine;

// A modal list of the texture files the player keeps for themes; picking one (result 1) makes
// it the selected texture.
public class TexturePicker : UICustomControl
{
	public enum Type
	{
		ThemeTextures
	}

	[NonSerialized]
	public Texture selectedTexture;

	// The picked file's pixels, for callers that compress them into the final texture.
	[NonSerialized]
	public Image selectedImage;

	private readonly List<string> m_Files = new List<string>();

	private UIListBox m_List;

	// The folder a kind of texture is kept in.
	private static string GetFolder(Type type)
	{
		string folder = Path.Combine(DataLocation.addonsPath, "ThemeTextures");
		Directory.CreateDirectory(folder);
		return folder;
	}

	// Opens the list for a sprite of the editor; the caller takes selectedTexture (and
	// selectedImage) on result 1.
	public void ShowModal(UITextureSprite target, Type type, UIView.ModalPoppedReturnCallback callback)
	{
		selectedTexture = null;
		selectedImage = null;
		m_Files.Clear();
		foreach (string extension in Image.GetExtensions(Image.SupportedFileFormat.Any))
		{
			m_Files.AddRange(Directory.GetFiles(GetFolder(type), "*" + extension));
		}
		m_Files.Sort(StringComparer.OrdinalIgnoreCase);
		if ((object)m_List == null)
		{
			m_List = Find<UIListBox>("List");
		}
		if ((object)m_List != null)
		{
			string[] names = new string[m_Files.Count];
			for (int i = 0; i < names.Length; i++)
			{
				names[i] = Path.GetFileNameWithoutExtension(m_Files[i]);
			}
			m_List.items = names;
			m_List.selectedIndex = -1;
		}
		UIView.library.ShowModal<TexturePicker>("TexturePicker", callback);
	}

	// Loads the file at the index as the selected texture and closes with result 1.
	public void Pick(int index)
	{
		if (index < 0 || index >= m_Files.Count)
		{
			return;
		}
		Image image = new Image(m_Files[index]);
		Texture2D texture = image.CreateTexture();
		texture.name = Path.GetFileNameWithoutExtension(m_Files[index]);
		selectedTexture = texture;
		selectedImage = image;
		UIView.library.Hide(GetType().Name, 1);
	}

	public void OnCancel()
	{
		UIView.library.Hide(GetType().Name, 0);
	}

	public void OnOK()
	{
		Pick(((object)m_List != null) ? m_List.selectedIndex : -1);
	}
}
