using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PelraLio.StandIns;
using PelraLio.ViewModels;
using PelraLio.Views;

namespace PelraLio.Tests;

/// <summary>
/// The program started as Program.Main starts it (logging, then Program's AppBuilder with a
/// classic desktop lifetime and its main loop), on Avalonia's headless platform, with the
/// per-user folder of <see cref="TestEnvironment"/>, the stand-in servers and the LAN address on
/// loopback. One per test run: Avalonia holds a single application per process.
/// </summary>
public sealed class RunningApp
{
    private static readonly Lazy<Task<RunningApp>> Shared = new(StartAsync);

    public static Task<RunningApp> GetAsync() => Shared.Value;

    public required ClassicDesktopStyleApplicationLifetime Desktop { get; init; }
    public required StandInServer Servers { get; init; }
    /// <summary>The licence window App opened at start; the harness leaves it open.</summary>
    public required LicenseBlockedWindow LicenseWindow { get; init; }
    public IServiceProvider Services => App.ServiceProvider!;

    private static async Task<RunningApp> StartAsync()
    {
        var servers = await StandInServers.StartAsync("http://127.0.0.1:0", "chave-dos-testes");
        Environment.SetEnvironmentVariable("PELRALIO_LICENSE_URL", servers.LicenseUrl);
        Environment.SetEnvironmentVariable("PELRALIO_LAN_ADDRESS", "127.0.0.1");
        Environment.SetEnvironmentVariable("PELRALIO_UPDATE_MANIFEST_URL", servers.UpdateManifestUrl);
        Environment.SetEnvironmentVariable("PELRALIO_UPDATE_INSTALLER_URL", servers.UpdateInstallerUrl);
        Environment.SetEnvironmentVariable("PELRALIO_DEVICES_URL", servers.DevicesUrl);
        Environment.SetEnvironmentVariable("PELRALIO_DEVICE_SPECS_URL", servers.DeviceSpecsUrl);

        var started = new TaskCompletionSource<ClassicDesktopStyleApplicationLifetime>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ui = new Thread(() =>
        {
            try
            {
                App.InitializeLogging();
                var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = [] };
                Program.BuildAvaloniaApp()
                    .UseSkia()
                    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                    .SetupWithLifetime(lifetime);
                Dispatcher.UIThread.Post(() => started.SetResult(lifetime));
                lifetime.Start([]);
            }
            catch (Exception ex)
            {
                started.TrySetException(ex);
            }
        }) { IsBackground = true, Name = "Avalonia UI" };
        ui.Start();

        var desktop = await started.Task;
        var licence = await Dispatcher.UIThread.InvokeAsync(() => (LicenseBlockedWindow)desktop.MainWindow!);
        return new RunningApp { Desktop = desktop, Servers = servers, LicenseWindow = licence };
    }

    public Task OnUi(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
    public Task<T> OnUi<T>(Func<T> func) => Dispatcher.UIThread.InvokeAsync(func).GetTask();
    public Task OnUi(Func<Task> func) => Dispatcher.UIThread.InvokeAsync(func);
    public Task<T> OnUi<T>(Func<Task<T>> func) => Dispatcher.UIThread.InvokeAsync(func);

    /// <summary>Waits on the UI thread until <paramref name="done"/> holds (or fails after 10 s).</summary>
    public async Task UntilAsync(Func<bool> done, string what)
    {
        for (var i = 0; i < 200; i++)
        {
            if (await OnUi(done)) return;
            await Task.Delay(50);
        }
        throw new TimeoutException("Esperando: " + what);
    }

    /// <summary>
    /// What App does once a licence is accepted (App.OpenLoginWindow): a new login window as the
    /// main window. The licence window is handed over as null so it stays open for its own test.
    /// </summary>
    public Task<LoginWindow> OpenLoginWindowAsync() => OnUi(() =>
    {
        typeof(App).GetMethod("OpenLoginWindow", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(Application.Current, [Desktop, null]);
        return (LoginWindow)Desktop.MainWindow!;
    });

    public static string AdminPassword =>
        File.ReadAllText(Path.Combine(TestEnvironment.AppDataDir, "admin-inicial.txt")).Trim();

    /// <summary>The main window after a login as the admin, logging in if no main window is up.</summary>
    public async Task<MainWindow> MainWindowAsync()
    {
        if (await OnUi(() => Desktop.MainWindow) is MainWindow open)
            return open;
        var login = await OpenLoginWindowAsync();
        await OnUi(() =>
        {
            var vm = (LoginViewModel)login.DataContext!;
            vm.Email = "admin@example.com";
            vm.Senha = AdminPassword;
            vm.LoginCommand.Execute().Subscribe();
        });
        await UntilAsync(() => Desktop.MainWindow is MainWindow, "janela principal");
        return await OnUi(() => (MainWindow)Desktop.MainWindow!);
    }

    /// <summary>Shows the menu entry named <paramref name="name"/> and returns its page's view model.</summary>
    public async Task<T> ShowPageAsync<T>(string name) where T : ViewModelBase
    {
        var window = await MainWindowAsync();
        return await OnUi(() =>
        {
            var vm = (MainWindowViewModel)window.DataContext!;
            var item = vm.MenuItems.Concat(vm.FooterMenuItems).Single(i => i.Name == name);
            if (vm.FooterMenuItems.Contains(item)) vm.SelectedFooterItem = item; else vm.SelectedMenuItem = item;
            return (T)vm.CurrentPage!;
        });
    }

    /// <summary>The view the main window shows for the current page.</summary>
    public async Task<TView> ViewAsync<TView>() where TView : Control
    {
        var window = await MainWindowAsync();
        return await OnUi(() => { window.UpdateLayout(); return window.GetVisualDescendants().OfType<TView>().Single(); });
    }

    /// <summary>
    /// Types <paramref name="typed"/> into the box as a user does, highlights the first suggestion
    /// of the list it opens, waits past any suggestion refresh and confirms with Enter.
    /// </summary>
    public async Task PickAsync(AutoCompleteBox box, string typed)
    {
        var window = (Window)TopLevel.GetTopLevel(box)!;
        await OnUi(() => { box.Focus(); window.KeyTextInput(typed); });
        await UntilAsync(() => box.IsDropDownOpen, "lista de sugestões de " + typed);
        await OnUi(() => window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null));
        await Task.Delay(500);
        await OnUi(() => window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null));
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}
