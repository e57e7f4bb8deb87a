using System.Diagnostics;
using System.Text;

namespace MelviNex.Tests;

/// <summary>
/// The app on the phone stand-in, driven as a user drives it: one command a line, and the screen
/// it prints back. A new phone gets a fresh data folder and starts its own API stand-in, unless it
/// is given a data folder or an API's URL.
/// </summary>
internal sealed class Phone : IDisposable
{
    private readonly Process _process;

    public string Data { get; }
    public string Screen { get; private set; }

    public Phone(string? data = null, string? apiUrl = null)
    {
        Data = data ?? Directory.CreateTempSubdirectory("melvinex-phone-").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Phone.dll"), "--data", Data },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.Environment.Remove("MELVINEX_API_URL");
        if (apiUrl != null) start.Environment["MELVINEX_API_URL"] = apiUrl;
        _process = Process.Start(start)!;
        Screen = Read();
    }

    /// <summary>
    /// A phone past the onboarding, on the shell.
    /// </summary>
    public static Phone Started(string? apiUrl = null)
    {
        var phone = new Phone(apiUrl: apiUrl);
        phone.Do("swipe", "swipe", "tap Commencer");
        return phone;
    }

    /// <summary>
    /// Types the commands and returns the screen after the last one.
    /// </summary>
    public string Do(params string[] commands)
    {
        foreach (var command in commands)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            Screen = Read();
        }
        return Screen;
    }

    /// <summary>
    /// The lines up to the empty line that ends a screen.
    /// </summary>
    private string Read()
    {
        var screen = new StringBuilder();
        while (_process.StandardOutput.ReadLine() is { Length: > 0 } line)
            screen.AppendLine(line);
        return screen.ToString();
    }

    public void Dispose()
    {
        _process.StandardInput.Close();
        if (!_process.WaitForExit(10_000)) _process.Kill(true);
        _process.Dispose();
    }
}
