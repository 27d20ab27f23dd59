/*
 * Backs the settings screen. The constructor puts every bound text field and collection into a
 * known state, and loads theme, accent, API, tracking-server and print settings from their stores.
 * It then creates the commands across the partial class and starts loading the printer, catalog
 * and user lists without awaiting them. Theme and accent changes are applied and persisted through
 * App at once; tracking-server and print settings are written only when saved. The rest covers app
 * updates, database and photo backups, printer discovery and test printing, and user management
 * with a list/form switch and a password change for the signed-in user.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Sockets;
using System.Reactive;
using System.Runtime.InteropServices;
using QRCoder;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Avalonia.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelraLio.Data;
using PelraLio.Api;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
        /// <summary>
        /// True while the constructor loads the stored theme, so assigning SelectedThemeIndex there
        /// does not re-apply and re-persist the same preference.
        /// </summary>
        private bool _suppressThemeApply;
    private int _selectedThemeIndex;

    public SettingsViewModel()
    {
_suppressThemeApply = true;
        UpdateStatus = "A atualização substitui só o programa. Cadastros, fotos e configurações permanecem.";
        CustomAccentHex = string.Empty;
        AccentColorOptions = new ObservableCollection<AccentColorOption>();
        ApiKey = string.Empty;
        ApiUrl = string.Empty;
        ApiConnectionString = string.Empty;
        BackupStatus = string.Empty;
        TrackingServerUrl = string.Empty;
        TrackingApiKey = string.Empty;
        ServerConfigStatus = string.Empty;
PrintThermalWidthMm = 80;
PrintThermalWidthText = "80";
PrinterName = string.Empty;
PrintConfigStatus = string.Empty;
AvailablePrinters = new System.Collections.ObjectModel.ObservableCollection<string>();
Users = new System.Collections.ObjectModel.ObservableCollection<PelraLio.Models.User>();
IsUserListMode = true;
UserFormName = string.Empty;
UserFormEmail = string.Empty;
UserFormPassword = string.Empty;
UserFormStatus = string.Empty;
CurrentPassword = string.Empty;
NewPassword = string.Empty;
ConfirmPassword = string.Empty;
PasswordChangeStatus = string.Empty;
DeviceDbVersion = string.Empty;
DeviceDbUpdateStatus = string.Empty;
CatalogItems = new System.Collections.ObjectModel.ObservableCollection<PelraLio.Models.ServiceCatalogItem>();
CatalogName = string.Empty;
CatalogCategory = string.Empty;
CatalogPriceText = string.Empty;
CatalogActive = true;
CatalogStatus = string.Empty;
TestDataStatus = string.Empty;

// Must stay between the two flag changes: here the setter only stores the value and raises the
// notification.
SelectedThemeIndex = (int)Services.ThemePreferenceStore.Load();
_suppressThemeApply = false;
InitAccentColors();

        // Reads the current API server state and the stored tracking and print settings into the
        // bound fields.
        RefreshApiInfo();
		LoadServerConfig();
		LoadPrintConfig();

        // Regenerating the key also changes the connection string and QR code, so the API section
        // is refreshed right after.
        RegenerateApiKeyCommand = ReactiveCommand.Create(() =>
        {
            App.ApiServer?.KeyProvider?.Regenerate();
            RefreshApiInfo();
        });
        BackupCommand = ReactiveCommand.CreateFromTask(BackupDatabaseAsync);
		SaveServerConfigCommand = ReactiveCommand.Create(SaveServerConfig);
		TestServerConnectionCommand = ReactiveCommand.CreateFromTask(TestServerConnectionAsync);
		SavePrintConfigCommand = ReactiveCommand.Create(SavePrintConfig);
		PrintTestPageCommand = ReactiveCommand.CreateFromTask(PrintTestPageAsync);
		RefreshPrintersCommand = ReactiveCommand.CreateFromTask(RefreshPrintersAsync);
		LoadCatalogCommand = ReactiveCommand.CreateFromTask(LoadCatalogAsync);
		SaveCatalogItemCommand = ReactiveCommand.CreateFromTask(SaveCatalogItemAsync);
		NewCatalogItemCommand = ReactiveCommand.Create(ResetCatalogForm);
		EditCatalogItemCommand = ReactiveCommand.Create<PelraLio.Models.ServiceCatalogItem>(EditCatalogItem);
		DeleteCatalogItemCommand = ReactiveCommand.CreateFromTask<PelraLio.Models.ServiceCatalogItem>(DeleteCatalogItemAsync);
		LoadUsersCommand = ReactiveCommand.CreateFromTask(LoadUsersAsync);
		SaveUserCommand = ReactiveCommand.CreateFromTask(SaveUserAsync);
		NewUserCommand = ReactiveCommand.Create(AddNewUser);
		BackToUserListCommand = ReactiveCommand.Create(BackToUserList);
		EditUserCommand = ReactiveCommand.Create<PelraLio.Models.User>(EditUser);
		DeleteUserCommand = ReactiveCommand.CreateFromTask<PelraLio.Models.User>(DeleteUserAsync);
		ChangePasswordCommand = ReactiveCommand.CreateFromTask(ChangePasswordAsync);
		CheckForUpdatesCommand = ReactiveCommand.CreateFromTask(CheckForUpdatesAsync);
		// Enabled only while UpdateAvailable is true, which CheckForUpdatesAsync sets when the
		// site reports a newer version.
		InstallUpdateCommand = ReactiveCommand.CreateFromTask(InstallUpdateAsync, this.WhenAnyValue(x => x.UpdateAvailable));
		InitDeviceDbCommands();
		InitTestDataCommands();
		// Started without awaiting, so the constructor returns while printers, catalog and users
		// are still loading. Each load reports its own errors through its section's status
		// property.
		_ = RefreshPrintersAsync();
		_ = LoadCatalogAsync();
        _ = LoadUsersAsync();
    }

    public int SelectedThemeIndex
    {
        get => _selectedThemeIndex;
        set
        {
            // The early return skips the notification and the theme re-apply when the same index
            // is set again.
            if (_selectedThemeIndex == value) return;
            _selectedThemeIndex = value;
            this.RaisePropertyChanged();
            if (_suppressThemeApply) return;
            // Only 0, 1 and 2 map to an AppThemeMode. Other values are still stored and raised but
            // not applied.
            if (value < 0 || value > 2) return;
            App.ApplyThemePreferenceAndPersist((Models.AppThemeMode)value);
        }
    }


    private void InitAccentColors()
    {
        // Uppercased so the custom field shows the stored accent in the same form as the
        // predefined hex values.
        var currentAccent = ThemePreferenceStore.LoadAccentColor().ToUpperInvariant();
        CustomAccentHex = currentAccent;

        var predefined = new[]
        {
            ("#0078D4", "Azul"),
            ("#107C10", "Verde"),
            ("#E8702E", "Laranja"),
            ("#B4009E", "Roxo"),
            ("#D13438", "Vermelho"),
            ("#00B7C3", "Teal"),
            ("#767676", "Cinza"),
            ("#0063B1", "Azul escuro"),
            ("#038387", "Verde azulado"),
            ("#C239B3", "Rosa"),
        };

        foreach (var (hex, label) in predefined)
        {
            // The stored accent marks at most one preset with border width 3; a custom accent that
            // matches none leaves every border at 0.
            var isSelected = hex.Equals(currentAccent, StringComparison.OrdinalIgnoreCase);
            AccentColorOptions.Add(new AccentColorOption
            {
                Hex = hex,
                Label = label,
                Color = Avalonia.Media.Color.Parse(hex),
                BorderWidth = isSelected ? 3 : 0,
            });
        }

        ApplyAccentColorCommand = ReactiveCommand.Create<string>(hex =>
        {
            if (string.IsNullOrWhiteSpace(hex))
                return;
            ApplyAccent(hex);
        });

        ApplyCustomAccentCommand = ReactiveCommand.Create(() =>
        {
            // Accepts the hex with or without a leading '#', e.g. "ff8800" becomes "#ff8800". Text
            // that Avalonia cannot parse as a color is ignored without a message.
            var hex = CustomAccentHex?.Trim();
            if (string.IsNullOrWhiteSpace(hex)) return;
            if (!hex.StartsWith("#")) hex = "#" + hex;
            if (!Avalonia.Media.Color.TryParse(hex, out _)) return;
            ApplyAccent(hex);
        });
    }

    private void ApplyAccent(string hex)
    {
        // Shared by both accent commands, so a preset click and a typed hex both persist the
        // color, update the text field and move the border the same way.
        App.ApplyAccentColorAndPersist(hex);
        CustomAccentHex = hex;
        foreach (var option in AccentColorOptions)
        {
            option.BorderWidth = option.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase) ? 3 : 0;
        }
    }


    public string Title => "Configurações";
    public string ApplicationName => "PelraLio";
    public string Vendor => "PelraLio — Sistema para Assistências Técnicas";
    public string Version => AppUpdateService.CurrentVersionText;

    [Reactive] public string UpdateStatus { get; set; }
    [Reactive] public bool UpdateAvailable { get; set; }
    [Reactive] public bool IsCheckingUpdate { get; set; }
    public ReactiveCommand<Unit, Unit> CheckForUpdatesCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> InstallUpdateCommand { get; private set; } = null!;

    private async Task CheckForUpdatesAsync()
    {
        // Also returns while InstallUpdateAsync holds IsCheckingUpdate during a download, so no
        // check starts mid-install.
        if (IsCheckingUpdate) return;
        IsCheckingUpdate = true;
        // Cleared first, so the install command stays disabled until this check confirms a newer
        // version.
        UpdateAvailable = false;
        UpdateStatus = "Verificando atualizações...";
        try
        {
            var result = await AppUpdateService.CheckAsync();
            // A blank remote version means the site published no version number; this is reported
            // without offering an install.
            if (string.IsNullOrWhiteSpace(result.RemoteVersion))
                UpdateStatus = $"Versão instalada: {result.CurrentVersion}. O site ainda não publicou um número de versão.";
            else if (result.UpdateAvailable)
            {
                UpdateAvailable = true;
                UpdateStatus = $"A versão {result.RemoteVersion} está disponível. A instalação mantém os cadastros desta máquina.";
            }
            else UpdateStatus = $"Você já está na versão {result.CurrentVersion}.";
        }
        catch (Exception ex)
        {
            UpdateStatus = $"Não foi possível consultar o site. {ex.Message}";
        }
        finally { IsCheckingUpdate = false; }
    }

    private async Task InstallUpdateAsync()
    {
        // Needs a desktop lifetime with a main window to own the dialog; otherwise it returns
        // silently.
        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ||
            desktop.MainWindow is not { } owner)
            return;
        var confirmed = await new FluentAvalonia.UI.Controls.FAContentDialog
        {
            Title = "Instalar atualização",
            Content = "O programa será fechado e o instalador vai substituir apenas os arquivos do aplicativo. Ordens, clientes, fotos e configurações não são apagados.",
            PrimaryButtonText = "Instalar",
            CloseButtonText = "Agora não",
            DefaultButton = FluentAvalonia.UI.Controls.FAContentDialogButton.Primary,
        }.ShowAsync(owner);
        // Any result other than the primary button cancels, including closing the dialog.
        if (confirmed != FluentAvalonia.UI.Controls.FAContentDialogResult.Primary) return;

        // Reuses IsCheckingUpdate as the busy flag, which also blocks a new check while the
        // installer downloads.
        IsCheckingUpdate = true;
        UpdateStatus = "Baixando o instalador...";
        try
        {
            var installer = await AppUpdateService.DownloadInstallerAsync();
            UpdateStatus = "Abrindo o instalador...";
            AppUpdateService.StartInstaller(installer);
            // Shutdown follows starting the installer; on this path IsCheckingUpdate stays true
            // because the app is closing.
            desktop.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateStatus = $"Não foi possível baixar a atualização. {ex.Message}";
            // Cleared only on failure, so the user can check or try again.
            IsCheckingUpdate = false;
        }
    }

[Reactive] public string CustomAccentHex { get; set; }
    public ObservableCollection<AccentColorOption> AccentColorOptions { get; }
    public ReactiveCommand<string, Unit> ApplyAccentColorCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ApplyCustomAccentCommand { get; private set; } = null!;
    /// <summary>
    /// Filled by RefreshApiInfo; holds a placeholder text while the server is not running.
    /// </summary>
    [Reactive] public string ApiKey { get; set; }
    [Reactive] public string ApiUrl { get; set; }
    [Reactive] public string ApiConnectionString { get; set; }
    [Reactive] public bool ApiServerRunning { get; set; }
    [Reactive] public Bitmap? QrCodeImage { get; set; }
    public ReactiveCommand<Unit, Unit> RegenerateApiKeyCommand { get; }
    public ReactiveCommand<Unit, Unit> BackupCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveServerConfigCommand { get; }
    public ReactiveCommand<Unit, Unit> TestServerConnectionCommand { get; }
    [Reactive] public string? BackupStatus { get; set; }
    [Reactive] public string TrackingServerUrl { get; set; }
    [Reactive] public string TrackingApiKey { get; set; }
    [Reactive] public bool TrackingEnabled { get; set; }
    [Reactive] public string? ServerConfigStatus { get; set; }
    [Reactive] public bool ServerConfigStatusIsError { get; set; }
    [Reactive] public bool IsTestingConnection { get; set; }

		/// <summary>
		/// Runs the file work on the thread pool and sets BackupStatus before and after it on the
		/// calling thread. Exceptions from the worker, such as the missing-database one, come back
		/// through the await into the catch.
		/// </summary>
		private async Task BackupDatabaseAsync()
		{
				try
				{
						BackupStatus = "Fazendo backup...";
						await Task.Run(() =>
						{
								// The database is expected at
								// LocalApplicationData/PelraLio/assistencia.db, and backups go to
								// a Backups folder beside it.
								var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
								var appDir = Path.Combine(appData, "PelraLio");
								var dbPath = Path.Combine(appDir, "assistencia.db");
								if (!File.Exists(dbPath))
										throw new FileNotFoundException("Banco de dados não encontrado.");
								var backupDir = Path.Combine(appDir, "Backups");
								Directory.CreateDirectory(backupDir);
								// The second-level timestamp keeps each backup distinct, e.g.
								// "assistencia_20240105_093012.db"; two backups within the same
								// second overwrite each other.
								var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
								var backupPath = Path.Combine(backupDir, $"assistencia_{timestamp}.db");
								// The database runs in WAL mode, so its file alone can lack recent
								// changes, even its tables: SQLite's own backup copies the whole.
								using (var source = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Pooling=False"))
								using (var target = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={backupPath};Pooling=False"))
								{
										// Pooling=False lets disposal close both files right away
										// instead of keeping them pooled. Only the source is
										// opened here, because BackupDatabase opens a closed
										// target itself.
										source.Open();
										source.BackupDatabase(target);
								}

								// Photos are copied beside the database copy as
								// Photos_<timestamp>, with the same timestamp, so the two can be
								// matched. If no photos folder exists, only the database is backed
								// up.
								var photosDir = PhotoStorageService.GetPhotosBaseDirectory();
								if (Directory.Exists(photosDir))
								{
										var photosBackup = Path.Combine(backupDir, $"Photos_{timestamp}");
										CopyDirectory(photosDir, photosBackup);
								}
						});
						BackupStatus = "Backup concluído com sucesso!";
				}
				catch (Exception ex)
				{
						BackupStatus = $"Erro no backup: {ex.Message}";
				}
		}

		/// <summary>
		/// Copies recursively, creating each target folder first and overwriting files of the same
		/// name; subfolder names are kept.
		/// </summary>
		private static void CopyDirectory(string source, string dest)
		{
				Directory.CreateDirectory(dest);
				foreach (var file in Directory.GetFiles(source))
				{
						var destFile = Path.Combine(dest, Path.GetFileName(file));
						File.Copy(file, destFile, true);
				}
				foreach (var dir in Directory.GetDirectories(source))
				{
						var destDir = Path.Combine(dest, Path.GetFileName(dir));
						CopyDirectory(dir, destDir);
				}
		}

		private void LoadServerConfig()
		{
				// Copies the stored tracking-server settings into the form and clears any earlier
				// status.
				var config = ServerConfigStore.Load();
				TrackingServerUrl = config.ServerUrl;
				TrackingApiKey = config.ApiKey;
				TrackingEnabled = config.Enabled;
				ServerConfigStatus = string.Empty;
		}

		private void SaveServerConfig()
		{
				// Null fields become empty strings, and the URL and key are trimmed before
				// storing.
				var config = new ServerConfig
				{
						ServerUrl = TrackingServerUrl?.Trim() ?? string.Empty,
						ApiKey = TrackingApiKey?.Trim() ?? string.Empty,
						Enabled = TrackingEnabled,
				};

				ServerConfigStore.Save(config);
				// Asks the running sync service to reload the saved settings so they apply without
				// a restart. With no registered service, only the store changes.
				App.ServiceProvider?.GetService<StatusSyncService>()?.LoadFromStore();

				ServerConfigStatusIsError = false;
				ServerConfigStatus = "Configuração salva com sucesso.";
		}

		private async Task TestServerConnectionAsync()
		{
				ServerConfigStatus = "Testando conexão...";
				ServerConfigStatusIsError = false;
				IsTestingConnection = true;

				try
				{
						// Tests the values typed in the form, whether saved or not. When no
						// service is registered, a temporary instance with a no-op logger runs the
						// test.
						var svc = App.ServiceProvider?.GetService<StatusSyncService>() ?? new StatusSyncService(Microsoft.Extensions.Logging.Abstractions.NullLogger<StatusSyncService>.Instance);
						var url = TrackingServerUrl?.Trim() ?? string.Empty;
						var key = TrackingApiKey?.Trim() ?? string.Empty;
						var (ok, msg) = await svc.TestConnectionAsync(url, key);
						ServerConfigStatus = msg;
						ServerConfigStatusIsError = !ok;
				}
				catch (Exception ex)
				{
						ServerConfigStatusIsError = true;
						ServerConfigStatus = $"Erro: {ex.Message}";
				}
				finally
				{
						IsTestingConnection = false;
				}
		}


		// ── Print config ────────────────────────────────────────────────────────

		[Reactive] public int PrintPaperFormatIndex { get; set; }
		[Reactive] public double PrintThermalWidthMm { get; set; }
		[Reactive] public string? PrintThermalWidthText { get; set; }
		[Reactive] public string? PrinterName { get; set; }
		[Reactive] public bool PrintAutoPrint { get; set; }
		[Reactive] public bool IsThermalSelected { get; set; }
		[Reactive] public string? PrintConfigStatus { get; set; }
		[Reactive] public bool IsLoadingPrinters { get; set; }

		public ObservableCollection<string> AvailablePrinters { get; }
		public ReactiveCommand<Unit, Unit> SavePrintConfigCommand { get; }
		public ReactiveCommand<Unit, Unit> PrintTestPageCommand { get; }
		public ReactiveCommand<Unit, Unit> RefreshPrintersCommand { get; }

		private void LoadPrintConfig()
		{
				var config = PrintConfigStore.Load();
				// The view's format index is 1 for thermal and 0 for A4; SavePrintConfig maps it
				// back the same way.
				PrintPaperFormatIndex = config.PaperFormat == PaperFormat.Thermal ? 1 : 0;
				PrintThermalWidthMm = config.ThermalWidthMm;
				// Shown without decimals; this text, not PrintThermalWidthMm, is what
				// SavePrintConfig parses back.
				PrintThermalWidthText = config.ThermalWidthMm.ToString("0");
				// An empty stored printer becomes the "(Padrão do sistema)" entry, which is also
				// the first item in AvailablePrinters, so the picker can select it.
				PrinterName = string.IsNullOrWhiteSpace(config.PrinterName) ? "(Padrão do sistema)" : config.PrinterName;
				PrintAutoPrint = config.AutoPrint;
				IsThermalSelected = config.PaperFormat == PaperFormat.Thermal;
				PrintConfigStatus = string.Empty;
		}

		private void SavePrintConfig()
		{
				var paperFormat = PrintPaperFormatIndex == 1 ? PaperFormat.Thermal : PaperFormat.A4;
				var width = 80.0;
				// Parsed with the invariant culture and Float style, which allows a decimal point
				// but not a comma. "58" and "57.5" are accepted; "57,5", blank text, 0 or negative
				// values fall back to 80.
				if (double.TryParse(PrintThermalWidthText?.Trim(), System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out var w) && w > 0)
						width = w;

				var printerName = PrinterName?.Trim() ?? string.Empty;
				// The system-default entry is stored as an empty printer name, which
				// LoadPrintConfig turns back into that entry.
				if (printerName == "(Padrão do sistema)") printerName = string.Empty;

				var config = new PrintConfig
				{
						PaperFormat = paperFormat,
						ThermalWidthMm = width,
						PrinterName = printerName,
						AutoPrint = PrintAutoPrint,
				};

				PrintConfigStore.Save(config);
				// Updated only after saving, so the view reflects the stored values; e.g. the text
				// "abc" saves and shows a width of 80.
				PrintThermalWidthMm = width;
				IsThermalSelected = paperFormat == PaperFormat.Thermal;
				PrintConfigStatus = "Configuração de impressão salva.";
		}

		private async Task PrintTestPageAsync()
		{
				try
				{
						PrintConfigStatus = "Gerando página de teste...";
						// The PDF for a fixed sample order is built on the thread pool, and the
						// returned path is then printed or opened below.
						var testPath = await Task.Run(() =>
						{
								var testOrder = new ServiceOrder
								{
										OrderNumber = 0,
										ServiceDate = DateTime.Today,
										CustomerName = "PÁGINA DE TESTE",
										CustomerPhone = "(00) 00000-0000",
										CustomerDocument = "000.000.000-00",
										CustomerAddress = "Rua de Teste",
										CustomerAddressNumber = "123",
										CustomerCity = "Cidade Teste",
										DeviceBrand = "Marca Teste",
										DeviceModel = "Modelo Teste",
										Imei = "123456789012345",
										ProblemReported = "Teste de impressão do sistema.",
										Status = OrderStatus.Aberto,
								};
								var pdf = new ServiceOrderPdfService(Microsoft.Extensions.Logging.Abstractions.NullLogger<ServiceOrderPdfService>.Instance);
								return pdf.GeneratePdfFile(testOrder, null);
						});

						var printerName = PrinterName?.Trim();
						// Both the system-default entry and a blank name open the PDF with the
						// default app instead of sending it to a named printer.
						if (printerName == "(Padrão do sistema)") printerName = null;

						if (!string.IsNullOrWhiteSpace(printerName))
						{
								SendToPrinter(testPath, printerName);
								PrintConfigStatus = $"Página de teste enviada para: {printerName}";
						}
						else
						{
								ServiceOrderPdfService.OpenWithDefaultApp(testPath);
								PrintConfigStatus = "Página de teste gerada e aberta.";
						}
				}
				catch (Exception ex)
				{
						PrintConfigStatus = $"Erro ao gerar teste: {ex.Message}";
				}
		}

		/// <summary>
		/// Starts the print process and returns without waiting for it or checking its result.
		/// </summary>
		private static void SendToPrinter(string pdfPath, string printerName)
		{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				{
						// lp -d sends the file to the named printer. ArgumentList passes each
						// argument separately, so spaces in the printer name or path need no
						// quoting.
						System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
						{
								FileName = "lp",
								ArgumentList = { "-d", printerName, pdfPath },
								UseShellExecute = false,
								CreateNoWindow = true,
						});
				}
				else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
						// The shell's "printto" verb prints the PDF with its registered app on the
						// named printer.
						System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath)
						{
								Verb = "printto",
								Arguments = $"\"{printerName}\"",
								UseShellExecute = true,
						});
				}
				else
				{
						ServiceOrderPdfService.TrySendToPrint(pdfPath);
				}
		}

		private async Task RefreshPrintersAsync()
		{
				IsLoadingPrinters = true;
				PrintConfigStatus = "Buscando impressoras...";
				try
				{
						var printers = await Task.Run(() =>
						{
								// The external listing command runs off the UI thread; on systems
								// other than Linux and Windows the list is empty.
								if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
										return GetLinuxPrinters();
								if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
										return GetWindowsPrinters();
								return Array.Empty<string>();
						});

						// The collection is only touched after a lookup that did not throw. The
						// system-default entry is always placed first, even when no printer is
						// found, and the count in the message excludes it.
						AvailablePrinters.Clear();
						AvailablePrinters.Add("(Padrão do sistema)");
						foreach (var p in printers)
								AvailablePrinters.Add(p);

						PrintConfigStatus = printers.Length == 0
								? "Nenhuma impressora encontrada. Configure uma impressora no sistema operacional."
								: $"{printers.Length} impressora(s) encontrada(s).";
				}
				catch (Exception ex)
				{
						PrintConfigStatus = $"Erro ao buscar impressoras: {ex.Message}";
				}
				finally
				{
						IsLoadingPrinters = false;
				}
		}

		private static string[] GetLinuxPrinters()
		{
				try
				{
						using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
						{
								FileName = "lpstat",
								Arguments = "-a",
								UseShellExecute = false,
								RedirectStandardOutput = true,
								RedirectStandardError = true,
								CreateNoWindow = true,
						});
						if (proc == null) return Array.Empty<string>();
						// Output is read to the end before waiting, so a full output pipe cannot
						// stall the child process; the wait is capped at 5 seconds.
						var output = proc.StandardOutput.ReadToEnd();
						proc.WaitForExit(5000);
						// Each lpstat -a line starts with the printer name, so only the first
						// space-separated word is kept. Names are then deduplicated and sorted,
						// and any failure returns an empty list.
						return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
								.Select(line => line.Split(' ')[0].Trim())
								.Where(name => !string.IsNullOrWhiteSpace(name))
								.Distinct()
								.OrderBy(n => n)
								.ToArray();
				}
				catch { return Array.Empty<string>(); }
		}

		private static string[] GetWindowsPrinters()
		{
				try
				{
						using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
						{
								FileName = "powershell",
								Arguments = "-NoProfile -Command \"Get-Printer | Select-Object -ExpandProperty Name\"",
								UseShellExecute = false,
								RedirectStandardOutput = true,
								RedirectStandardError = true,
								CreateNoWindow = true,
						});
						if (proc == null) return Array.Empty<string>();
						var output = proc.StandardOutput.ReadToEnd();
						// Same read-then-wait order as the Linux lookup, with the wait capped at
						// 10 seconds.
						proc.WaitForExit(10000);
						// Trimming also strips the carriage return that Windows line endings leave
						// after splitting on '\n'.
						return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
								.Select(line => line.Trim())
								.Where(name => !string.IsNullOrWhiteSpace(name))
								.Distinct()
								.OrderBy(n => n)
								.ToArray();
				}
				catch { return Array.Empty<string>(); }
		}



    public ObservableCollection<User> Users { get; }
    /// <summary>
    /// SetUserMode keeps IsUserListMode and IsUserFormMode opposite. The constructor sets only
    /// IsUserListMode, leaving the form flag at false.
    /// </summary>
    [Reactive] public bool IsUserListMode { get; set; }
    [Reactive] public bool IsUserFormMode { get; set; }
    /// <summary>
    /// 0 while creating, or the Id of the user being edited. SaveUserAsync uses it to choose update
    /// or create and to require a password only for new users.
    /// </summary>
    [Reactive] public int UserEditingId { get; set; }
    [Reactive] public bool IsUserEditing { get; set; }
    [Reactive] public string UserFormName { get; set; }
    [Reactive] public string UserFormEmail { get; set; }
    [Reactive] public string UserFormPassword { get; set; }
    [Reactive] public int UserFormRoleIndex { get; set; }
    [Reactive] public string? UserFormStatus { get; set; }
    [Reactive] public bool UserFormIsError { get; set; }
    [Reactive] public string CurrentPassword { get; set; }
    [Reactive] public string NewPassword { get; set; }
    [Reactive] public string ConfirmPassword { get; set; }
    [Reactive] public string? PasswordChangeStatus { get; set; }
    [Reactive] public bool PasswordChangeIsError { get; set; }

    public ReactiveCommand<Unit, Unit> LoadUsersCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveUserCommand { get; }
    public ReactiveCommand<Unit, Unit> NewUserCommand { get; }
    public ReactiveCommand<Unit, Unit> BackToUserListCommand { get; }
    public ReactiveCommand<User, Unit> EditUserCommand { get; }
    public ReactiveCommand<User, Unit> DeleteUserCommand { get; }
    public ReactiveCommand<Unit, Unit> ChangePasswordCommand { get; }

    private void SetUserMode(bool listMode) { IsUserListMode = listMode; IsUserFormMode = !listMode; }

    /// <summary>
    /// Replaces the list contents in place. Errors are shown through the form status fields.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        try
        {
            var userService = App.ServiceProvider?.GetService<IUserService>();
            if (userService == null) return;
            var users = await userService.GetAllUsersAsync();
            Users.Clear();
            foreach (var user in users) Users.Add(user);
        }
        catch (Exception ex) { UserFormStatus = $"Erro ao carregar usuários: {ex.Message}"; UserFormIsError = true; }
    }

    /// <summary>
    /// Resets before switching, so the form opens empty in create mode.
    /// </summary>
    private void AddNewUser()
    {
        ResetUserForm();
        IsUserEditing = false;
        SetUserMode(false);
    }

    private void BackToUserList()
    {
        ResetUserForm();
        SetUserMode(true);
    }

    private async Task SaveUserAsync()
    {
        // Checks run in order and stop at the first failure: name, then an e-mail containing '@',
        // then a password for new users only.
        if (string.IsNullOrWhiteSpace(UserFormName))
        { UserFormStatus = "Nome é obrigatório."; UserFormIsError = true; return; }
        if (string.IsNullOrWhiteSpace(UserFormEmail) || !UserFormEmail.Contains('@'))
        { UserFormStatus = "E-mail válido é obrigatório."; UserFormIsError = true; return; }
        if (UserEditingId == 0 && string.IsNullOrWhiteSpace(UserFormPassword))
        { UserFormStatus = "Senha é obrigatória para novos usuários."; UserFormIsError = true; return; }

        try
        {
            var userService = App.ServiceProvider?.GetRequiredService<IUserService>();
            if (userService == null) return;
            // UserFormRoleIndex is cast to UserRole, so the role options must follow the enum's
            // underlying order.
            var role = (UserRole)UserFormRoleIndex;
            if (UserEditingId > 0)
            {
                // EditUser clears the password field, so the password sent here is empty unless
                // the user typed a new one.
                var updatedUser = new User { Id = UserEditingId, Nome = UserFormName.Trim(), Email = UserFormEmail.Trim(), Cargo = role, Senha = UserFormPassword?.Trim() ?? string.Empty };
                var success = await userService.UpdateUserAsync(updatedUser);
                UserFormStatus = success ? "Usuário atualizado com sucesso!" : "Erro ao atualizar.";
                UserFormIsError = !success;
            }
            else
            {
                // New users are created with LojaId 1.
                var user = new User { Nome = UserFormName.Trim(), Email = UserFormEmail.Trim(), Cargo = role, Senha = UserFormPassword.Trim(), LojaId = 1 };
                var success = await userService.CreateUserAsync(user);
                // A failed create is reported as a duplicate e-mail. It returns before the reload,
                // so the form stays open with the entered data.
                if (success) { UserFormStatus = "Usuário criado com sucesso!"; UserFormIsError = false; }
                else { UserFormStatus = "E-mail já cadastrado."; UserFormIsError = true; return; }
            }
            // Reached after an update whether or not it succeeded, and after a successful create.
            // The list is reloaded and the view goes back to it.
            await LoadUsersAsync();
            SetUserMode(true);
        }
        catch (Exception ex) { UserFormStatus = $"Erro: {ex.Message}"; UserFormIsError = true; }
    }

    private void EditUser(User? user)
    {
        if (user == null) return;
        UserEditingId = user.Id;
        UserFormName = user.Nome;
        UserFormEmail = user.Email;
        // The stored password is not loaded into the form.
        UserFormPassword = string.Empty;
        UserFormRoleIndex = (int)user.Cargo;
        UserFormStatus = string.Empty;
        UserFormIsError = false;
        IsUserEditing = true;
        SetUserMode(false);
    }

    private async Task DeleteUserAsync(User? user)
    {
        if (user == null) return;
        // Deletes by Id with no confirmation step here, then reloads the list.
        try { var userService = App.ServiceProvider?.GetRequiredService<IUserService>(); if (userService == null) return; await userService.DeleteUserAsync(user.Id); await LoadUsersAsync(); }
        catch (Exception ex) { UserFormStatus = $"Erro ao excluir usuário: {ex.Message}"; UserFormIsError = true; }
    }

    /// <summary>
    /// IsUserEditing is not touched here; AddNewUser and EditUser set it.
    /// </summary>
    private void ResetUserForm()
    {
        UserEditingId = 0;
        UserFormName = string.Empty;
        UserFormEmail = string.Empty;
        UserFormPassword = string.Empty;
        UserFormRoleIndex = 0;
        UserFormStatus = string.Empty;
        UserFormIsError = false;
    }

    private async Task ChangePasswordAsync()
    {
        // Validation order is: current password present, new password of at least 4 characters,
        // then matching confirmation. For example, "abc" fails the length check before the
        // confirmation is compared.
        if (string.IsNullOrWhiteSpace(CurrentPassword))
        { PasswordChangeStatus = "Informe a senha atual."; PasswordChangeIsError = true; return; }
        if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 4)
        { PasswordChangeStatus = "A nova senha deve ter pelo menos 4 caracteres."; PasswordChangeIsError = true; return; }
        if (NewPassword != ConfirmPassword)
        { PasswordChangeStatus = "A nova senha e a confirmação não conferem."; PasswordChangeIsError = true; return; }

        try
        {
            var userService = App.ServiceProvider?.GetRequiredService<IUserService>();
            if (userService == null) return;
            // The signed-in user comes from MainWindowViewModel; without one, the change is
            // refused.
            var mainVm = App.ServiceProvider?.GetService<MainWindowViewModel>();
            var currentUser = mainVm?.CurrentUser;
            if (currentUser == null) { PasswordChangeStatus = "Usuário não identificado."; PasswordChangeIsError = true; return; }

            // The current password is checked by authenticating again with the user's e-mail. The
            // user object this returns is the one updated with the new password.
            var user = await userService.AuthenticateAsync(currentUser.Email, CurrentPassword);
            if (user == null) { PasswordChangeStatus = "Senha atual incorreta."; PasswordChangeIsError = true; return; }

            user.Senha = NewPassword;
            var success = await userService.UpdateUserAsync(user);
            if (success)
            {
                PasswordChangeStatus = "Senha alterada com sucesso!";
                PasswordChangeIsError = false;
                // The three password fields are cleared only on success, so a failed attempt keeps
                // the input for correction.
                CurrentPassword = string.Empty;
                NewPassword = string.Empty;
                ConfirmPassword = string.Empty;
            }
            else { PasswordChangeStatus = "Erro ao atualizar senha."; PasswordChangeIsError = true; }
        }
        catch (Exception ex) { PasswordChangeStatus = $"Erro: {ex.Message}"; PasswordChangeIsError = true; }
    }

}
