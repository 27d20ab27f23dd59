namespace PelraLio.Models;

/// <summary>Ordem das três opções do seletor de tema em Configurações.</summary>
public enum AppThemeMode
{
    Light,
    Dark,
    System
}

/// <summary>Índice 0 = A4, 1 = bobina térmica (Configurações → Impressão).</summary>
public enum PaperFormat
{
    A4,
    Thermal
}
