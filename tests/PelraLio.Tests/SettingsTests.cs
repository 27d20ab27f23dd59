/*
 * Drives the settings page of the shared headless app through its view model, and for list rows
 * through the buttons the view actually builds. Each test opens the page with OpenAsync, which
 * fetches the running app and navigates its menu. Property changes and command runs are marshalled
 * to the UI thread with app.OnUi, and background work is awaited with app.UntilAsync. Results are
 * checked where they land: the per-user stores, the database, the live API, the backup folder and
 * the files the shell opens. Tests that change shared look or print settings set them back before
 * ending, because every test uses the same app.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.StandIns;
using PelraLio.ViewModels;
using PelraLio.Views;

namespace PelraLio.Tests;

/// <summary>Configurações: each job of SettingsViewModel on the page the menu shows.</summary>
[Collection(PerUserFilesCollection.Name)]
public class SettingsTests
{
    /// <summary>
    /// Returns the shared app, the page's view model as reached through the menu "Configurações",
    /// and its view, so a test can act through either one.
    /// </summary>
    private static async Task<(RunningApp App, SettingsViewModel Vm, SettingsView View)> OpenAsync()
    {
        var app = await RunningApp.GetAsync();
        var vm = await app.ShowPageAsync<SettingsViewModel>("Configurações");
        return (app, vm, await app.ViewAsync<SettingsView>());
    }

    /// <summary>The button of a list row (users, catalogue) as the screen builds it, clicked through its command.</summary>
    private static void Click<T>(SettingsView view, Func<T, bool> row, string tip)
    {
        // Layout runs first so that rows added since the last pass have their buttons in the
        // visual tree before the search.
        view.UpdateLayout();
        // Single demands exactly one button whose row item satisfies the predicate and whose
        // tooltip equals the given tip. No match, or more than one, throws and fails the test.
        var button = view.GetVisualDescendants().OfType<Button>()
            .Single(b => b.DataContext is T item && row(item) && ToolTip.GetTip(b) as string == tip);
        // Runs the bound command with its row parameter, as a click would, without routing a
        // pointer event.
        button.Command!.Execute(button.CommandParameter);
    }

    [Fact]
    public async Task ThemeAndAccentAreAppliedAndSaved()
    {
        var (app, vm, view) = await OpenAsync();
        // The enum value doubles as the combo index, and setting it applies the theme at once.
        await app.OnUi(() => vm.SelectedThemeIndex = (int)AppThemeMode.Dark);
        Assert.Equal(ThemeVariant.Dark, await app.OnUi(() => Application.Current!.RequestedThemeVariant));
        Assert.Equal(AppThemeMode.Dark, ThemePreferenceStore.Load());

        // Each swatch is painted in its colour and its click applies it.
        var green = Color.Parse("#107C10");
        // Collects the fill colour of every ellipse in the view. Fills that are not solid give
        // null and never match.
        Assert.Contains(green, await app.OnUi(() => view.GetVisualDescendants().OfType<Ellipse>().Select(e => (e.Fill as ISolidColorBrush)?.Color).ToList()));
        // The swatch is found by both its colour and its tooltip, then clicked through its
        // command.
        await app.OnUi(() => Click<AccentColorOption>(view, o => o.Color == green, "Verde"));
        Assert.Equal("#107C10", ThemePreferenceStore.LoadAccentColor());
        // A border width of 3 marks the swatch now selected.
        Assert.Equal(3, await app.OnUi(() => vm.AccentColorOptions.Single(o => o.Color == green).BorderWidth));

        // Hex without a leading # is accepted and stored as #C239B3. Case is ignored in the check
        // below.
        await app.OnUi(() => { vm.CustomAccentHex = "c239b3"; return vm.ApplyCustomAccentCommand.Execute().ToTask(); });
        // An unparsable value must leave the previously saved custom accent in place.
        await app.OnUi(() => { vm.CustomAccentHex = "não é cor"; return vm.ApplyCustomAccentCommand.Execute().ToTask(); });
        Assert.Equal("#C239B3", ThemePreferenceStore.LoadAccentColor(), ignoreCase: true);
        // Sets the System theme and the default accent again so later tests start from the usual
        // look.
        await app.OnUi(() => { vm.SelectedThemeIndex = (int)AppThemeMode.System; return vm.ApplyAccentColorCommand.Execute("#0078D4").ToTask(); });
    }

    [Fact]
    public async Task ANewApiKeyIsTheOnlyOneTheApiAccepts()
    {
        var (app, vm, _) = await OpenAsync();
        // Calls the embedded API with a Bearer key on its own HttpClient and reports only whether
        // the response status was a success.
        static bool Accepts(string key)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            return http.GetAsync("http://127.0.0.1:5123/api/customers").Result.IsSuccessStatusCode;
        }

        // Reads the key the API server accepts right now, before it is regenerated.
        var old = App.ApiServer!.KeyProvider.ApiKey;
        Assert.True(Accepts(old));
        await app.OnUi(() => vm.RegenerateApiKeyCommand.Execute().ToTask());
        // Both values are read in one UI call so they come from the same state.
        var (key, connection) = await app.OnUi(() => (vm.ApiKey, vm.ApiConnectionString));
        // The connection string offered to the user must end with the new key.
        Assert.EndsWith("key=" + key, connection);
        // After regeneration the old key is refused and the new key is accepted.
        Assert.Equal((false, true), (Accepts(old), Accepts(key)));
    }

    [Fact]
    public async Task BackupCopiesTheDatabaseAndThePhotos()
    {
        var (app, vm, _) = await OpenAsync();
        // A unique name lets the count below find only this test's customer, even with rows left
        // by other tests.
        var name = "Backup " + Guid.NewGuid().ToString("N");
        await app.Get<ICustomerService>().AddCustomerAsync(new Customer { Name = name });
        // The photo sits in a folder named after the customer, under the photo base directory, so
        // the backup's photo copy can be checked.
        var photo = System.IO.Path.Combine(PhotoStorageService.GetPhotosBaseDirectory(), name, "foto.jpg");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(photo)!);
        File.WriteAllText(photo, "foto");

        await app.OnUi(() => vm.BackupCommand.Execute().ToTask());
        Assert.Equal("Backup concluído com sucesso!", await app.OnUi(() => vm.BackupStatus));
        var backups = System.IO.Path.Combine(TestEnvironment.AppDataDir, "Backups");
        // Older backups may exist. The one that holds this photo identifies the backup just made.
        var photos = Directory.GetDirectories(backups, "Photos_*").Single(d => File.Exists(System.IO.Path.Combine(d, name, "foto.jpg")));
        // The database copy shares the suffix after "Photos_". For a folder Photos_X, the file is
        // assistencia_X.db.
        var copy = System.IO.Path.Combine(backups, $"assistencia_{System.IO.Path.GetFileName(photos)["Photos_".Length..]}.db");

        // Read-only and without pooling, the connection leaves the copy unchanged and releases the
        // file when disposed.
        using var db = new SqliteConnection($"Data Source={copy};Mode=ReadOnly;Pooling=False");
        db.Open();
        using var query = db.CreateCommand();
        query.CommandText = "SELECT COUNT(*) FROM Customers WHERE Name = $name";
        query.Parameters.AddWithValue("$name", name);
        // SQLite returns COUNT(*) as a long, hence 1L.
        Assert.Equal(1L, query.ExecuteScalar());
    }

    [Fact]
    public async Task TrackingServerIsTestedAndSaved()
    {
        var (app, vm, _) = await OpenAsync();
        await app.OnUi(() =>
        {
            (vm.TrackingServerUrl, vm.TrackingApiKey, vm.TrackingEnabled) = (app.Servers.Url, "chave-errada", true);
            return vm.TestServerConnectionCommand.Execute().ToTask();
        });
        var (status, isError) = await app.OnUi(() => (vm.ServerConfigStatus, vm.ServerConfigStatusIsError));
        Assert.True(isError);
        // The status must say the server refused and must be flagged as an error.
        Assert.Contains("recusou", status);

        // The same test with the right key must now succeed.
        await app.OnUi(() => { vm.TrackingApiKey = app.Servers.TrackingApiKey; return vm.TestServerConnectionCommand.Execute().ToTask(); });
        Assert.False(await app.OnUi(() => vm.ServerConfigStatusIsError));
        await app.OnUi(() => vm.SaveServerConfigCommand.Execute().ToTask());
        var saved = ServerConfigStore.Load();
        Assert.Equal((app.Servers.Url, app.Servers.TrackingApiKey, true), (saved.ServerUrl, saved.ApiKey, saved.Enabled));
        // Saving with Enabled set to true configures the sync service at once.
        Assert.True(app.Get<StatusSyncService>().IsConfigured);

        // Disabling and saving turns syncing back off, so later tests do not sync.
        await app.OnUi(() => { vm.TrackingEnabled = false; return vm.SaveServerConfigCommand.Execute().ToTask(); });
        Assert.False(app.Get<StatusSyncService>().IsConfigured);
    }

    [Fact]
    public async Task PrintSettingsAreSavedWithTheDefaultPrinterAsBlank()
    {
        var (app, vm, _) = await OpenAsync();
        await app.OnUi(() => vm.RefreshPrintersCommand.Execute().ToTask());
        // The first entry is the placeholder for the system's default printer.
        Assert.Equal("(Padrão do sistema)", await app.OnUi(() => vm.AvailablePrinters[0]));

        await app.OnUi(() =>
        {
            (vm.PrintPaperFormatIndex, vm.PrintThermalWidthText, vm.PrinterName, vm.PrintAutoPrint) = (1, "57.5", "(Padrão do sistema)", true);
            return vm.SavePrintConfigCommand.Execute().ToTask();
        });
        var saved = PrintConfigStore.Load();
        // The placeholder is stored as an empty printer name, and "57.5" is read as 57.5 mm.
        Assert.Equal((PaperFormat.Thermal, 57.5, "", true), (saved.PaperFormat, saved.ThermalWidthMm, saved.PrinterName, saved.AutoPrint));

        // A width the form does not read (a comma, or none) is saved as 80 mm.
        foreach (var width in new[] { "58,5", "" })
        {
            await app.OnUi(() => { vm.PrintThermalWidthText = width; return vm.SavePrintConfigCommand.Execute().ToTask(); });
            Assert.Equal(80.0, PrintConfigStore.Load().ThermalWidthMm);
        }
        // A4 and no auto-print are set back for later tests, while the width stays at the 80 mm
        // default.
        await app.OnUi(() => { (vm.PrintPaperFormatIndex, vm.PrintAutoPrint) = (0, false); return vm.SavePrintConfigCommand.Execute().ToTask(); });
    }

    [Fact]
    public async Task TestPageIsWrittenAndOpened()
    {
        var (app, vm, _) = await OpenAsync();
        // The placeholder selects the system's default printer.
        await app.OnUi(() => vm.PrinterName = "(Padrão do sistema)");
        // ShellOpener records every path opened through the shell while the command runs.
        var opened = await ShellOpener.CaptureAsync(() => app.OnUi(() => vm.PrintTestPageCommand.Execute().ToTask()));
        Assert.Equal("Página de teste gerada e aberta.", await app.OnUi(() => vm.PrintConfigStatus));
        // Exactly one file must be opened, and its text must contain the test-page heading.
        Assert.Contains("PÁGINA DE TESTE", PdfTests.Text(Assert.Single(opened)));
    }

    [Fact]
    public async Task UserIsCreatedEditedKeepingItsPasswordAndDeleted()
    {
        var (app, vm, view) = await OpenAsync();
        var users = app.Get<IUserService>();
        // A unique e-mail keeps repeated runs from colliding with an existing user.
        var email = $"tecnico.{Guid.NewGuid():N}@loja.com";
        // Fills the whole form and saves it, always with the Tecnico role.
        Task Save(string name, string mail, string password) => app.OnUi(() =>
        {
            (vm.UserFormName, vm.UserFormEmail, vm.UserFormPassword, vm.UserFormRoleIndex) = (name, mail, password, (int)UserRole.Tecnico);
            return vm.SaveUserCommand.Execute().ToTask();
        });

        // NewUser puts the form into create mode before the first save.
        await app.OnUi(() => vm.NewUserCommand.Execute().ToTask());
        await Save("Técnico Novo", email, "senha123");
        // Logging in with the chosen password shows that the user was stored with that password
        // and role.
        Assert.Equal(UserRole.Tecnico, (await users.AuthenticateAsync(email, "senha123"))!.Cargo);

        // The same e-mail in other letters is refused and the form stays open.
        await app.OnUi(() => vm.NewUserCommand.Execute().ToTask());
        // Only the letter case differs, so the duplicate check must ignore case.
        await Save("Outro", email.ToUpperInvariant(), "outra");
        Assert.Equal(("E-mail já cadastrado.", true, true), await app.OnUi(() => (vm.UserFormStatus, vm.UserFormIsError, vm.IsUserFormMode)));

        // Returning to the list first brings the row's "Editar" button into the view. Subscribe
        // starts the command without awaiting it.
        await app.OnUi(() => { vm.BackToUserListCommand.Execute().Subscribe(); Click<User>(view, u => u.Email == email, "Editar"); });
        Assert.Equal(("Técnico Novo", true), await app.OnUi(() => (vm.UserFormName, vm.IsUserEditing)));
        // An empty password on edit keeps the old one, which the login with "senha123" then
        // confirms.
        await Save("Técnico Editado", email, "");
        Assert.Equal("Técnico Editado", (await users.AuthenticateAsync(email, "senha123"))!.Nome);

        await app.OnUi(() => Click<User>(view, u => u.Email == email, "Excluir"));
        // Deletion finishes later, so the test waits until the list no longer holds the user.
        await app.UntilAsync(() => vm.Users.All(u => u.Email != email), "usuário excluído");
        Assert.Null(await users.AuthenticateAsync(email, "senha123"));
    }

    [Fact]
    public async Task OwnPasswordChangesOnlyWithTheCurrentOne()
    {
        var (app, vm, _) = await OpenAsync();
        var users = app.Get<IUserService>();
        var email = $"senha.{Guid.NewGuid():N}@loja.com";
        // A fresh attendant with a known password, created directly through the service.
        await users.CreateUserAsync(new User { Nome = "Atendente", Email = email, Senha = "antiga1", Cargo = UserRole.Atendente, LojaId = 1 });
        var main = app.Get<MainWindowViewModel>();
        // The logged-in admin is kept so that finally can restore it.
        var admin = await app.OnUi(() => main.CurrentUser);
        var me = await users.AuthenticateAsync(email, "antiga1");
        try
        {
            await app.OnUi(() =>
            {
                (main.CurrentUser, vm.CurrentPassword, vm.NewPassword, vm.ConfirmPassword) = (me, "errada", "nova12", "nova12");
                return vm.ChangePasswordCommand.Execute().ToTask();
            });
            Assert.Equal(("Senha atual incorreta.", true), await app.OnUi(() => (vm.PasswordChangeStatus, vm.PasswordChangeIsError)));

            await app.OnUi(() => { vm.CurrentPassword = "antiga1"; return vm.ChangePasswordCommand.Execute().ToTask(); });
            Assert.Equal(("Senha alterada com sucesso!", false), await app.OnUi(() => (vm.PasswordChangeStatus, vm.PasswordChangeIsError)));
            Assert.NotNull(await users.AuthenticateAsync(email, "nova12"));
            // The old password must stop working.
            Assert.Null(await users.AuthenticateAsync(email, "antiga1"));
        }
        finally
        {
            // The admin is restored even when an assertion fails, because other tests share the
            // main window's view model.
            await app.OnUi(() => main.CurrentUser = admin);
        }
    }

    [Fact]
    public async Task DeviceDatabaseUpdatesFromTheDownloadHostAndResets()
    {
        var (app, vm, _) = await OpenAsync();
        // Version and counts before the update, for comparison after the reset.
        var shipped = await app.OnUi(() => (vm.DeviceDbVersion, vm.DeviceDbBrandCount, vm.DeviceDbSpecsCount));

        await app.OnUi(() => vm.UpdateDeviceDbCommand.Execute().ToTask());
        // The update runs in the background, so the test waits until it clears the updating flag.
        await app.UntilAsync(() => !vm.DeviceDbIsUpdating, "atualização da base de aparelhos");
        var (status, isError) = await app.OnUi(() => (vm.DeviceDbUpdateStatus, vm.DeviceDbUpdateIsError));
        // The status text becomes the failure message if the update reports an error.
        Assert.False(isError, status);
        // Two brands with three models each (Samsung, Nothing) and three spec sheets.
        Assert.Equal((DateTime.UtcNow.ToString("yyyy.MM.dd"), 2, 3), await app.OnUi(() => (vm.DeviceDbVersion, vm.DeviceDbBrandCount, vm.DeviceDbSpecsCount)));
        var devices = app.Get<DeviceDatabaseService>();
        // The downloaded data is searchable: a partial, lower-case query finds exactly one model.
        Assert.Equal("Nothing Phone (2a)", devices.SearchAll("phone 2a").Single().Model);
        Assert.Equal("Android 14", devices.GetSpecs("Samsung", "Galaxy S24")!.Os);

        // Resetting returns to the shipped data, so version and counts equal the first reading.
        await app.OnUi(() => vm.ResetDeviceDbCommand.Execute().ToTask());
        Assert.Equal(shipped, await app.OnUi(() => (vm.DeviceDbVersion, vm.DeviceDbBrandCount, vm.DeviceDbSpecsCount)));
    }

    [Fact]
    public async Task CatalogItemIsAddedEditedFromItsRowAndDeleted()
    {
        var (app, vm, view) = await OpenAsync();
        // A short unique suffix keeps this item apart from others in the catalogue.
        var name = "Troca de conector " + Guid.NewGuid().ToString("N")[..8];
        // A name made of a single space counts as empty and is refused.
        await app.OnUi(() => { vm.NewCatalogItemCommand.Execute().Subscribe(); vm.CatalogName = " "; return vm.SaveCatalogItemCommand.Execute().ToTask(); });
        Assert.Equal("Nome é obrigatório.", await app.OnUi(() => vm.CatalogStatus));

        await app.OnUi(() =>
        {
            (vm.CatalogName, vm.CatalogCategory, vm.CatalogPriceText, vm.CatalogTypeIndex) = (name, "Conectores", "1.234,50", (int)ItemType.MaoDeObra);
            return vm.SaveCatalogItemCommand.Execute().ToTask();
        });
        var item = await app.OnUi(() => vm.CatalogItems.Single(i => i.Name == name));
        Assert.Equal((1234.50m, ItemType.MaoDeObra, true), (item.DefaultPrice, item.Type, item.Active));

        void ClickRow(string tip)
        {
            // Scrolls the item's row into view so that its button exists in the visual tree before
            // the search.
            view.GetVisualDescendants().OfType<DataGrid>().Single().ScrollIntoView(vm.CatalogItems.Single(i => i.Id == item.Id), null);
            Click<ServiceCatalogItem>(view, i => i.Id == item.Id, tip);
        }
        await app.OnUi(() => ClickRow("Editar"));
        // Editing reloads the form, with the price formatted back as "1.234,50" and the type index
        // 1 that MaoDeObra was saved with.
        Assert.Equal((name, "1.234,50", 1), await app.OnUi(() => (vm.CatalogName, vm.CatalogPriceText, vm.CatalogTypeIndex)));
        // A dot-decimal price such as "99.90" is also expected to read as 99.90.
        await app.OnUi(() => { (vm.CatalogName, vm.CatalogActive, vm.CatalogPriceText) = (name + " (usado)", false, "99.90"); return vm.SaveCatalogItemCommand.Execute().ToTask(); });
        Assert.Equal((name + " (usado)", false, 99.90m), await app.OnUi(() => vm.CatalogItems.Where(i => i.Id == item.Id).Select(i => (i.Name, i.Active, i.DefaultPrice)).Single()));

        await app.OnUi(() => ClickRow("Excluir"));
        // Deletion completes later, so the test waits for the item to leave the list.
        await app.UntilAsync(() => vm.CatalogItems.All(i => i.Id != item.Id), "item removido");
    }

    [Fact]
    public async Task TestDataIsSeededAndCleared()
    {
        var (app, vm, _) = await OpenAsync();
        // Counts come from a fresh context, so they do not depend on what the page has loaded.
        async Task<(int Customers, int Orders)> Count()
        {
            await using var db = await app.Get<Microsoft.EntityFrameworkCore.IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
            return (db.Customers.Count(), db.ServiceOrders.Count());
        }
        // The command starts on the UI thread, then the test waits for the loading flag to drop
        // and reads the status.
        async Task<string?> Run(ICommand command)
        {
            await app.OnUi(() => command.Execute(null));
            await app.UntilAsync(() => !vm.TestDataIsLoading, "dados de teste");
            return await app.OnUi(() => vm.TestDataStatus);
        }

        var before = await Count();
        var seeded = await Run(vm.SeedTestDataCommand);
        var after = await Count();
        // Seeding adds 30 customers. The number of orders varies, so it is taken from the counts.
        Assert.Equal(before.Customers + 30, after.Customers);
        Assert.Equal($"30 clientes e {after.Orders - before.Orders} ordens criados.", seeded);

        // Clearing removes every customer and order, not only the seeded ones, so both counts end
        // at zero.
        Assert.Equal($"{after.Customers} clientes e {after.Orders} ordens removidos.", await Run(vm.ClearTestDataCommand));
        Assert.Equal((0, 0), await Count());
    }

    [Fact]
    public async Task UpdateCheckFindsTheNewerVersionWhoseInstallerDownloads()
    {
        var (app, vm, _) = await OpenAsync();
        // The check completes within the command, so its results can be read right after.
        await app.OnUi(() => vm.CheckForUpdatesCommand.Execute().ToTask());
        var (available, status) = await app.OnUi(() => (vm.UpdateAvailable, vm.UpdateStatus));
        Assert.True(available);
        // The offered version is the one the download host publishes.
        Assert.StartsWith($"A versão {DownloadStandIn.DesktopVersion} está disponível.", status);
        // The reactive command is cast to ICommand so CanExecute can be asked synchronously.
        Assert.True(await app.OnUi(() => ((ICommand)vm.InstallUpdateCommand).CanExecute(null)));

        // Installing closes the program, so only its download runs here.
        Assert.StartsWith("Instalador de teste", File.ReadAllText(await AppUpdateService.DownloadInstallerAsync()));
    }
}
