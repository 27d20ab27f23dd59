/*
 * Edits one budget line: the user supplies a quantity, a price as free text and a type index, and
 * the view model keeps a pt-BR subtotal string current. A change to TypeIndex sets Type, and a
 * change to Quantity or UnitPriceText recomputes SubtotalDisplay from ParsedUnitPrice. ToModel and
 * FromModel convert to and from BudgetItem, turning the price between decimal and pt-BR text.
 */
using System;
using System.Globalization;
using PelraLio.Helpers;
using PelraLio.Models;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelraLio.ViewModels;

public class BudgetItemViewModel : ViewModelBase
{
    // ── Database ──
    public int DatabaseId { get; set; }

    // ── Reactive properties ──
    [Reactive] public string Description { get; set; }
    [Reactive] public int Quantity { get; set; }
    [Reactive] public string UnitPriceText { get; set; }
    [Reactive] public ItemType Type { get; set; }
    /// <summary>
    /// Integer mirror of Type; setting it updates Type through the constructor's subscription.
    /// </summary>
    [Reactive] public int TypeIndex { get; set; }
    [Reactive] public string SubtotalDisplay { get; set; }

    // ── Ctor ──
    public BudgetItemViewModel()
    {
        Description   = string.Empty;
        Quantity      = 1;
        UnitPriceText = string.Empty;
        SubtotalDisplay = "R$ 0,00";

        // WhenAnyValue also emits the current value on subscribing, so Type is set from TypeIndex
        // right away.
        this.WhenAnyValue(x => x.TypeIndex)
            .Subscribe(i => Type = (ItemType)i);

        // Either input changing rebuilds the display string, and it is also built once at
        // subscription.
        this.WhenAnyValue(x => x.Quantity, x => x.UnitPriceText)
            .Subscribe(_ => RecalcSubtotal());
    }

    // ── Parsing (pt-BR: R$ 230,00) ──
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public decimal ParsedUnitPrice
    {
        get
        {
            var txt = UnitPriceText?.Trim();
            if (string.IsNullOrEmpty(txt)) return 0m;

            // Tenta pt-BR primeiro, depois invariant (ponto decimal)
            if (!BrazilianInputs.HasDecimalDot(txt) && decimal.TryParse(txt, NumberStyles.Number, PtBr, out var br))
                return br;
            // Reached when pt-BR rejects the text or the text has a decimal dot ("230.50");
            // "230,00" and "1.234,56" already parse as pt-BR.
            if (decimal.TryParse(txt, NumberStyles.Number, CultureInfo.InvariantCulture, out var inv))
                return inv;
            // Text that neither culture accepts counts as zero, so the subtotal shows "R$ 0,00"
            // rather than throwing.
            return 0m;
        }
    }

    /// <summary>
    /// Example: Quantity 3 and UnitPriceText "10,50" give 31.50.
    /// </summary>
    public decimal Subtotal => Quantity * ParsedUnitPrice;

    private void RecalcSubtotal()
    {
        // N2 in pt-BR groups thousands with dots and uses a comma, so 1234.5 shows as "R$
        // 1.234,50".
        SubtotalDisplay = "R$ " + Subtotal.ToString("N2", PtBr);
    }

    // ── Conversão para o Model ──
    public BudgetItem ToModel() => new BudgetItem
    {
        Id          = DatabaseId,
        Description = Description.Trim(),
        Quantity    = Quantity,
        UnitPrice   = ParsedUnitPrice,
        Type        = Type
    };

    // ── A partir do Model ──
    public static BudgetItemViewModel FromModel(BudgetItem item) => new()
    {
        DatabaseId     = item.Id,
        Description    = item.Description,
        Quantity       = item.Quantity,
        UnitPriceText  = item.UnitPrice > 0 ? item.UnitPrice.ToString("N2", PtBr) : string.Empty,
        TypeIndex      = (int)item.Type,
        Type           = item.Type
    };
}
