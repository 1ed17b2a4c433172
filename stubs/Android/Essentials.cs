// Stand-in for Xamarin.Essentials' platform part: SecureStorage keeps its values in a file in the
// folder that SOLSATO_STORAGE names (else the working directory); the clipboard and launcher
// report to the phone's screen; AppInfo reads the app's own version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Android.Host;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("SOLSATO_STORAGE") ?? ".", "securestorage.json");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static Task<string> GetAsync(string key)
        {
            Load().TryGetValue(key, out var value);
            return Task.FromResult(value);
        }

        public static Task SetAsync(string key, string value)
        {
            var values = Load();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
            return Task.CompletedTask;
        }
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            Phone.ClipboardText = text;
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Phone.Report("opened " + uri);
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        public static string VersionString => Phone.Application.GetType().Assembly.GetName().Version.ToString(3);
    }
}
