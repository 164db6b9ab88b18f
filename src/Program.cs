/*
 * Updates a desktop launcher in place. After a connectivity probe, it reads a version manifest
 * from the server, stops any running launcher process, downloads every listed file into a temp
 * folder, copies those files over the install folder and starts the launcher again. Main runs
 * these steps strictly in that order, because the copy step reads what the download step wrote.
 * Config holds the three locations that every step shares. Any exception ends the run, is logged
 * and waits for a key.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

internal class Program
{
    private static async Task Main()
    {
        try
        {
            Console.WriteLine("=== WelneVel Launcher Updater ===");
            if (await HasInternetAccessAsync())
            {
                var config = CreateConfig();

                var version = await GetVersionInfoAsync(config.ServerUrl);
                Console.WriteLine($"Найдена новая версия: {version.Version}");

                // Закрываем лаунчер если запущен
                foreach (var p in Process.GetProcessesByName("WelneVelLauncher.Desktop"))
                {
                    p.Kill();
                    // Waiting for exit means the process has ended before any of its files are
                    // overwritten.
                    p.WaitForExit();
                }

                await DownloadUpdatesAsync(config, version);

                ApplyUpdates(config, version);

                LaunchMainApp(config);
            }
            else
            {
                Console.WriteLine("Плохое интернет соединение, проверьте доступ в сеть и перезайдите в приложение.");
                Console.WriteLine("Bad internet connection, check your network access and log back into the app.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка: {ex.Message}");
            // The relative path puts the log in the current working directory, not necessarily the
            // install folder.
            File.WriteAllText("update_error.log", ex.ToString());
            Console.ReadKey();
        }
    }

    private static Config CreateConfig()
    {
        return new Config
        {
            TargetDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
            TempDir = Path.GetTempPath() + "FavPetLauncher",
            ServerUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "https://launcher-updates.example/launcher/"
        };
    }

    /// <summary>
    /// File names are appended to the base URL directly, so ServerUrl needs a trailing slash:
    /// "…/launcher/" plus "version.json" gives "…/launcher/version.json".
    /// </summary>
    private static async Task<VersionInfo> GetVersionInfoAsync(string serverUrl)
    {
        var http = new HttpClient();
        var json = await http.GetStringAsync(serverUrl + "version.json");
        return JsonConvert.DeserializeObject<VersionInfo>(json);
    }

    private static async Task DownloadUpdatesAsync(Config config, VersionInfo version)
    {
        Directory.CreateDirectory(config.TempDir);
        var http = new HttpClient();

        foreach (var file in version.Files)
        {
            Console.WriteLine($"Скачиваем {file}...");
            var response = await http.GetAsync(config.ServerUrl + file);
            response.EnsureSuccessStatusCode();

            // The same manifest entry serves as the URL suffix and as the relative path under the
            // temp folder.
            var filePath = CombineInside(config.TempDir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (var fs = File.Create(filePath))
                await response.Content.CopyToAsync(fs);
        }
    }

    private static void ApplyUpdates(Config config, VersionInfo version)
    {
        Console.WriteLine("Применение обновления...");
        foreach (var file in version.Files)
        {
            var srcFile = CombineInside(config.TempDir, file);
            var dstFile = CombineInside(config.TargetDir, file);

            Directory.CreateDirectory(Path.GetDirectoryName(dstFile));

            // Overwriting is allowed, so existing launcher files are replaced.
            File.Copy(srcFile, dstFile, true);
            Console.WriteLine($"Обновлён: {file}");
        }

        // Очистка временной папки
        Directory.Delete(config.TempDir, true);
    }

    /// <summary>
    /// Resolves a manifest path and rejects it unless it stays under baseDir. For example, base
    /// "C:\Tmp\A" with "..\x.dll" resolves to "C:\Tmp\x.dll", which lacks the prefix "C:\Tmp\A\"
    /// and throws. The trailing separator keeps a sibling such as "C:\Tmp\AB" from passing the
    /// check.
    /// </summary>
    private static string CombineInside(string baseDir, string relative)
    {
        var basePath = Path.GetFullPath(baseDir);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, relative));
        var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Недопустимый путь файла: {relative}");
        return fullPath;
    }

    private static void LaunchMainApp(Config config)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "WelneVelLauncher.Desktop.exe",
            WorkingDirectory = config.TargetDir,
            UseShellExecute = true
        });
    }

    public static async Task<bool> HasInternetAccessAsync()
    {
        try
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(3)
            };

            // Пробуем открыть известный стабильный сайт без редиректов
            var task1 = client.GetAsync("http://www.gstatic.com/generate_204");
            var task2 = client.GetAsync("http://captive.apple.com/hotspot-detect.html");

            // Whichever request finishes first is checked. If it faulted or returned a non-success
            // status, the other request is awaited instead, and a fault there is caught and yields
            // false.
            var completed = await Task.WhenAny(task1, task2);
            // Если первый сайт не ответил успешно, ждём второй
            if (!completed.IsCompletedSuccessfully || !completed.Result.IsSuccessStatusCode)
                completed = completed == task1 ? task2 : task1;

            var response = await completed;
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
public class Config
{
    public string TargetDir { get; set; }
    public string TempDir { get; set; }
    public string ServerUrl { get; set; }
}

/// <summary>
/// Mirrors version.json; each Files entry is a relative path used for download, temp storage and
/// install.
/// </summary>
public class VersionInfo
{
    public string Version { get; set; }
    public string[] Files { get; set; }
}
