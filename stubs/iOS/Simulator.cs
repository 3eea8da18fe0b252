// Stands in for the iPhone that runs the app: it starts the app as UIKit would, and is its screen.
// The screen prints the page on show and takes what a finger does as typed commands:
// tap NAME-or-TEXT (tap < is the navigation bar's back button), type NAME TEXT, pick NAME INDEX,
// answer yes|no|TEXT.
using System.Collections;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace UIKit;

public sealed class Simulator : IDisposable
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    readonly MainLoop _loop;
    readonly TextWriter _output;
    readonly object _printLock = new();
    IMauiContext _context = null!;
    Window _window = null!;
    Shell? _shell;
    (AlertArguments Args, TaskCompletionSource<bool> Answer)? _alert;
    long _printedAt = -1;
    bool _disposed;

    Simulator(TextWriter output)
    {
        _output = output;
        _loop = new MainLoop(ex => { lock (Crashes) Crashes.Add(ex); output.WriteLine($"! crash: {ex}"); });
    }

    /// <summary>The data folder: SECURETEXT_HOME, else a folder in the user's home.</summary>
    public static string Home => Environment.GetEnvironmentVariable("SECURETEXT_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".securetext");

    public List<Exception> Crashes { get; } = new();

    public DeviceLauncher Browser { get; private set; } = null!;

    /// <summary>Builds the app through its delegate, opens its window and starts it (OnStart runs).</summary>
    public static Simulator Launch(MauiUIApplicationDelegate appDelegate, TextWriter? output = null)
    {
        var simulator = new Simulator(output ?? TextWriter.Null);
        simulator._loop.Invoke(() => { simulator.Start(appDelegate); return 0; });
        simulator._loop.WaitIdle();
        return simulator;
    }

    void Start(MauiUIApplicationDelegate appDelegate)
    {
        DeviceEssentials.Install(Directory.CreateDirectory(Home).FullName, appDelegate.GetType().Assembly, _output, out var browser);
        Browser = browser;
        DispatcherProvider.SetCurrent(_loop);
        var mauiApp = appDelegate.Build();
        appDelegate.Services = mauiApp.Services;
        IPlatformApplication.Current = appDelegate;
        _context = new MauiContext(new DeviceServices(mauiApp.Services, ShowAlert));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        appDelegate.Application = app;
        app.Handler = new NoViewHandler(_context);
        app.DescendantAdded += (_, e) => { if (_window?.Handler != null) Attach(e.Element); };
        _window = (Window)((IApplication)app).CreateWindow(new ActivationState(_context));
        _window.Handler = new NoViewHandler(_context);
        _window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) ShowPage(); };
        ShowPage();
        ((IWindow)_window).Created();
    }

    /// <summary>Pages get a handler once their window has one; alerts need both.</summary>
    void Attach(Element element)
    {
        if (element is Page page) page.Handler ??= new NoViewHandler(_context);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Attach(child);
    }

    /// <summary>Only the platform renderer creates a Shell's current page, so the screen does.</summary>
    void ShowPage()
    {
        if (_window.Page != null) Attach(_window.Page);
        if (_window.Page is Shell shell && shell != _shell)
        {
            _shell = shell;
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) CreateContent(shell); };
            CreateContent(shell);
        }
    }

    static void CreateContent(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
    }

    Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var answer = new TaskCompletionSource<bool>();
        // No dialog appears: the alert is only held until an answer command resolves its task, so
        // the code awaiting it stays paused until then.
        _alert = (args, answer);
        return answer.Task;
    }

    Page? CurrentPage => _window.Page switch
    {
        Shell shell => shell.CurrentPage,
        NavigationPage navigation => navigation.CurrentPage,
        var page => page,
    };

    /// <summary>The navigation bar offers "<" on a pushed page, as iOS's back button.</summary>
    bool HasBackButton => CurrentPage?.Navigation.NavigationStack.Count > 1;

    /// <summary>What the screen shows now: the page, each visible control with its x:Name, and an open alert.</summary>
    public string Screen => _loop.Invoke(Render);

    /// <summary>Does one typed command on the main thread, then waits until the app has settled.</summary>
    public void Run(string command)
    {
        var text = command.Trim();
        var words = text.Split(' ', 3);
        var rest = text.Length > words[0].Length ? text[(words[0].Length + 1)..] : "";
        _loop.Invoke(() =>
        {
            switch (words[0])
            {
                case "tap" when rest == "<" && HasBackButton:
                    CurrentPage!.Navigation.PopAsync();
                    break;
                case "tap":
                    var button = Find<Button>(rest, b => b.Text == rest);
                    // A disabled button throws here, where a device would silently ignore the
                    // touch.
                    if (!button.IsEnabled) throw new InvalidOperationException($"'{rest}' is disabled");
                    button.SendClicked();
                    break;
                case "type":
                    var field = Find<InputView>(words[1]);
                    // The text is set in one step rather than key by key, and Completed is sent as
                    // the return key would send it, only for an Entry; an Editor gets no Completed
                    // here.
                    field.Text = words.Length > 2 ? words[2] : "";
                    (field as Entry)?.SendCompleted();
                    break;
                case "pick":
                    var index = int.Parse(words[2]);
                    var target = Find<View>(words[1]);
                    if (target is Picker picker) picker.SelectedIndex = index;
                    else if (target is SelectableItemsView list)
                        list.SelectedItem = ((IEnumerable)list.ItemsSource).Cast<object>().ElementAt(index);
                    break;
                case "answer":
                    var (args, answer) = _alert ?? throw new InvalidOperationException("no alert on screen");
                    _alert = null;
                    // Any answer but yes or the accept text resolves false, as the cancel button
                    // would, while a real alert offers only its two buttons.
                    answer.SetResult(rest == "yes" || rest == args.Accept);
                    break;
                default:
                    throw new ArgumentException($"unknown command '{words[0]}'");
            }
            return 0;
        });
        _loop.WaitIdle();
    }

    /// <summary>Reads commands until the input ends; work that ends between them reprints the screen too.</summary>
    public void RunConsole(TextReader input)
    {
        Print();
        new Thread(() =>
        {
            while (!_disposed)
            {
                Thread.Sleep(100);
                lock (_printLock)
                    if (_loop.WorkDone != _printedAt && _loop.IsIdle) Print();
            }
        }) { IsBackground = true }.Start();

        while (input.ReadLine() is { } line)
        {
            lock (_printLock)
            {
                _output.WriteLine($"> {line}");
                try { if (line.Trim().Length > 0) Run(line); }
                catch (Exception ex) { _output.WriteLine($"! {ex.Message}"); }
                Print();
            }
        }
    }

    void Print()
    {
        _printedAt = _loop.WorkDone;
        _output.Write(Screen);
        _output.Flush();
    }

    T Find<T>(string name, Func<T, bool>? orMatches = null) where T : Element
    {
        var names = NamesOf(CurrentPage!);
        return Visible(CurrentPage!).OfType<T>().FirstOrDefault(e => names.GetValueOrDefault(e) == name || orMatches?.Invoke(e) == true)
            ?? throw new ArgumentException($"no {typeof(T).Name} '{name}' on screen");
    }

    static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var shown in Visible(child))
                yield return shown;
    }

    /// <summary>x:Name gives the page a field of that name.</summary>
    static Dictionary<Element, string> NamesOf(Page page) =>
        page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(f => f.GetValue(page) is Element)
            .GroupBy(f => (Element)f.GetValue(page)!)
            .ToDictionary(g => g.Key, g => g.First().Name);

    string Render()
    {
        var screen = new StringBuilder();
        if (CurrentPage is { } page)
        {
            var names = NamesOf(page);
            screen.AppendLine($"=== {page.GetType().Name}: {page.Title} ===");
            if (HasBackButton) screen.AppendLine("  NavigationBar: [<]");
            foreach (var element in Visible(page))
                Describe(element, names.GetValueOrDefault(element), screen);
        }
        if (_alert is { } alert)
            screen.AppendLine($"!!! {alert.Args.Title}: {alert.Args.Message} [{alert.Args.Accept}] [{alert.Args.Cancel}]");
        return screen.ToString();
    }

    void Describe(Element element, string? name, StringBuilder screen)
    {
        var text = element switch
        {
            Label label => label.Text,
            Entry { IsPassword: true } entry => new string('•', entry.Text?.Length ?? 0),
            InputView input => input.Text ?? "",
            Button button => $"[{button.Text}]" + (button.IsEnabled ? "" : " (disabled)"),
            Picker picker => string.Join(" | ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? $"*{item}*" : item)),
            Image { Source: StreamImageSource source } => SaveImage(source, name ?? "image"),
            ItemsView list => ListText(list),
            _ => null,
        };
        if (text != null)
            screen.AppendLine($"  {element.GetType().Name}{(name is null ? "" : " " + name)}: {text.ReplaceLineEndings(" / ")}");
    }

    static string ListText(ItemsView list)
    {
        var lines = new StringBuilder();
        var index = 0;
        foreach (var item in list.ItemsSource as IEnumerable ?? Array.Empty<object>())
        {
            var shown = item.ToString();
            if (list.ItemTemplate?.CreateContent() is View view)
            {
                view.BindingContext = item;
                shown = string.Join(" | ", Visible(view).OfType<Label>().Select(l => l.Text));
            }
            lines.Append($" / [{index++}] {shown}");
        }
        return index == 0 ? "(empty)" : lines.ToString();
    }

    /// <summary>An image can't be drawn here: it is saved under the data folder and its path shown.</summary>
    static string SaveImage(StreamImageSource source, string name)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Home, "screen")).FullName, name + ".png");
        using (var stream = source.Stream(CancellationToken.None).GetAwaiter().GetResult())
        using (var file = File.Create(path))
            stream.CopyTo(file);
        return path;
    }

    public void Dispose()
    {
        _disposed = true;
        _loop.Stop();
    }

    /// <summary>The app's services, plus the screen's answer to alerts.</summary>
    sealed class DeviceServices(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert)
        : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => AlertKey.Equals(serviceKey)
            ? alert
            : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"no service {serviceType} '{serviceKey}'");
    }

    /// <summary>A native view that draws nothing: it only hands MAUI the app's context.</summary>
    sealed class NoViewHandler(IMauiContext context) : IViewHandler
    {
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public IMauiContext? MauiContext { get; private set; } = context;
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
        /// <summary>
        /// Every view measures as zero, and PlatformArrange, UpdateValue and Invoke do nothing, so
        /// property changes never reach a native view.
        /// </summary>
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }
}
