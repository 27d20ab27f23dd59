/*
 * Code-behind for the login window: the constructor loads the XAML markup and then tries to set
 * the window icon from a packaged asset. Event handlers minimize the window, close it, or drag it
 * with the left mouse button.
 */
using System;
using FluentAvalonia.UI.Controls;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Serilog;

namespace PelraLio.Views;

public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            // This runs after the markup is loaded, and a failure here does not stop the window
            // from opening.
            TrySetWindowIcon();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void TrySetWindowIcon()
        {
            try
            {
                // Carregar o ícone diretamente dos recursos do Avalonia
                using var iconStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://PelraLio/Assets/logo.png"));
                Icon = new WindowIcon(iconStream);
            }
            catch (Exception ex)
            {
                // A missing or unreadable asset only logs a warning, and the window stays without
                // this icon.
                Log.Warning(ex, "Não foi possível carregar o ícone da janela de login");
            }
        }

        private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only a left-button press starts a move. Presses with other buttons are ignored here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

    }
