using System.Diagnostics;
using System.Globalization;
using System.Text;
using PelraLio.Helpers;
using PelraLio.Models;

namespace PelraLio.Services;

/// <summary>
/// Opens a WhatsApp conversation (https://wa.me/…) with a ready message through the system shell;
/// the user reviews and sends it there. A phone that is empty or not a Brazilian number opens
/// nothing.
/// </summary>
public static class WhatsAppService
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static void SendOrderStatusMessage(ServiceOrder order)
    {
        var text = new StringBuilder()
            .Append($"Olá, {order.CustomerName}! ")
            .Append($"Sua ordem de serviço nº {order.OrderNumber}")
            .Append(Device(order.DeviceBrand, order.DeviceModel))
            .Append($" está com o status: *{StatusLabel(order.Status)}*.\n");
        text.Append(order.Status switch
        {
            OrderStatus.Aberto => "Recebemos seu aparelho e em breve iniciaremos a análise.",
            OrderStatus.EmAndamento => "Seu aparelho está em reparo.",
            OrderStatus.Finalizado => "Seu aparelho está pronto para retirada.",
            OrderStatus.Cancelado => "O serviço foi cancelado. Entre em contato para combinar a retirada do aparelho.",
            _ => string.Empty
        });
        if (order.Status == OrderStatus.Finalizado && order.TotalAmount > 0)
            text.Append($"\nValor: {order.TotalAmount.ToString("C", PtBr)}");

        var server = CompanyInfo.TrackingServerUrl;
        if (!string.IsNullOrWhiteSpace(order.TrackingToken) && server != null)
            text.Append($"\n\nAcompanhe sua OS: {server}/os/{order.TrackingToken}");

        SendQuickMessage(order.CustomerPhone, text.ToString());
    }

    /// <summary>The items and total of the budget as the list shows them.</summary>
    public static void SendBudgetMessage(Budget budget)
    {
        var text = new StringBuilder()
            .Append($"Olá, {budget.CustomerName}! ")
            .Append($"Segue o orçamento nº {budget.BudgetNumber}")
            .Append(Device(budget.DeviceBrand, budget.DeviceModel))
            .Append(":\n");
        foreach (var item in budget.Items)
            text.Append($"\n• {item.Quantity}x {item.Description}: {(item.Quantity * item.UnitPrice).ToString("C", PtBr)}");
        text.Append($"\n\n*Total: {budget.TotalAmount.ToString("C", PtBr)}*")
            .Append($"\nVálido até {budget.ValidUntil.ToString("dd/MM/yyyy", PtBr)}.");

        SendQuickMessage(budget.CustomerPhone, text.ToString());
    }

    /// <summary>
    /// Any phone form ("(11) 98765-4321", "5511987654321"); a null or empty message opens the
    /// conversation with nothing typed.
    /// </summary>
    public static void SendQuickMessage(string phone, string? message)
    {
        var digits = BrazilianInputs.DigitsOnly(phone);
        // DDD + number gets the country code; 12 or 13 digits must already start with it.
        if (digits.Length is 10 or 11) digits = "55" + digits;
        else if (!(digits.Length is 12 or 13 && digits.StartsWith("55"))) return;
        OpenWhatsApp(digits, message ?? string.Empty);
    }

    /// <summary>The phone is already in international form: digits with the 55 country code.</summary>
    public static void OpenWhatsApp(string phoneDigits, string text)
    {
        var digits = BrazilianInputs.DigitsOnly(phoneDigits);
        if (digits.Length == 0) return;
        var url = "https://wa.me/" + digits;
        if (!string.IsNullOrEmpty(text)) url += "?text=" + Uri.EscapeDataString(text);
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Callers are button commands; a machine with no browser or shell handler only logs.
            Serilog.Log.Warning(ex, "Não foi possível abrir o WhatsApp");
        }
    }

    private static string Device(string brand, string model)
    {
        var device = $"{brand} {model}".Trim();
        return device.Length == 0 ? string.Empty : $" ({device})";
    }

    /// <summary>The labels the orders screen shows (also sent to the tracking server).</summary>
    internal static string StatusLabel(OrderStatus status) => status switch
    {
        OrderStatus.EmAndamento => "Em Andamento",
        _ => status.ToString()
    };
}
