// The phone stand-in: plays the Android device and MAUI's missing platform layer. It starts the API
// stand-in, installs the platform, starts the app from MauiProgram.CreateMauiApp() and then runs the
// commands read on standard input, printing the screen after each one.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MelviNex.Api;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace MelviNex.Phone;

public static class Program
{
    static UiThread _ui = null!;
    static Window _window = null!;
    static Page? _shown;
    static readonly SystemUi Sys = new();

    public static void Out(string text)
    {
        lock (Sys) { Console.Out.WriteLine(text); Console.Out.Flush(); }
    }

    public static void Exception(Exception e)
    {
        while (e is TargetInvocationException or AggregateException && e.InnerException is { } inner) e = inner;
        Out($"!! EXCEPTION {e.GetType().Name}: {e.Message}");
    }

    static void Fire(Task task) => task.ContinueWith(t => Exception(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);

    public static async Task Main(string[] args)
    {
        var data = Path.GetFullPath(args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? ".phone");
        Directory.CreateDirectory(data);
        // The culture is fixed to fr-FR whatever the host uses, where a device would follow its
        // own language setting, so dates and numbers typed with "type" are parsed the French way.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture =
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
        Console.OutputEncoding = Console.InputEncoding = new UTF8Encoding(false);

        await using var api = Environment.GetEnvironmentVariable("MELVINEX_API_URL") is null ? await ApiServer.StartAsync() : null;
        if (api is not null) Environment.SetEnvironmentVariable("MELVINEX_API_URL", api.Url);

        _ui = new UiThread();
        _ui.Invoke(() => { Start(data); return 0; });
        Settle(0);
        while (Console.In.ReadLine()?.Trim() is { } line)
        {
            if (line == "") continue;
            Out("> " + line);
            if (line == "quit") break;
            _ui.Invoke(() => { try { Command(line); } catch (Exception e) { Exception(e); } return 0; });
            Settle(line.StartsWith("wait ") && double.TryParse(line[5..], CultureInfo.InvariantCulture, out var s) ? s : 0);
        }
    }

    /// <summary>Installs the platform's services, then starts the app and shows its window.</summary>
    static void Start(string data)
    {
        DispatcherProvider.SetCurrent(_ui);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => !_ui.IsDispatchRequired), (Action<Action>)(a => _ui.Dispatch(a))]);
        SystemUi.Install(new Prefs(Path.Combine(data, "preferences.json")), typeof(Preferences), "SetDefault");
        SystemUi.Install(new Files(data), typeof(FileSystem), "SetCurrent");
        SystemUi.Install(Sys, typeof(Browser), "SetDefault");
        SystemUi.Install(Sys, typeof(Share), "SetDefault");
        SystemUi.Install(Sys, typeof(FilePicker), "SetDefault");
        SystemUi.PatchFileTypes();

        var app = MauiProgram.CreateMauiApp();
        var context = new MauiContext(new Services(app.Services));
        var application = app.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PlatformApp(app.Services, application);
        // Every element that joins the app's tree is realized, as the platform would, with a trivial handler.
        ((Application)application).DescendantAdded += (_, e) => Realize(e.Element, context);
        _window = (Window)application.CreateWindow(new ActivationState(context));
    }

    /// <summary>
    /// Each handler only stands in for a native view, and only elements that still have no handler
    /// get one, so one that MAUI already realized is left alone.
    /// </summary>
    static void Realize(Element e, IMauiContext context)
    {
        if (e is Window { Handler: null } w) { var h = new WindowStub(); h.SetMauiContext(context); w.Handler = h; }
        else if (e is VisualElement { Handler: null } v) { var h = new ViewStub(); h.SetMauiContext(context); v.Handler = h; }
    }

    sealed class PlatformApp(IServiceProvider services, IApplication application) : IPlatformApplication
    {
        public IServiceProvider Services => services;
        public IApplication Application => application;
    }

    /// <summary>Lets the UI run until it has been idle a moment, then prints the screen.</summary>
    static void Settle(double atLeast)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < atLeast + 5)
        {
            Thread.Sleep(25);
            if (clock.Elapsed.TotalSeconds >= atLeast && _ui.Idle(300) && !_ui.Invoke(ShowVisible)) break;
        }
        // An empty line ends each screen, so a program typing the commands knows when to read.
        Out(_ui.Invoke(Print) + "\n");
    }

    static Shell? Shell => _window.Page as Shell;

    static Page? Visible()
    {
        var modals = _window.Navigation.ModalStack;
        var page = modals.Count > 0 ? modals[^1] : Shell?.CurrentPage ?? _window.Page;
        return page is NavigationPage n ? n.CurrentPage : page;
    }

    /// <summary>Creates the current shell content and sends appearing and disappearing when the visible page changes.</summary>
    static bool ShowVisible()
    {
        if (Shell?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
        var page = Visible();
        if (page == _shown) return false;
        _shown?.SendDisappearing();
        _shown = page;
        page?.SendAppearing();
        return true;
    }

    static string Print()
    {
        var page = Visible();
        var screen = new StringBuilder($"== {page?.GetType().Name}{(string.IsNullOrEmpty(page?.Title) ? "" : $" ({page.Title})")}\n");
        foreach (var node in Screen.Walk(page)) screen.Append(node.Line).Append('\n');
        if (Tabs() is { Count: > 0 } tabs) screen.Append("tabs: ").AppendJoin(" | ", tabs.Select(t => t.Line)).Append('\n');
        if (Shell is { FlyoutIsPresented: true })
        {
            screen.Append("-- menu --\n");
            foreach (var node in Menu()) screen.Append(node.Line).Append('\n');
        }
        foreach (var dialog in Services.Dialogs) screen.Append(dialog).Append('\n');
        return screen.ToString().TrimEnd('\n');
    }

    static IEnumerable<Node> Menu() =>
        new[] { Shell!.FlyoutHeader, Shell.FlyoutContent, Shell.FlyoutFooter }.SelectMany(Screen.Walk);

    /// <summary>What a finger can reach: the open menu first, then the page and the tabs.</summary>
    static List<Node> Targets()
    {
        var nodes = Shell is { FlyoutIsPresented: true } ? Menu().ToList() : [];
        nodes.AddRange(Screen.Walk(Visible()));
        nodes.AddRange(Tabs());
        return nodes;
    }

    /// <summary>The shell's tab bar, the current tab marked; a modal page covers it.</summary>
    static List<Node> Tabs() => Shell?.CurrentItem is { } item && _window.Navigation.ModalStack.Count == 0
        ? item.Items.Select(s => new Node(s == item.CurrentItem ? $"*{s.Title}*" : s.Title, s.Title, () => item.CurrentItem = s)).ToList()
        : [];

    static void NotFound(string what) => Out($"?? not found: {what}");

    static void Command(string line)
    {
        var space = line.IndexOf(' ');
        var (verb, arg) = space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim());
        var dialog = Services.Dialogs.LastOrDefault();
        switch (verb)
        {
            case "tap":
                // "tap TEXT #N" takes the N-th match, e.g. the note icon of the third verse.
                var nth = 1;
                if (Regex.Match(arg, @"^(.*) #(\d+)$") is { Success: true } m) (arg, nth) = (m.Groups[1].Value, int.Parse(m.Groups[2].Value));
                var matches = Targets().Where(n => n.Text.Contains(arg)).OrderBy(n => n.Tap is null).ToList();
                if (matches.Count < nth) NotFound(arg); else matches[nth - 1].Tap?.Invoke();
                break;
            case "type":
                var colon = arg.IndexOf(':');
                var (field, text) = colon < 0 ? (arg, "") : (arg[..colon].Trim(), arg[(colon + 1)..].Trim());
                var element = Targets().FirstOrDefault(n => n.Element is InputView or Picker or DatePicker or TimePicker && n.Text.Contains(field))?.Element
                    ?? Visible()?.FindByName(field) as Element;
                switch (element)
                {
                    case InputView input: input.Text = text; break;
                    case Picker picker: picker.SelectedItem = Screen.Items(picker.ItemsSource).FirstOrDefault(i => $"{i}".Contains(text)); break;
                    case DatePicker date: date.Date = DateTime.Parse(text); break;
                    case TimePicker time: time.Time = TimeSpan.Parse(text); break;
                    default: NotFound(field); break;
                }
                break;
            case "answer" when dialog is not null:
                var button = dialog.Buttons.Append(dialog.Cancel).FirstOrDefault(b => b == arg) ?? dialog.Buttons.Append(dialog.Cancel).FirstOrDefault(b => b?.Contains(arg) == true);
                if (dialog.Kind != "PROMPT" && button is null) { NotFound(arg); break; }
                Services.Dialogs.Remove(dialog);
                dialog.Finish(dialog.Kind == "PROMPT" ? arg : button);
                break;
            case "cancel" when dialog is not null:
                Services.Dialogs.Remove(dialog);
                dialog.Finish(dialog.Kind == "PROMPT" ? null : dialog.Cancel);
                break;
            case "answer" or "cancel": NotFound("dialog"); break;
            case "back":
                var navigation = Visible()?.Navigation;
                if (Shell is { FlyoutIsPresented: true }) Shell.FlyoutIsPresented = false;
                else if (_window.Navigation.ModalStack.Count > 0) Fire(_window.Navigation.PopModalAsync());
                else if (navigation?.ModalStack.Count > 0) Fire(navigation.PopModalAsync());
                else if (navigation?.NavigationStack.Count > 1) Fire(navigation.PopAsync());
                break;
            case "swipe":
                var views = Visible()?.GetVisualTreeDescendants().OfType<VisualElement>().Where(v => v.IsVisible).ToList() ?? [];
                // A swipe moves a carousel forward by exactly one item and stops at the last, with
                // no backward swipe. On a plain list it only raises
                // RemainingItemsThresholdReached, and only where the threshold is not negative.
                if (views.OfType<CarouselView>().FirstOrDefault() is { } carousel)
                {
                    var slides = Screen.Items(carousel.ItemsSource);
                    var next = (carousel.CurrentItem is { } current ? slides.IndexOf(current) : carousel.Position) + 1;
                    if (next < slides.Count) { carousel.Position = next; carousel.CurrentItem = slides[next]; }
                }
                else if (views.OfType<ItemsView>().FirstOrDefault(v => v.RemainingItemsThreshold >= 0) is { } list) list.SendRemainingItemsThresholdReached();
                else NotFound("list");
                break;
            case "pull":
                if (Visible()?.GetVisualTreeDescendants().OfType<RefreshView>().FirstOrDefault() is { } refresh) refresh.IsRefreshing = true;
                else NotFound("refresh");
                break;
            case "pick": Sys.NextPick = arg; break;
            case "wait" or "show": break;
            default: Out($"?? unknown command: {verb}"); break;
        }
    }
}
