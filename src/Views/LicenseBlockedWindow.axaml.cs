/*
 * Blocks the app until a license key validates. It shows any error message passed in and prefills
 * the key from the stored config. On click, the trimmed key goes to the license service: a valid
 * result saves the key and raises LicenseValidated, while a rejection or exception shows an error.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelraLio.Services;
using Serilog;

namespace PelraLio.Views;

public partial class LicenseBlockedWindow : Window
{
    private readonly LicenseService _licenseService = new();
    public event EventHandler? LicenseValidated;

    public LicenseBlockedWindow()
    {
        InitializeComponent();
    }

    public LicenseBlockedWindow(string errorMessage) : this()
    {
        if (!string.IsNullOrEmpty(errorMessage))
            ShowError(errorMessage);

        var config = LicenseConfigStore.Load();
        if (!string.IsNullOrWhiteSpace(config.LicenseKey))
            LicenseKeyBox.Text = config.LicenseKey;
    }

    /// <summary>
    /// Every failure is caught inside the handler, because an async void handler has no caller that
    /// could receive the exception.
    /// </summary>
    private async void OnValidateClick(object? sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowError("Informe a chave de licença.");
            return;
        }

        SetLoading(true);

        try
        {
            var result = await _licenseService.ValidateAsync(key);

            if (result.Valid)
            {
                // The key is saved only after the server accepts it, so a rejected key never
                // replaces the stored one.
                LicenseConfigStore.Save(new LicenseConfig { LicenseKey = key });
                Log.Information("Licença validada para tenant {Tenant}", result.TenantName);
                LicenseValidated?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowError(result.Reason ?? "Licença inválida.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao validar licença");
            ShowError("Erro ao conectar ao servidor.");
        }
        finally
        {
            // Runs on success, rejection and exceptions, so the button is always re-enabled.
            SetLoading(false);
        }
    }

    public void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.IsVisible = true;
    }

    public void SetLoading(bool loading)
    {
        ValidateButton.IsEnabled = !loading;
        LoadingPanel.IsVisible = loading;
    }
}
