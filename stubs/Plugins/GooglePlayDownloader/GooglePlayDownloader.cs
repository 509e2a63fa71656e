// Stand-in for Google's Play expansion-file (OBB) downloader plugin: looks for the main expansion file where
// Android keeps it; this platform has no shared external storage and no Play download service.
using System.IO;
using UnityEngine;

public static class GooglePlayDownloader
{
    /// <summary>The folder expansion files are kept in, or null when there is no external storage (as here).</summary>
    public static string GetExpansionFilePath()
    {
        return null;
    }

    /// <summary>The main expansion file in that folder, or null when it is not there.</summary>
    public static string GetMainOBBPath(string expansionFilePath)
    {
        if (string.IsNullOrEmpty(expansionFilePath) || !Directory.Exists(expansionFilePath))
        {
            return null;
        }
        string[] files = Directory.GetFiles(expansionFilePath, "main.*.obb");
        return files.Length > 0 ? files[0] : null;
    }

    /// <summary>Whether the main expansion file can be opened for reading.</summary>
    public static bool CanReadMainObbFile()
    {
        string path = GetMainOBBPath(GetExpansionFilePath());
        if (path == null)
        {
            return false;
        }
        try
        {
            using (File.OpenRead(path))
            {
                return true;
            }
        }
        catch (IOException)
        {
            return false;
        }
        catch (System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Starts the Play download of the expansion files; there is no download service here.</summary>
    public static void FetchOBB()
    {
        Debug.LogWarning("GooglePlayDownloader: no Play download service on this platform; expansion files cannot be fetched.");
    }
}
