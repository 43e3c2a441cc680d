/*
 * Configures the Serilog file log at Debug level before the WPF application is created,
 * initialized with a Bootstrapper and the command-line arguments, and run. The finally block
 * flushes the log even when startup or Run throws.
 */
using System;
using System.IO;
using System.Windows;
using Pelsara.App.Framework;
using Serilog;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Pelsara.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(AppLogDirectory.Resolve(), "pelsara-app-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Init(new Bootstrapper(), args);
            app.Run();
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
