namespace Pelsara.App.Services;

public static class FilePathHelper
{
    /// <summary>
    /// Searches the machine and user PATH as Windows stores them (so a PATH changed after this process
    /// started counts), then the process PATH. Null when the file is found nowhere.
    /// </summary>
    public static string? GetFullPathFromWindows(string exeName)
    {
        var paths = new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User,
                EnvironmentVariableTarget.Process }
            .Select(t => Environment.GetEnvironmentVariable("PATH", t))
            .Where(p => !string.IsNullOrEmpty(p))
            .SelectMany(p => p!.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        foreach (var path in paths)
        {
            try
            {
                var fullPath = Path.Combine(Environment.ExpandEnvironmentVariables(path.Trim()), exeName);
                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch (ArgumentException)
            {
                // an invalid PATH entry is skipped
            }
        }

        return null;
    }
}
