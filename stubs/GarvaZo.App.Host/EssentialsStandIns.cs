// Stands in for MAUI Essentials' platform implementations, which plain net10.0 lacks (there
// FileSystem.CacheDirectory and Launcher.Default.OpenAsync throw
// NotImplementedInReferenceAssemblyException). The app's Rankings export writes into
// FileSystem.CacheDirectory and hands the file to Launcher.Default.OpenAsync.
// FileSystem.SetCurrent(IFileSystem) and Launcher.SetDefault(ILauncher) exist but are internal
// (MAUI's own platform code calls them), so they are called through reflection.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace GarvaZo.App.Host;

internal static class EssentialsStandIns
{
    public static void Install()
    {
        SetInternal(typeof(FileSystem), "SetCurrent", new TempFileSystem());
        SetInternal(typeof(Launcher), "SetDefault", new PrintingLauncher());
    }

    private static void SetInternal(Type type, string method, object implementation) =>
        (type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, method))
        .Invoke(null, [implementation]);

    /// <summary>Cache and app data folders under the temp folder; package files beside the host.</summary>
    private sealed class TempFileSystem : IFileSystem
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "GarvaZo.App");

        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "cache")).FullName;

        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>There is no desktop to open things with: reports (prints) what it is asked to open.</summary>
    private sealed class PrintingLauncher : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri) => Report($"open {uri}");

        public Task<bool> OpenAsync(OpenFileRequest request) =>
            Report($"open file {request.File?.FullPath} ({request.Title})");

        public Task<bool> TryOpenAsync(Uri uri) => Report($"open {uri}");

        private static Task<bool> Report(string what)
        {
            Console.WriteLine($"Launcher: {what}");
            return Task.FromResult(true);
        }
    }
}
