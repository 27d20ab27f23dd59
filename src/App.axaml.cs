/*
 * Starts the Avalonia desktop app and runs its startup sequence: Serilog logging, the
 * dependency-injection container, the SQLite database (including a one-time copy of legacy data
 * and the replacement of a default admin password), the saved theme, and the embedded LAN HTTP
 * server. It then moves the user through a license-blocked window, a login window and the main
 * window, always setting the new window as MainWindow before the old one closes. The static
 * ServiceProvider and _apiServer are shared by every stage and are torn down in
 * OnShutdownRequested. Theme changes made later go through the static Apply…AndPersist methods,
 * which both apply and store the preference.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using PelraLio.Api;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using PelraLio.Views;
using Serilog.Events;
using Microsoft.EntityFrameworkCore;

namespace PelraLio;

    public partial class App : Avalonia.Application
    {
        /// <summary>
        /// Null until StartApiServer succeeds, and set back to null when starting fails or when
        /// shutdown has stopped and disposed it.
        /// </summary>
        private static EmbeddedApiServer? _apiServer;

    /// <summary>
    /// Built once in ConfigureServices and reset to null on shutdown. InitializeDatabase,
    /// StartApiServer, CreateLoginWindow and OnLoginSuccess all depend on it having been built
    /// first.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; private set; }
    private static bool _loggingInitialized;
    /// <summary>
    /// Assigned in ValidateLicenseAndStart before the background validation starts, which is what
    /// the null-forgiving use in ValidateLicenseAndOpenLoginAsync relies on.
    /// </summary>
    private static LicenseService? _licenseService;

    public static void InitializeLogging()
    {
        // Calls after the first one return without rebuilding Log.Logger, so a caller that
        // configures logging before Initialize runs does not replace the logger twice.
        if (_loggingInitialized)
        {
            return;
        }

        ConfigureSerilogInternal();
        _loggingInitialized = true;
    }

        public override void Initialize()
        {
            // Logging is configured before the handlers are attached and before XAML loads, so
            // failures in either of those are already written to the log.
            InitializeLogging();
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            try
            {
                Log.Debug("Inicialização do framework concluída");
                
                // A lifetime that is not a classic desktop lifetime skips all startup work: no
                // services, database, server or windows are created.
                if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                {
                    base.OnFrameworkInitializationCompleted();
                    return;
                }

                // Configurar serviços da aplicação
                ConfigureServices();
                
                // Inicializar base de dados
                InitializeDatabase();

                // Aplicar tema salvo antes de mostrar qualquer janela
                var (savedMode, savedAccent) = ThemePreferenceStore.LoadFull();
                // No window exists yet at this point, so the title-bar part of
                // ApplyThemePreference does nothing; only the theme variant and the Fluent accent
                // are set.
                ApplyThemePreference(savedMode, savedAccent);

                // Iniciar servidor HTTP LAN embarcado (para mobile app)
                StartApiServer();

                // Subscribed only after services and the server exist, so the handler always has
                // something to tear down.
                desktop.ShutdownRequested += OnShutdownRequested;

                // Validar licença antes de abrir login
                ValidateLicenseAndStart(desktop);

                base.OnFrameworkInitializationCompleted();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Erro fatal durante a inicialização da aplicação");
                throw;
            }
        }

        private void ValidateLicenseAndStart(IClassicDesktopStyleApplicationLifetime desktop)
        {
            _licenseService = new LicenseService();

            var licenseConfig = LicenseConfigStore.Load();
            // An empty or whitespace key skips the network check entirely and leaves the user on
            // the blocked window with a prompt to enter a key.
            if (string.IsNullOrWhiteSpace(licenseConfig.LicenseKey))
            {
                ShowLicenseBlockedWindow(desktop, "Insira sua chave de licença para começar.");
                return;
            }

            // Mostrar loading enquanto valida em background
            var blockedWindow = ShowLicenseBlockedWindow(desktop, null);
            // The blocked window stays MainWindow while the discarded validation task runs. That
            // task catches its own exceptions and reports them on this window, so none of them
            // goes unobserved.
            blockedWindow.SetLoading(true);

            // Validar em background para não congelar UI
            _ = ValidateLicenseAndOpenLoginAsync(desktop, blockedWindow, licenseConfig.LicenseKey);
        }

        private async Task ValidateLicenseAndOpenLoginAsync(
            IClassicDesktopStyleApplicationLifetime desktop, 
            LicenseBlockedWindow blockedWindow,
            string licenseKey)
        {
            try
            {
                // Task.Run also moves any synchronous work that ValidateAsync does before its
                // first await off the calling thread.
                var result = await Task.Run(() => _licenseService!.ValidateAsync(licenseKey));

                if (result.Valid)
                {
                    Log.Information("Licença válida — tenant: {Tenant}, expira: {ExpiresAt}",
                        result.TenantName, result.ExpiresAt);
                    OpenLoginWindow(desktop, blockedWindow);
                }
                else
                {
                    Log.Warning("Licença inválida: {Reason}", result.Reason);
                    // A null Reason falls back to a generic message, so the window never shows an
                    // empty error.
                    blockedWindow.ShowError(result.Reason ?? "Licença inválida.");
                    blockedWindow.SetLoading(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao validar licença no startup");
                blockedWindow.ShowError("Erro ao validar licença. Tente novamente.");
                blockedWindow.SetLoading(false);
            }
        }

        private LicenseBlockedWindow ShowLicenseBlockedWindow(
            IClassicDesktopStyleApplicationLifetime desktop, 
            string? errorMessage)
        {
            var blockedWindow = new LicenseBlockedWindow(errorMessage);
            // The handler passes this window as the previous window, so a successful validation
            // from this window closes it once the login window is shown.
            blockedWindow.LicenseValidated += (_, _) =>
            {
                Log.Information("Licença validada via janela de bloqueio, abrindo login");
                OpenLoginWindow(desktop, blockedWindow);
            };
            // Assigned before Show so the desktop lifetime treats this window as the main one from
            // the moment it appears.
            desktop.MainWindow = blockedWindow;
            blockedWindow.Show();
            return blockedWindow;
        }

        /// <summary>
        /// The new window is made main and shown before previousWindow closes, so at least one
        /// window stays open during the switch. A null previousWindow just opens login.
        /// </summary>
        private void OpenLoginWindow(IClassicDesktopStyleApplicationLifetime desktop, Avalonia.Controls.Window? previousWindow)
        {
            var loginWindow = CreateLoginWindow(desktop);
            desktop.MainWindow = loginWindow;
            loginWindow.Show();
            previousWindow?.Close();
        }

        /// <summary>
        /// Keeps the stored accent and changes only the mode. The theme is applied only when the
        /// running Application is this App, but the mode is saved in every case.
        /// </summary>
        public static void ApplyThemePreferenceAndPersist(AppThemeMode mode)
        {
            if (Current is App app)
            {
                var accent = ThemePreferenceStore.LoadAccentColor();
                app.ApplyThemePreference(mode, accent);
            }
            ThemePreferenceStore.Save(mode);
        }

        /// <summary>
        /// Reads the stored mode so that changing the accent leaves the current light, dark or
        /// system choice as it is. The hex is saved after it has been applied.
        /// </summary>
        public static void ApplyAccentColorAndPersist(string hex)
        {
            if (Current is App app)
            {
                var mode = ThemePreferenceStore.LoadFull().Mode;
                app.ApplyThemePreference(mode, hex);
            }
            ThemePreferenceStore.SaveAccentColor(hex);
        }

        public void ApplyThemePreference(AppThemeMode mode, string? accentHex = null)
        {
            // A null accent falls back to the default blue, so Color.Parse always receives a
            // string.
            accentHex ??= "#0078D4";

            // Light and Dark are fixed variants. System, and any other value, maps to Default,
            // which follows the OS theme.
            RequestedThemeVariant = mode switch
            {
                AppThemeMode.Light  => ThemeVariant.Light,
                AppThemeMode.Dark   => ThemeVariant.Dark,
                _                   => ThemeVariant.Default
            };

            // Only the first FluentAvaloniaTheme in Styles is updated; the break stops the loop
            // there.
            foreach (var style in Styles)
            {
                if (style is FluentAvaloniaTheme fluent)
                {
                    fluent.PreferSystemTheme      = mode == AppThemeMode.System;
                    fluent.PreferUserAccentColor  = false;
                    // If Color.Parse cannot read accentHex it throws here, before the title bar is
                    // updated. When called from ApplyAccentColorAndPersist, the accent is then not
                    // saved either.
                    fluent.CustomAccentColor      = Avalonia.Media.Color.Parse(accentHex);
                    break;
                }
            }

            UpdateTitleBarAccent(accentHex);
        }

        private static void UpdateTitleBarAccent(string hex)
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is not
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                return;
            // Only the main window has a themed title bar. While the license or login window is
            // MainWindow, this does nothing.
            if (desktop.MainWindow is Views.MainWindow mainWin)
                mainWin.ApplyAccentToTitleBar(hex);
        }

        private LoginWindow CreateLoginWindow(IClassicDesktopStyleApplicationLifetime desktop)
        {
            var provider = ServiceProvider ?? throw new InvalidOperationException("ServiceProvider não inicializado");
            var userService = provider.GetRequiredService<IUserService>();
            var loginLogger = provider.GetRequiredService<ILogger<LoginViewModel>>();
            // The view model is built directly from the container's user service and logger rather
            // than resolved from the container as a whole, so every login window gets its own
            // instance.
            var loginViewModel = new LoginViewModel(userService, loginLogger);

            // The handler captures desktop so that OnLoginSuccess can replace MainWindow once the
            // user has signed in.
            loginViewModel.LoginSuccess += (_, user) => OnLoginSuccess(desktop, user);

            return new LoginWindow
            {
                DataContext = loginViewModel
            };
        }

        private void OnLoginSuccess(IClassicDesktopStyleApplicationLifetime desktop, User user)
        {
            try
            {
                Log.Information("Login bem-sucedido para {Email}, abrindo janela principal", user.Email);

                var provider = ServiceProvider!;
                // MainWindowViewModel is registered as a singleton, so every login reuses the same
                // instance and only CurrentUser is overwritten.
                var mainViewModel = provider.GetRequiredService<MainWindowViewModel>();
                mainViewModel.CurrentUser = user;
                var mainWindow = new MainWindow
                {
                    DataContext = mainViewModel
                };

                // Quando a janela principal fecha, encerrar a aplicação
                mainWindow.Closing += (_, _) =>
                {
                    // This exits only while this window is still MainWindow, so a window that has
                    // already been replaced closes without ending the process. Environment.Exit
                    // skips the normal lifetime shutdown path, so its cleanup runs first.
                    if (desktop.MainWindow == mainWindow)
                    {
                        Log.Information("Janela principal fechando, encerrando aplicação");
                        OnShutdownRequested(desktop, new ShutdownRequestedEventArgs());
                        Environment.Exit(0);
                    }
                };

                // If anything above throws, the catch only logs. The login window then stays open
                // as MainWindow and the user can try again.
                desktop.MainWindow = mainWindow;
                mainWindow.Show();
                // The login window is closed, so no hidden window is left behind.
                desktop.Windows.FirstOrDefault(w => w is LoginWindow)?.Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao abrir janela principal após login");
            }
        }

    private static void ConfigureSerilogInternal()
    {
        // Logs go under the executable's folder, not AppData, and the folder is created if it is
        // missing.
        var logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        Directory.CreateDirectory(logsDir);

        // The daily rolling file inserts each day's date before the .log extension and keeps the
        // last 7 files. The size limit is 1024³ bytes (1 GiB) per file; because rolling on size is
        // not enabled, Serilog stops writing to a file once it reaches that limit, until the next
        // day's file starts. Buffered events are flushed every second.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(logsDir, "app_.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                shared: false,
                retainedFileCountLimit: 7,
                hooks: null)
            .CreateLogger();
    }

    private void ConfigureServices()
    {
        Log.Debug("Configurando serviços e injeção de dependência");
        
        var services = new ServiceCollection();

        // Configurar logging
        services.AddLogging(builder =>
        {
            // dispose: false stops the container from disposing the static Log.Logger when it is
            // disposed at shutdown; OnShutdownRequested flushes that logger itself as its last
            // step.
            builder.ClearProviders()
                   .AddSerilog(Log.Logger, dispose: false);
        });

        // Configurar Entity Framework
        var dbPath = GetDatabasePath();
        // The scoped context serves code that resolves it from a scope, such as
        // InitializeDatabase. The singleton factory registered next uses the same connection
        // string, so contexts created per request by the mobile routes open the same database
        // file.
        services.AddDbContext<ApplicationDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Scoped);

        // DbContext factory para services das mobile routes (criam instância independente por request)
        services.AddDbContextFactory<ApplicationDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Singleton);

        // Configurar serviços de domínio
        services.AddTransient<IUserService, UserService>();
        // The interface and the concrete class are registered separately, so resolving both within
        // one scope yields two distinct CustomerService instances. The same holds for
        // ServiceOrderService.
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<CustomerService>();
        services.AddScoped<IServiceOrderService, ServiceOrderService>();
        services.AddScoped<ServiceOrderService>();
        services.AddSingleton<ServiceOrderPdfService>();
        services.AddSingleton<BudgetPdfService>();
        services.AddSingleton<PhotoStorageService>();
        services.AddSingleton<DeviceDatabaseService>();
        services.AddSingleton<StatusSyncService>();
        services.AddScoped<IBudgetService, BudgetService>();

        // Configurar ViewModels
        services.AddTransient<LoginViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<OrdersViewModel>();
        services.AddTransient<ServiceOrderEditorViewModel>();
        services.AddTransient<CustomersViewModel>();
        services.AddTransient<CustomerViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<BudgetsViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddSingleton<ScreenProtectorCompatService>();
        services.AddTransient<ScreenProtectorViewModel>();
        services.AddSingleton<MainWindowViewModel>();

        ServiceProvider = services.BuildServiceProvider();
        
        Log.Information("Serviços configurados com sucesso");
    }

    private static void StartApiServer()
    {
        // A container that was never built means no server; the app continues without one.
        if (ServiceProvider is null)
            return;

        try
        {
            _apiServer = new EmbeddedApiServer();
            // This blocks the UI thread until the server has started on port 5123. If the port is
            // taken, the error is logged and the app runs on without the LAN API, so ApiServer
            // is set back to null.
            // Started on a pool thread, so neither the server nor the discovery loop it starts
            // resumes on the UI thread, which blocks here and again while stopping them.
            var provider = ServiceProvider;
            Task.Run(() => _apiServer.StartAsync(provider, port: 5123)).GetAwaiter().GetResult();
            Log.Information("API HTTP LAN iniciada na porta {Port}", _apiServer.Port);
        }
        catch (Exception ex)
        {
            _apiServer = null;
            Log.Error(ex, "Não foi possível iniciar o servidor API HTTP");
        }
    }

    /// <summary>
    /// Read-only access for other code. It returns null when the server never started or has
    /// already been shut down.
    /// </summary>
    public static EmbeddedApiServer? ApiServer => _apiServer;

    private static string GetDatabasePath()
    {
        // AppData/Local/PelraLio — mesma pasta usada por todas versões (pré e
        // pós rename). Migração automática de pastas legadas caso ainda exista.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(localAppData, "PelraLio");
        Directory.CreateDirectory(dir);

        // The migration runs while the container is being configured, before any context opens the
        // database. A legacy database file copied here is therefore the one that EnsureCreated and
        // the schema patcher see.
        MigrateLegacyData(dir);

        return Path.Combine(dir, "assistencia.db");
    }

    /// <summary>
    /// Copia arquivos da pasta legada (AssistenciaTecnicaApp ou MatPhone) pro PelraLio,
    /// sem sobrescrever arquivos existentes. Não apaga a antiga.
    /// </summary>
    private static void MigrateLegacyData(string newDir)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The folders are tried in this order. Because existing files are never overwritten, a
        // file name found in both folders is taken from the first.
        var legacyNames = new[] { "AssistenciaTecnicaApp", "MatPhone" };

        foreach (var legacyName in legacyNames)
        {
            var legacyDir = Path.Combine(localAppData, legacyName);
            if (!Directory.Exists(legacyDir)) continue;

            try
            {
                // GetFiles is not recursive, so only top-level files are copied and subfolders are
                // left behind. An error stops the remaining files in that folder, but the next
                // legacy folder is still tried.
                var files = Directory.GetFiles(legacyDir);
                foreach (var src in files)
                {
                    var fileName = Path.GetFileName(src);
                    var dst = Path.Combine(newDir, fileName);
                    if (File.Exists(dst))
                        continue;

                    File.Copy(src, dst);
                    Log.Information("Migrado {File} de {OldDir}", fileName, legacyName);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao migrar dados de {OldDir}", legacyName);
            }
        }
    }

    private void InitializeDatabase()
    {
        try
        {
            Log.Debug("Inicializando base de dados");
            
            using var scope = ServiceProvider!.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var dbLogger = scope.ServiceProvider.GetRequiredService<ILogger<ApplicationDbContext>>();
            
            // EnsureCreated returns true only when it created the database. An existing file is
            // left untouched, which is why the schema patcher runs afterwards, waited on
            // synchronously within the same scope and context.
            if (context.Database.EnsureCreated())
            {
                Log.Information("Base de dados criada e populada com dados iniciais");
            }

            // Aplica migrations backward-compat em DB pré-existente sem perder dados
            SqliteSchemaPatcher.ApplyAsync(context, dbLogger).GetAwaiter().GetResult();

            const string adminEmail = "admin@example.com";
            // Looked up with the same scoped context, so SaveChanges inside
            // RetireLeakedAdminPassword writes through this context before the scope disposes it.
            var admin = context.Users.FirstOrDefault(u => u.Email == adminEmail);
            RetireLeakedAdminPassword(context, admin);

            Log.Information("Base de dados pronta. Usuário admin {Status} (ID {Id})",
                admin != null ? "encontrado" : "ausente", admin?.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao inicializar base de dados");
            // Startup does not go on with a database it could not create or patch.
            throw;
        }
    }

    /// <summary>
    /// Se o admin ainda usa a senha padrão, gera senha aleatória na
    /// inicialização e a persiste em arquivo local; o admin deve trocar
    /// manualmente pela tela de configurações depois.
    /// </summary>
    private static void RetireLeakedAdminPassword(ApplicationDbContext context, User? admin)
    {
        if (admin == null)
            return;

        // Two known plaintext values count as the default password outright.
        var leaked = admin.Senha is "admin123" or "CHANGE_ON_FIRST_RUN";
        // Stored values beginning with $2 are treated as BCrypt hashes and checked against the
        // default password. If Verify throws, the failure is logged and the password is treated as
        // not default.
        if (!leaked && admin.Senha.StartsWith("$2", StringComparison.Ordinal))
        {
            try
            {
                if (BCrypt.Net.BCrypt.Verify("admin123", admin.Senha))
                    leaked = true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao verificar senha antiga do admin");
            }
        }

        if (!leaked)
            return;

        // 12 random bytes become 24 uppercase hex characters. Only the BCrypt hash of that string
        // is stored in the database.
        var newPassword = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12));
        admin.Senha = BCrypt.Net.BCrypt.HashPassword(newPassword);
        // The hash is saved before the file is written. If the write fails, the new hash is
        // already stored and the exception propagates to InitializeDatabase, which rethrows it.
        context.SaveChanges();

        // Salva a senha gerada em arquivo local pra admin conseguir fazer login;
        // depois troca manualmente pra uma memorável.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(localAppData, "PelraLio");
        Directory.CreateDirectory(dir);
        var filePath = Path.Combine(dir, "admin-inicial.txt");
        // WriteAllText replaces any earlier file, so the file holds only the latest generated
        // password. It sits in the same folder as the database.
        File.WriteAllText(filePath, newPassword);

        Log.Warning("Senha padrão do admin substituída. Nova senha em {Path}", filePath);
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        try
        {
            // ExceptionObject is not always an Exception, so a non-Exception value is logged
            // through a placeholder exception.
            Log.Fatal(args.ExceptionObject as Exception ?? new Exception("Exceção desconhecida"),
                "Exceção não tratada no AppDomain (IsTerminating: {IsTerminating})", args.IsTerminating);
        }
        finally
        {
            // CloseAndFlush leaves the logger disabled. Anything logged after an unhandled
            // exception is dropped for the rest of the process.
            Log.CloseAndFlush();
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Task em segundo plano não observada falhou");
        // Marking the exception observed stops the runtime from escalating it. The process
        // keeps running, and so does its logging.
        e.SetObserved();
    }

    /// <summary>
    /// Runs from the lifetime's ShutdownRequested event and directly from the main window's Closing
    /// handler. Because each resource is nulled after disposal, a second call skips the server and
    /// the container.
    /// </summary>
    internal void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        try
        {
            Log.Information("Encerrando aplicação");

            // Unsubscribing first stops the lifetime from invoking this handler again once
            // teardown has begun.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.ShutdownRequested -= OnShutdownRequested;

            if (_apiServer != null)
            {
                // Stopped on a pool thread: its awaits would otherwise queue their continuations
                // on this UI thread, which is blocked waiting for them.
                var server = _apiServer;
                Task.Run(() => server.StopAsync()).GetAwaiter().GetResult();
                // The server is stopped and disposed before the container, since it was started
                // with that provider and may still be using it.
                _apiServer.Dispose();
                _apiServer = null;
            }

            // Disposing the root provider also disposes the singletons and the scoped and
            // transient services it created that are disposable, such as the DbContext factory.
            if (ServiceProvider is IDisposable disposable)
            {
                disposable.Dispose();
                ServiceProvider = null;
            }

            // Flushed last so the steps above can still log. After this call, anything logged is
            // dropped.
            Log.CloseAndFlush();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro durante o shutdown");
        }
    }
}
