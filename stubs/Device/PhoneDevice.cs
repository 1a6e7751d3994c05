// Stand-in for the phone (the host). It builds the app with MauiProgram.CreateMauiApp(), gives it
// a window, shows the top page as text and takes typed actions on its UI thread:
//   type <placeholder or #n> <text>     tap <button text, tile or #n> [item n]
//   pick <picker title or #n> <option>  date <#n> <yyyy-mm-dd>  check <#n>
//   answer <button text>  back  offline  online  camera <path>|none  show  quit
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;

namespace VELVELIA.Device;

public sealed class PhoneDevice : IDisposable
{
    static PhoneDevice? s_running;
    readonly StringBuilder _output = new();
    readonly ScreenText _screen = new();
    readonly DeviceConnectivity _network = new();
    readonly HttpWatch _http = new();
    readonly UiLoop _loop;
    readonly string _apiUrl;
    DeviceCamera _camera = null!;
    MauiApp? _app;
    Window? _window;
    string? _answer;
    volatile bool _quit, _disposed;
    volatile int _modals;

    PhoneDevice(string apiUrl, string dataFolder)
    {
        _apiUrl = apiUrl.EndsWith('/') ? apiUrl : apiUrl + "/";
        DataFolder = Path.GetFullPath(dataFolder);
        _loop = new UiLoop(e => Print("UNHANDLED: " + Describe(e)));
    }

    /// <summary>Holds the preferences and secure storage files and the AppData and Cache folders.</summary>
    public string DataFolder { get; }

    /// <summary>True once the app has called Application.Quit().</summary>
    public bool HasQuit => _quit;

    public string Screen
    {
        get
        {
            if (_quit || _disposed) return "== (app closed) ==\n";
            try { return _loop.Call(Render); }
            catch (Exception e) { return $"UNHANDLED while drawing the screen: {Describe(e)}\n"; }
        }
    }

    /// <summary>Starts the phone and the app, and returns once the first page has settled.</summary>
    public static PhoneDevice Start(string apiUrl, string dataFolder)
    {
        s_running?.Dispose(); // one phone at a time: MAUI's statics serve one app
        var device = s_running = new PhoneDevice(apiUrl, dataFolder);
        try { device._loop.Call(device.Boot); device.Settle(); return device; }
        catch { device.Dispose(); throw; }
    }

