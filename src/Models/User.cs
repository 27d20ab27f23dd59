namespace PelraLio.Models;

/// <summary>Ordem usada pelo seletor de cargo em Configurações.</summary>
public enum UserRole
{
    Admin,
    Gerente,
    Atendente,
    Tecnico
}

public class User
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>Hash BCrypt ("$2…"); bases antigas podem ter a senha em texto puro.</summary>
    public string Senha { get; set; } = string.Empty;
    public UserRole Cargo { get; set; }
    public int LojaId { get; set; }
}
