// Stand-in for the phone's platform (MAUI's platform layer on Android, which no workload here
// provides): a main-thread loop, Preferences and SecureStorage kept in one JSON file, stand-in
// handlers that give the app, its window, its shell and each page a MauiContext, and alerts and
// prompts handed to whoever drives the app (a phone host or a test).
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace Phone;

public sealed class PhonePlatform
{
    private readonly MainLoop _loop = new();
    private IMauiContext? _context;

    public Window? Window { get; private set; }

    /// <summary>The person answering an alert: true for its accept button.</summary>
    public Func<Page, AlertArguments, Task<bool>> Alert { get; set; } = (_, _) => Task.FromResult(false);

    /// <summary>The person answering a prompt: the text typed, or null to cancel.</summary>
    public Func<Page, PromptArguments, Task<string?>> Prompt { get; set; } = (_, _) => Task.FromResult<string?>(null);

    /// <summary>Installs the main thread and the storage file; call before the app is built.</summary>
    public PhonePlatform(string storeFile)
    {
        DispatcherProvider.SetCurrent(_loop);
        var store = new Store(storeFile);
        SetDefault(typeof(Preferences), typeof(IPreferences), store);
        SetDefault(typeof(SecureStorage), typeof(ISecureStorage), store);
    }

    private static void SetDefault(Type owner, Type contract, object value) =>
        owner.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static, [contract])!.Invoke(null, [value]);

    /// <summary>Runs the action on the main thread and waits for it.</summary>
    public T Run<T>(Func<T> action)
    {
        if (!_loop.IsDispatchRequired) return action();
        var done = new TaskCompletionSource<T>();
        _loop.Dispatch(() =>
        {
            try { done.SetResult(action()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Run(Action action) => Run(() => { action(); return 0; });

    /// <summary>Starts an async action on the main thread and waits for its end.</summary>
    public Task RunAsync(Func<Task> action) => Run(action);

    /// <summary>Creates the app's window with its shell and starts it, as the phone does at launch.</summary>
    public Window Start(MauiApp mauiApp) => Run(() =>
    {
        _context = new MauiContext(new Services(mauiApp.Services, this));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        Attach((Element)app, new AppHandler());
        Window = (Window)app.CreateWindow(new ActivationState(_context));
        Attach(Window, new WindowHandler());
        if (Window.Page is { } root)
        {
            // Every page that joins the shell gets a handler, so its alerts can show.
            root.DescendantAdded += (_, e) => { if (e.Element is Page p && p.Handler == null) Attach(p, new ViewStandIn()); };
            Attach(root, new ViewStandIn());
        }
        if (Window.Page is Shell shell)
        {
            // The shell's current page is made when it is shown, as a phone's renderer does.
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) ShowCurrent(shell); };
            foreach (var item in shell.Items)
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShellItem.CurrentItem)) ShowCurrent(shell); };
            ShowCurrent(shell);
        }
        // A launch creates and activates the window; Resumed is only for a return from the background.
        var w = (IWindow)Window;
        w.Created();
        w.Activated();
        return Window;
    });

    private static void ShowCurrent(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
    }

    private void Attach(Element element, IElementHandler handler)
    {
        handler.SetMauiContext(_context!);
        element.Handler = handler;
    }

    /// <summary>The app goes to the background.</summary>
    public void Sleep() => Run(() => { ((IWindow)Window!).Deactivated(); ((IWindow)Window!).Stopped(); });

    /// <summary>The app comes back to the foreground.</summary>
    public void Resume() => Run(() => { ((IWindow)Window!).Resumed(); ((IWindow)Window!).Activated(); });

    private sealed class AppHandler() : ElementHandler<IApplication, object>(new PropertyMapper<IApplication, AppHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class ViewStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, ViewStandIn>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>The app's services, and the alert and prompt that MAUI looks up by key.</summary>
    private sealed class Services(IServiceProvider inner, PhonePlatform phone) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>((p, a) => phone.Alert(p, a)),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string?>>((p, a) => phone.Prompt(p, a)),
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
    }
}

/// <summary>The phone's main thread: one loop thread running what is dispatched to it.</summary>
public sealed class MainLoop : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public MainLoop()
    {
        _thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine("Unhandled on the main thread: " + ex); }
            }
        }) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => this;

    private sealed class LoopContext(MainLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => loop.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!loop.IsDispatchRequired) d(state);
            else { using var done = new ManualResetEventSlim(); loop.Dispatch(() => { d(state); done.Set(); }); done.Wait(); }
        }
    }

    private sealed class Timer(MainLoop loop) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>Preferences and SecureStorage in one JSON file, written on every change.</summary>
internal sealed class Store : IPreferences, ISecureStorage
{
    private readonly string _file;
    private readonly Dictionary<string, string> _values;

    public Store(string file)
    {
        _file = file;
        _values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new() : new();
    }

    private void Save()
    {
        lock (_values) File.WriteAllText(_file, JsonSerializer.Serialize(_values));
    }

    private static string Key(string key, string? sharedName) => (sharedName ?? "") + ":" + key;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_values) _values.Remove(Key(key, sharedName));
        Save();
    }

    public void Clear(string? sharedName = null)
    {
        lock (_values) foreach (var k in _values.Keys.Where(k => k.StartsWith((sharedName ?? "") + ":")).ToList()) _values.Remove(k);
        Save();
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values) _values[Key(key, sharedName)] = JsonSerializer.Serialize(value);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetValue(Key(key, sharedName), out var v) ? JsonSerializer.Deserialize<T>(v)! : defaultValue;
    }

    public Task<string?> GetAsync(string key) => Task.FromResult(Get<string?>(key, null, "secure"));

    public Task SetAsync(string key, string value)
    {
        Set(key, value, "secure");
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var had = ContainsKey(key, "secure");
        Remove(key, "secure");
        return had;
    }

    public void RemoveAll() => Clear("secure");
}
