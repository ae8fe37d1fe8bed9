using ColossalFramework.Packaging;
using System.IO;

public static class WorkshopHelper
{
    public static void VerifyAndFinalizeFiles(string[] files, string publishedID)
    {
        foreach (string file in files)
        {
            // Only files whose extension equals the package extension, ignoring case, are
            // finalized. Other files in the content folder upload unchanged.
            if (string.Compare(Path.GetExtension(file), PackageManager.packageExtension, System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                VerifyAndFinalizePackage(file, publishedID);
            }
        }
    }

    public static void VerifyAndFinalizePackage(string path, string publishedID)
    {
        // Reopening the package under the published id and saving it in place stamps that id into
        // the file before it is uploaded.
        Package package = new Package(publishedID, path, true);
        package.Save(true);
    }

    public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
    {
        // Get the subdirectories for the specified directory.
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);
        DirectoryInfo[] dirs = dir.GetDirectories();

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: "
                + sourceDirName);
        }

        // If the destination directory doesn't exist, create it.
        if (!Directory.Exists(destDirName))
        {
            Directory.CreateDirectory(destDirName);
        }

        // Get the files in the directory and copy them to the new location.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            string temppath = System.IO.Path.Combine(destDirName, file.Name);
            // Copying never overwrites, so an existing file with the same name at the destination
            // makes the copy throw.
            file.CopyTo(temppath, false);
        }

        // If copying subdirectories, copy them and their contents to new location.
        if (copySubDirs)
        {
            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = System.IO.Path.Combine(destDirName, subdir.Name);
                // Recursion passes the same flag down, so a copy with subdirectories includes the
                // whole tree beneath the source.
                DirectoryCopy(subdir.FullName, temppath, copySubDirs);
            }
        }
    }
}
