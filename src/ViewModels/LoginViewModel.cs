/*
 * Drives the login form: LoginCommand checks that both fields are filled, calls
 * IUserService.AuthenticateAsync and turns each outcome into an ErrorMessage or a LoginSuccess
 * event carrying the authenticated user. All property updates and the event run on the Avalonia UI
 * thread, and IsLoading is cleared in a finally block on every path.
 */
using System;
using Avalonia.Threading;
using System.Reactive;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly IUserService _userService;
    private readonly Microsoft.Extensions.Logging.ILogger<LoginViewModel> _logger;

    [Reactive] public string Email { get; set; } = "admin@example.com";
    [Reactive] public string Senha { get; set; } = string.Empty;

    [Reactive] public string ErrorMessage { get; set; } = string.Empty;
    [Reactive] public bool IsLoading { get; set; }

    public ReactiveCommand<Unit, Unit> LoginCommand { get; }
    public event EventHandler<User>? LoginSuccess;

    public LoginViewModel(IUserService userService, Microsoft.Extensions.Logging.ILogger<LoginViewModel> logger)
    {
        _userService = userService;
        _logger = logger;
        LoginCommand = ReactiveCommand.CreateFromTask(LoginAsync);
    }

    /// <summary>
    /// Runs the core directly when already on the UI thread, otherwise marshals it there, because
    /// it sets properties bound to the view and raises LoginSuccess to UI code.
    /// </summary>
    private Task LoginAsync()
    {
        if (Dispatcher.UIThread.CheckAccess())
            return LoginCoreAsync();

        return Dispatcher.UIThread.InvokeAsync(LoginCoreAsync);
    }

    private async Task LoginCoreAsync()
    {
        try
        {
            // Cleared first so a message from an earlier attempt does not stay on screen after a
            // retry.
            ErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Senha))
            {
                ErrorMessage = "Preencha email e senha.";
                return;
            }

            IsLoading = true;

            _logger.LogInformation("Iniciando autenticação para {Email}", Email);

            User? user;
            try
            {
                // Any InvalidOperationException, or an exception whose message mentions "banco de
                // dados" or "database" in any case, is reported as a database failure; everything
                // else gets the generic authentication message.
                user = await _userService.AuthenticateAsync(Email, Senha);
            }
            catch (Exception opEx) when (opEx is System.InvalidOperationException
                || opEx.Message.Contains("banco de dados", StringComparison.OrdinalIgnoreCase)
                || opEx.Message.Contains("database", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(opEx, "Erro de banco de dados durante autenticação");
                ErrorMessage = "Não foi possível acessar o banco de dados.";
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro durante autenticação");
                ErrorMessage = "Erro de autenticação. Verifique os logs.";
                return;
            }

            // A null user without an exception means the credentials did not match.
            if (user == null)
            {
                _logger.LogWarning("Falha na autenticação para {Email}", Email);
                ErrorMessage = "Email ou senha inválidos.";
                return;
            }

            _logger.LogInformation("Autenticação concluída para {Email} (ID {UserId}, {Cargo})", Email, user.Id, user.Cargo);

            // dispara evento de sucesso com tratamento de exceções
            try
            {
                // Subscribers run synchronously inside this try, so an exception from a handler is
                // logged and shown as a post-login error instead of reaching the outer catch.
                LoginSuccess?.Invoke(this, user);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao despachar evento LoginSuccess");
                // Ainda assim mostra uma mensagem amigável ao usuário
                ErrorMessage = "Erro após login. Verifique os logs.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro inesperado no fluxo de login");
            ErrorMessage = "Erro ao tentar entrar. Tente novamente.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
