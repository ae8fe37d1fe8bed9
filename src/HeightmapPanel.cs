/*
 * Base for the heightmap panels. heightMapsPath caches the folder path and recreates the folder if
 * needed. Sort orders a directory listing, and VerifyExtension forces a file name to a given
 * extension.
 */
using ColossalFramework;
using ColossalFramework.IO;
using System;
using System.IO;

public abstract class HeightmapPanel : ToolsModifierControl
{
    private static string m_HeightmapsPath;

    protected enum SortingType
    {
        Name,
        Timestamp,
        Extension
    };

    protected void Sort(FileInfo[] files, SortingType type)
    {
        if (type == SortingType.Timestamp)
        {
            // The comparison is reversed, so the newest file comes first; Name and Extension sort
            // ascending.
            Array.Sort(files, (a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        }
        else if (type == SortingType.Name)
        {
            Array.Sort(files, (a, b) => a.Name.CompareTo(b.Name));
        }
        else if (type == SortingType.Extension)
        {
            Array.Sort(files, (a, b) => a.Extension.CompareTo(b.Extension));
        }
    }

    /// <summary>
    /// A name with no extension gets it appended, and a different extension is replaced. For
    /// example, "map" becomes "map.png" and "map.raw" becomes "map.png" for ".png".
    /// </summary>
    protected string VerifyExtension(string fileName, string desiredExtension)
    {
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(extension))
        {
            fileName += desiredExtension;
        }
        else if (extension != desiredExtension)
        {
            fileName = Path.ChangeExtension(fileName, desiredExtension);
        }

        return fileName;
    }

    public static string heightMapsPath
    {
        get
        {
            // The path is built once and cached, but the folder is checked on every access and
            // created again if it has been deleted.
            if (m_HeightmapsPath == null)
            {
                m_HeightmapsPath = Path.Combine(Path.Combine(DataLocation.addonsPath, "MapEditor"), "Heightmaps");
            }
            if (!Directory.Exists(m_HeightmapsPath))
            {
                Directory.CreateDirectory(m_HeightmapsPath);
            }
            return m_HeightmapsPath;
        }
    }
}
