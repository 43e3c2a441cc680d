/*
 * Picks the directory to read log files from: a roaming application-data folder, or its
 * packaged-app counterpart under the local cache folder. Resolve builds both paths and returns the
 * roaming one whenever the packaged path can't be built or doesn't exist. Otherwise LastWrite
 * finds the newest file timestamp in each directory, and the directory with the more recent write
 * wins.
 */
using System;
using System.IO;
using System.Linq;
using Windows.Storage;

namespace Pelsara.App.Framework;

public static class AppLogDirectory
{
    public static string Resolve()
    {
        var controllableLogsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pelsara", "app", "logs");

        string? packedLogsPath = null;
        try
        {
            packedLogsPath = Path.Combine(ApplicationData.Current.LocalCacheFolder.Path,
                "Roaming", "pelsara", "app", "logs");
        }
        catch
        {
        }

        if (packedLogsPath is null || !Directory.Exists(packedLogsPath))
            return controllableLogsPath;

        // Ties go to the packaged path. For example, if both directories are empty, each LastWrite
        // returns DateTime.MinValue, so packedLogsPath is returned.
        return LastWrite(packedLogsPath) >= LastWrite(controllableLogsPath)
            ? packedLogsPath
            : controllableLogsPath;
    }

    private static DateTime LastWrite(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max()
                : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
