// The phone stand-in (plays the Android device and MAUI's missing platform layer): the UI thread,
// the storage and the system services that the platform would provide.
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using SkiaSharp;

namespace MelviNex.Phone;

/// <summary>The single UI thread: a work queue with delayed items, its SynchronizationContext and MAUI dispatcher.</summary>
sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly Queue<Action> _queue = new();
    readonly List<(long Due, Action Run)> _delayed = [];
    readonly Thread _thread;
    public long LastWork = Stopwatch.GetTimestamp();
    public static int HttpInFlight;
    // A response's body is read and handed to the UI after its headers came: a second's grace.
    static long _lastHttp;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
        DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
        {
            if (l.Name == "HttpHandlerDiagnosticListener")
                l.Subscribe(new Observer<KeyValuePair<string, object?>>(e =>
                {
                    if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref HttpInFlight);
                    else if (e.Key == "System.Net.Http.Response") Interlocked.Decrement(ref HttpInFlight);
                    _lastHttp = Stopwatch.GetTimestamp();
                }));
        }));
    }

    public bool Idle(int quietMs)
    {
        lock (_queue)
            return _queue.Count == 0 && HttpInFlight <= 0 && Stopwatch.GetElapsedTime(LastWork).TotalMilliseconds >= quietMs
                && Stopwatch.GetElapsedTime(_lastHttp).TotalMilliseconds >= 1000;
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        while (true)
        {
            Action? work = null;
            lock (_queue)
            {
                var now = Stopwatch.GetTimestamp();
                var due = _delayed.FindIndex(d => d.Due <= now);
                if (due >= 0) { work = _delayed[due].Run; _delayed.RemoveAt(due); }
                else if (_queue.Count > 0) work = _queue.Dequeue();
                else
                {
                    var next = _delayed.Count == 0 ? 50 : Math.Clamp((_delayed.Min(d => d.Due) - now) * 1000 / Stopwatch.Frequency, 1, 50);
                    Monitor.Wait(_queue, (int)next);
                    continue;
                }
            }
            try { work(); }
            catch (Exception e) { Program.Exception(e); }
            LastWork = Stopwatch.GetTimestamp();
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;

    public T Invoke<T>(Func<T> f)
    {
        if (!IsDispatchRequired) return f();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task.GetAwaiter().GetResult();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        lock (_queue) { _queue.Enqueue(action); Monitor.Pulse(_queue); }
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_queue) { _delayed.Add((Stopwatch.GetTimestamp() + (long)(delay.TotalSeconds * Stopwatch.Frequency), action)); Monitor.Pulse(_queue); }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher? GetForCurrentThread() => this;

    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        int _generation;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;
        public void Start() { Stop(); IsRunning = true; Schedule(++_generation); }
        public void Stop() { IsRunning = false; _generation++; }
        void Schedule(int generation) => ui.DispatchDelayed(Interval, () =>
        {
            if (generation != _generation) return;
            Tick?.Invoke(this, EventArgs.Empty);
            if (generation != _generation) return;
            if (IsRepeating) Schedule(generation); else IsRunning = false;
        });
    }
}

sealed class Observer<T>(Action<T> next) : IObserver<T>
{
    public void OnNext(T value) => next(value);
    public void OnError(Exception error) { }
    public void OnCompleted() { }
}

/// <summary>Preferences kept in a JSON file of the data folder, so that a later run sees them.</summary>
sealed class Prefs(string file) : IPreferences
{
    readonly JsonObject _values = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : [];
    static string Key(string key, string? shared) => shared is null ? key : shared + "/" + key;
    void Save() => File.WriteAllText(file, _values.ToJsonString());

    public bool ContainsKey(string key, string? sharedName = null) { lock (_values) return _values.ContainsKey(Key(key, sharedName)); }
    public void Remove(string key, string? sharedName = null) { lock (_values) { _values.Remove(Key(key, sharedName)); Save(); } }
    /// <summary>
    /// Clear ignores sharedName and empties every key of every shared name, unlike MAUI's
    /// Preferences, which clears only the named shared container.
    /// </summary>
    public void Clear(string? sharedName = null) { lock (_values) { _values.Clear(); Save(); } }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (value is null) { Remove(key, sharedName); return; }
        lock (_values) { _values[Key(key, sharedName)] = JsonSerializer.SerializeToNode(value); Save(); }
    }

    /// <summary>
    /// Any value that System.Text.Json can serialize is stored and read back here, unlike MAUI's
    /// Preferences, which accepts only a fixed set of simple types and throws NotSupportedException
    /// for others.
    /// </summary>
    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetPropertyValue(Key(key, sharedName), out var node) && node is not null ? node.Deserialize<T>()! : defaultValue;
    }
}

sealed class Files(string data) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "appdata")).FullName;
    /// <summary>
    /// Package files are read from the program's own output folder rather than from an app package,
    /// so a file missing there fails with the exception File.OpenRead throws.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The browser, the share sheet and the file picker: they print what they are given.</summary>
sealed class SystemUi : IBrowser, IShare, IFilePicker
{
    public string? NextPick;
    /// <summary>
    /// No browser opens: the address is printed, and the result is always true, where MAUI reports
    /// whether a browser could be launched.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { Program.Out($">> browser: {uri}"); return Task.FromResult(true); }
    /// <summary>
    /// No share sheet appears: the request is printed and completes at once, with no user choice to
    /// wait for.
    /// </summary>
    public Task RequestAsync(ShareTextRequest request) { Program.Out($">> share: {request.Title} {request.Text ?? request.Uri}"); return Task.CompletedTask; }
    public Task RequestAsync(ShareFileRequest request) { Program.Out($">> share: {request.Title} {request.File?.FullPath}"); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request) { Program.Out($">> share: {request.Title} {string.Join(' ', request.Files?.Select(f => f.FullPath) ?? [])}"); return Task.CompletedTask; }

