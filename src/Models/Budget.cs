/*
 * Holds budgets, their line items and the catalogue of priced services, plus the two enums they
 * use. An enum member's position is its stored and selected number, so reordering members changes
 * what existing rows and selectors mean. A budget's total is computed from its items rather than
 * stored.
 */
namespace PelraLio.Models;

/// <summary>O seletor de status do orçamento segue esta ordem.</summary>
public enum BudgetStatus
{
    Pendente,
    Aprovado,
    Recusado,
    Expirado
}

/// <summary>Rótulos nos PDFs e no seletor de tipo: Peça, M.O., Outro.</summary>
public enum ItemType
{
    Peca,
    MaoDeObra,
    Outro
}

public class Budget
{
    public int Id { get; set; }
    public int BudgetNumber { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Set once when the object is built: today's date plus seven days, with no time part.
    /// </summary>
    public DateTime ValidUntil { get; set; } = DateTime.Today.AddDays(7);
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string DeviceBrand { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string ProblemDescription { get; set; } = string.Empty;
    public string Observations { get; set; } = string.Empty;
    public BudgetStatus Status { get; set; }
    public int? ServiceOrderId { get; set; }
    /// <summary>
    /// TotalAmount reads only the items loaded into this list, so a budget fetched without them
    /// totals 0; items of 2 × 50 and 1 × 30 give 130.
    /// </summary>
    public List<BudgetItem> Items { get; set; } = new();

    /// <summary>Sem coluna própria: é sempre a soma dos itens.</summary>
    public decimal TotalAmount => Items.Sum(i => i.Quantity * i.UnitPrice);
}

public class BudgetItem
{
    public int Id { get; set; }
    public int BudgetId { get; set; }
    public string Description { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public ItemType Type { get; set; }
}

public class ServiceCatalogItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public decimal DefaultPrice { get; set; }
    public ItemType Type { get; set; }
    public bool Active { get; set; } = true;
}