    /// <summary>Runs one command, lets the app settle, and returns what it printed, then the screen.</summary>
    public string Do(string command)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        command = command.Trim();
        if (command == "quit") { Dispose(); return ""; }
        if (!_quit && command.Length > 0)
        {
            _loop.Call(() =>
            {
                try { Execute(command); }
                catch (CommandError e) { Print("ERROR: " + e.Message); }
                catch (Exception e) { Print("UNHANDLED: " + Describe(e)); }
                return 0;
            });
            Settle();
        }
        return TakeOutput() + Screen;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (s_running == this) s_running = null;
        try
        {
            _loop.Call(() =>
            {
                _app?.Dispose();
                if (Application.Current?.Handler?.MauiContext?.Services is HostServices) Application.SetCurrentApplication(null!);
                return 0;
            });
        }
        catch (Exception e) { Print("UNHANDLED: " + Describe(e)); }
        SQLite.SQLiteAsyncConnection.ResetPool(); // the app's process ends: its database files close
        _http.Dispose();
        DispatcherProvider.SetCurrent(null);
        _loop.Dispose();
    }

    int Boot()
    {
        var appData = Directory.CreateDirectory(Path.Combine(DataFolder, "AppData")).FullName;
        var cache = Directory.CreateDirectory(Path.Combine(DataFolder, "Cache")).FullName;
        var preferences = new DevicePreferences(new FileStore(Path.Combine(DataFolder, "preferences.json")));
        Essentials.Install(typeof(Preferences), "SetDefault", preferences);
        Essentials.Install(typeof(SecureStorage), "SetDefault", new DeviceSecureStorage(new FileStore(Path.Combine(DataFolder, "secure-storage.json"))));
        Essentials.Install(typeof(FileSystem), "SetCurrent", new DeviceFileSystem(appData, cache, Path.Combine(AppContext.BaseDirectory, "Raw")));
        Essentials.Install(typeof(Connectivity), "SetCurrent", _network);
        Essentials.Install(typeof(MediaPicker), "SetDefault", _camera = new DeviceCamera(cache));
        Essentials.Install(typeof(Share), "SetDefault", new DeviceShare(Print));
        preferences.Set("ApiBaseUrl", _apiUrl);
        DispatcherProvider.SetCurrent(_loop);

        _app = VELVELIA.Mobile.MauiProgram.CreateMauiApp();
        var context = new MauiContext(new HostServices(_app.Services, new HandlerFactory(OnQuit), Alert));
        var application = (Application)_app.Services.GetRequiredService<IApplication>();
        application.ToHandler(context);
        application.ModalPushed += (_, e) => { e.Modal.ToHandler(context); _modals = _window?.Navigation.ModalStack.Count ?? 0; };
        application.ModalPopped += (_, _) => _modals = _window?.Navigation.ModalStack.Count ?? 0;
        _window = (Window)((IApplication)application).CreateWindow(new ActivationState(context));
        _window.ToHandler(context);
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
        return 0;
    }

    void OnQuit() { _quit = true; Print("QUIT: the app closed itself"); }

    /// <summary>
    /// Returns at once instead of waiting for a tap, as DisplayAlert does on a phone. A two-button
    /// alert gives true unless the last answer command named the Cancel text; an answer naming
    /// neither button is noted in the line and still gives true. A one-button alert gives true only
    /// when it has an Accept text, so a cancel-only alert gives false.
    /// </summary>
    Task<bool> Alert(Page page, AlertArguments alert)
    {
        var two = alert.Accept != null && alert.Cancel != null;
        var line = $"ALERT {alert.Title}: {alert.Message} [{(two ? alert.Accept + "/" + alert.Cancel : alert.Accept ?? alert.Cancel)}]";
        var result = alert.Accept != null;
        if (two && _answer != null)
        {
            if (_answer.Equals(alert.Cancel, StringComparison.OrdinalIgnoreCase)) result = false;
            else if (!_answer.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase)) line += $" (no button '{_answer}')";
            _answer = null;
        }
        Print(two ? $"{line} -> {(result ? alert.Accept : alert.Cancel)}" : line);
        return Task.FromResult(result);
    }

    string Render()
    {
        var modal = _window?.Navigation.ModalStack.LastOrDefault();
        var page = modal ?? _window?.Page;
        while (page is NavigationPage navigation) page = navigation.CurrentPage;
        return _screen.Render(page, modal != null);
    }

    void Execute(string command)
    {
        Render();
        var verb = command.Split(' ')[0].ToLowerInvariant();
        var rest = command[verb.Length..].Trim();
        switch (verb)
        {
            case "show":
                break;
            case "type":
                var (input, text) = FindWithValue<InputView>(rest, e => e.Placeholder, "entry");
                if (!input.IsEnabled || input.IsReadOnly) throw new CommandError("that entry takes no input");
                // The whole text is set in one step, so the entry raises one TextChanged, whereas
                // typing on a phone keyboard raises one for each keystroke.
                input.Text = text;
                break;
            case "tap":
                var match = Regex.Match(rest, @"^(.*?)\s+item\s+(\d+)$", RegexOptions.IgnoreCase);
                var name = match.Success ? match.Groups[1].Value : rest;
                var target = Find<View>(name, match.Success ? int.Parse(match.Groups[2].Value) : null,
                    e => e is Button b ? b.Text : e is ImageButton i ? i.CommandParameter?.ToString() : null, "button or tile");
                if (!target.IsEnabled) throw new CommandError($"'{name}' is disabled");
                if (target is Button button) { button.SendPressed(); button.SendReleased(); button.SendClicked(); }
                else if (target is ImageButton tile) { tile.SendPressed(); tile.SendReleased(); tile.SendClicked(); }
                break;
            case "pick":
                var (picker, option) = FindWithValue<Picker>(rest, e => e.Title, "picker");
                var index = picker.Items.ToList().FindIndex(o => o.Equals(option, StringComparison.OrdinalIgnoreCase));
                if (!picker.IsEnabled) throw new CommandError("that picker is disabled");
                picker.SelectedIndex = index >= 0 ? index : throw new CommandError($"no option '{option}' (options: {string.Join(" | ", picker.Items)})");
                break;
            case "date":
                var (datePicker, day) = FindWithValue<DatePicker>(rest, _ => null, "date picker");
                if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    throw new CommandError($"'{day}' is not a yyyy-mm-dd date");
                if (!datePicker.IsEnabled || date < datePicker.MinimumDate || date > datePicker.MaximumDate)
                    throw new CommandError("the date picker does not offer that date");
                datePicker.Date = date;
                break;
            case "check":
                var box = Find<View>(rest, null, e => e is CheckBox or Switch ? "" : null, "check box or switch");
                if (!box.IsEnabled) throw new CommandError("that control is disabled");
                if (box is CheckBox check) check.IsChecked = !check.IsChecked;
                else if (box is Switch toggle) toggle.IsToggled = !toggle.IsToggled;
                break;
            case "answer":
                _answer = rest.Length > 0 ? rest : throw new CommandError("answer with which button?");
                break;
            case "back":
                var top = _window!.Navigation.ModalStack.LastOrDefault();
                if (top is ContentPage { Content: Popup popup }) Forget(popup.CloseAsync()); // dismissed: no result
                else if (top != null) { if (!top.SendBackButtonPressed()) Forget(_window.Navigation.PopModalAsync()); }
                else if (_window.Page?.SendBackButtonPressed() != true) Print("(back: nothing to go back to)");
                break;
            case "offline":
            case "online":
                // Only what Connectivity reports changes, and ConnectivityChanged is raised.
                // Unlike a phone that loses its network, HTTP requests the app still sends go out
                // as before.
                _network.Set(verb == "online");
                break;
            case "camera":
                _camera.PhotoFile = rest is "" or "none" ? null
                    : File.Exists(rest) ? Path.GetFullPath(rest) : throw new CommandError($"no file {rest}");
                break;
            default:
                throw new CommandError($"unknown command '{verb}' (type, tap, pick, date, check, answer, back, offline, online, camera, show, quit)");
        }
    }

    static async void Forget(Task task) => await task;

    /// <summary>
    /// The element of kind T given as #n, or the first one on screen (in item n if given) whose name
    /// is the text: exactly, else without the symbols around it ("✏ Edit" answers to "Edit").
    /// </summary>
    T Find<T>(string spec, int? item, Func<T, string?> name, string what) where T : Element
    {
        var targets = _screen.Targets;
        if (spec.StartsWith('#'))
            return int.TryParse(spec[1..], out var n) && n >= 1 && n <= targets.Count && targets[n - 1].Element is T t && name(t) != null
                ? t : throw new CommandError($"{spec} is not a {what} on this screen");
        var candidates = targets.Where(t => item == null || t.Item == item).Select(t => t.Element).OfType<T>().Where(e => name(e) != null).ToList();
        return candidates.FirstOrDefault(e => string.Equals(name(e)!.Trim(), spec, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault(e => Bare(spec).Length > 0 && string.Equals(Bare(name(e)), Bare(spec), StringComparison.OrdinalIgnoreCase))
            ?? throw new CommandError($"no {what} '{spec}' on this screen{(item != null ? $" in item {item}" : "")}");
    }

    static string Bare(string? text) => Regex.Replace(text ?? "", @"^[^\p{L}\p{N}]+|[^\p{L}\p{N}]+$", "");

    /// <summary>The element named at the start of the text (#n, or the longest name that fits); the rest is the value.</summary>
    (T, string) FindWithValue<T>(string text, Func<T, string?> name, string what) where T : Element
    {
        if (text.StartsWith('#'))
        {
            var cut = text.IndexOf(' ') is var i and >= 0 ? i : text.Length;
            return (Find<T>(text[..cut], null, e => name(e) ?? "", what), text[cut..].Trim());
        }
        var best = _screen.Targets.Select(t => t.Element).OfType<T>().Select(e => (Element: e, Name: name(e)?.Trim()))
            .Where(t => !string.IsNullOrEmpty(t.Name) && (text.Equals(t.Name, StringComparison.OrdinalIgnoreCase) || text.StartsWith(t.Name + " ", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(t => t.Name!.Length).FirstOrDefault();
        return best.Element != null ? (best.Element, text[best.Name!.Length..].Trim())
            : throw new CommandError($"no {what} named at the start of '{text}' on this screen");
    }

    void Settle()
    {
        if (!_loop.WaitIdle(() => _modals > 0, () => _http.InFlight, TimeSpan.FromSeconds(30)))
            Print("BUSY: the app was still working after 30 s");
    }

    void Print(string line) { lock (_output) _output.Append(line.Replace("\r\n", " / ").Replace('\n', ' ')).Append('\n'); }

    string TakeOutput()
    {
        lock (_output) { var text = _output.ToString(); _output.Clear(); return text; }
    }

    static string Describe(Exception e)
    {
        while (e is System.Reflection.TargetInvocationException or AggregateException && e.InnerException != null) e = e.InnerException;
        return $"{e.GetType().Name}: {e.Message}";
    }

    sealed class CommandError(string message) : Exception(message);

    /// <summary>Counts the HTTP requests on the wire, so that the device waits for their answers.</summary>
    sealed class HttpWatch : IObserver<System.Diagnostics.DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        readonly List<IDisposable> _subscriptions = new();
        int _inFlight;

        public HttpWatch() => _subscriptions.Add(System.Diagnostics.DiagnosticListener.AllListeners.Subscribe(this));
        public int InFlight => Volatile.Read(ref _inFlight);

        public void OnNext(System.Diagnostics.DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener") lock (_subscriptions) _subscriptions.Add(listener.Subscribe(this));
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref _inFlight);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref _inFlight);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void Dispose() { lock (_subscriptions) _subscriptions.ForEach(s => s.Dispose()); }
    }
}