    /// <summary>
    /// The options are ignored and no picker is shown: the path comes from the last "pick" command,
    /// is used once and then cleared, and no earlier pick gives null, as a cancelled MAUI picker
    /// does.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = NextPick;
        NextPick = null;
        return Task.FromResult(path is null ? null : new FileResult(Path.GetFullPath(path)));
    }

    /// <summary>
    /// At most one file is ever returned, since it reuses the single queued path.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } f ? [f] : null;

    public static void Install(object impl, Type owner, string setter) =>
        owner.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [impl]);

    /// <summary>MAUI's plain net10.0 build throws for the picker's file types (FilePickerFileType.Images...): give them empty lists.</summary>
    public static void PatchFileTypes()
    {
        var harmony = new Harmony("MelviNex.Phone");
        var prefix = new HarmonyMethod(typeof(SystemUi).GetMethod(nameof(FileType), BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var m in typeof(FilePickerFileType).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.Name.EndsWith("FileType")))
            harmony.Patch(m, prefix);
    }

    static bool FileType(ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>());
        return false;
    }
}

/// <summary>A pending dialog: an alert, a prompt or an action sheet, answered by the commands.</summary>
sealed record Dialog(string Kind, string? Title, string? Message, string?[] Buttons, string? Cancel, string? Initial, Action<string?> Finish)
{
    public override string ToString() => Kind switch
    {
        "PROMPT" => $"!! PROMPT {Title} - {Message} <{Initial}>",
        "SHEET" => $"!! SHEET {Title} {string.Concat(Buttons.Where(b => b != null).Select(b => $"[{b}] "))}[{Cancel}]",
        _ => $"!! ALERT {Title} - {Message}{string.Concat(Buttons.Append(Cancel).Where(b => b != null).Select(b => $" [{b}]"))}",
    };
}

/// <summary>The app's services, plus the keyed hooks by which MAUI 10 asks the platform for dialogs and captures.</summary>
sealed class Services(IServiceProvider app) : IServiceProvider, IKeyedServiceProvider
{
    public static readonly List<Dialog> Dialogs = [];

    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((_, a) =>
            Show<bool>(t => new("ALERT", a.Title, a.Message, [a.Accept], a.Cancel, null, r => t.TrySetResult(r != null && r == a.Accept)))),
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((_, a) =>
            Show<string>(t => new("SHEET", a.Title, null, [a.Destruction, .. a.Buttons], a.Cancel, null, r => t.TrySetResult(r ?? a.Cancel)))),
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)((_, a) =>
            Show<string>(t => new("PROMPT", a.Title, a.Message, [a.Accept], a.Cancel, a.InitialValue, r => t.TrySetResult(r!)))),
        "Microsoft.Maui.ViewCapture" => (Func<object, Task<IScreenshotResult?>>)Capture,
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}");

    /// <summary>
    /// Nothing is drawn and input is not blocked, unlike a platform dialog: the dialog waits in
    /// Dialogs, and its task completes only when an "answer" or "cancel" command calls Finish, so
    /// other commands still reach the page beneath it.
    /// </summary>
    static Task<T> Show<T>(Func<TaskCompletionSource<T>, Dialog> make)
    {
        var tcs = new TaskCompletionSource<T>();
        Dialogs.Add(make(tcs));
        return tcs.Task;
    }

    /// <summary>Draws the view's background colour and its labels' texts into a PNG.</summary>
    static Task<IScreenshotResult?> Capture(object platformView)
    {
        var view = (VisualElement)((IElementHandler)platformView).VirtualView!;
        // A view without a positive WidthRequest or HeightRequest is captured as 360 wide or high,
        // not at its laid-out size as a platform screenshot would be.
        int w = (int)(view.WidthRequest > 0 ? view.WidthRequest : 360), h = (int)(view.HeightRequest > 0 ? view.HeightRequest : 360);
        using var bitmap = new SKBitmap(w, h);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColor.Parse((view.BackgroundColor ?? Colors.White).ToArgbHex(true)));
        using var font = new SKFont(SKTypeface.Default, 16);
        float y = 28;
        foreach (var label in view.GetVisualTreeDescendants().OfType<Label>().Where(l => l.IsVisible))
            foreach (var line in Screen.TextOf(label).Chunk((w - 24) / 9).Select(c => new string(c)))
            {
                using var paint = new SKPaint { Color = SKColor.Parse((label.TextColor ?? Colors.Black).ToArgbHex(true)), IsAntialias = true };
                canvas.DrawText(line, 12, y, SKTextAlign.Left, font, paint);
                y += 22;
            }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return Task.FromResult<IScreenshotResult?>(new Shot(w, h, data.ToArray()));
    }

    sealed record Shot(int Width, int Height, byte[] Png) : IScreenshotResult
    {
        public Task<Stream> OpenReadAsync(ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100) => Task.FromResult<Stream>(new MemoryStream(Png));
        public Task CopyToAsync(Stream destination, ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100) => destination.WriteAsync(Png).AsTask();
    }
}

/// <summary>The trivial handler every shown view gets: no platform work, except finishing scroll requests.</summary>
sealed class ViewStub() : ViewHandler<IView, object>(new PropertyMapper<IView, ViewStub>(),
    new CommandMapper<IView, ViewStub> { ["RequestScrollTo"] = (_, v, _) => (v as IScrollView)?.ScrollFinished() })
{
    protected override object CreatePlatformView() => this;
}

sealed class WindowStub() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowStub>())
{
    protected override object CreatePlatformElement() => this;
}
