/*
 * Shows and maintains the device database. RefreshDeviceDbInfo copies the version, brand count and
 * spec count from DeviceDatabaseService into bound properties. The update and reset actions report
 * their outcome through DeviceDbUpdateStatus and DeviceDbUpdateIsError, then refresh those
 * figures. InitDeviceDbCommands must run once from the constructor, because the three commands
 * start as null! and it also loads the initial figures.
 */
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public partial class SettingsViewModel
{   [Reactive] public string DeviceDbVersion { get; set; } = string.Empty;
    [Reactive] public int DeviceDbBrandCount { get; set; }
    [Reactive] public int DeviceDbSpecsCount { get; set; }
    [Reactive] public string? DeviceDbUpdateStatus { get; set; }
    [Reactive] public bool DeviceDbUpdateIsError { get; set; }
    [Reactive] public bool DeviceDbIsUpdating { get; set; }

    public ReactiveCommand<Unit, Unit> UpdateDeviceDbCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> RefreshDeviceDbInfoCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ResetDeviceDbCommand { get; private set; } = null!;

    private void InitDeviceDbCommands()
    {
        UpdateDeviceDbCommand = ReactiveCommand.Create(UpdateDeviceDb);
        RefreshDeviceDbInfoCommand = ReactiveCommand.Create(RefreshDeviceDbInfo);
        ResetDeviceDbCommand = ReactiveCommand.Create(ResetDeviceDb);
        RefreshDeviceDbInfo();
    }

    /// <summary>
    /// Returns without changes when there is no service provider or registered service, so the
    /// previous figures stay on screen.
    /// </summary>
    private void RefreshDeviceDbInfo()
    {
        var svc = App.ServiceProvider?.GetService<DeviceDatabaseService>();
        if (svc is null) return;
        DeviceDbVersion = svc.CurrentVersion;
        DeviceDbBrandCount = svc.BrandNames.Count;
        DeviceDbSpecsCount = svc.SpecsCount;
    }

    /// <summary>
    /// The flags are set on the calling thread before the remote check starts. The work then runs
    /// on the thread pool, and each outcome is posted back to the UI thread: missing service,
    /// result or exception. In each case DeviceDbIsUpdating returns to false there.
    /// </summary>
    private void UpdateDeviceDb()
    {
        DeviceDbIsUpdating = true;
        DeviceDbUpdateStatus = "Verificando atualizações…";
        DeviceDbUpdateIsError = false;

        Task.Run(async () =>
        {
            try
            {
                var svc = App.ServiceProvider?.GetRequiredService<DeviceDatabaseService>();
                if (svc is null)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        DeviceDbUpdateStatus = "Serviço indisponível.";
                        DeviceDbUpdateIsError = true;
                        DeviceDbIsUpdating = false;
                    });
                    return;
                }

                var (ok, msg) = await svc.UpdateFromRemoteAsync();
                Dispatcher.UIThread.Post(() =>
                {
                    DeviceDbUpdateStatus = msg;
                    DeviceDbUpdateIsError = !ok;
                    // Refreshing before clearing the busy flag makes the new version and counts
                    // appear together with the final message.
                    RefreshDeviceDbInfo();
                    DeviceDbIsUpdating = false;
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    DeviceDbUpdateStatus = $"Erro: {ex.Message}";
                    DeviceDbUpdateIsError = true;
                    DeviceDbIsUpdating = false;
                });
            }
        });
    }

    /// <summary>
    /// Unlike UpdateDeviceDb, this runs synchronously on the caller's thread, and it refreshes the
    /// figures whatever the outcome.
    /// </summary>
    private void ResetDeviceDb()
    {
        var svc = App.ServiceProvider?.GetService<DeviceDatabaseService>();
        if (svc is null) return;
        var (ok, msg) = svc.ResetToEmbedded();
        DeviceDbUpdateStatus = msg;
        DeviceDbUpdateIsError = !ok;
        RefreshDeviceDbInfo();
    }

}
