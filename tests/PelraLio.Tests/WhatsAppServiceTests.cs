/*
 * Checks the wa.me links that WhatsAppService opens. The links are captured through ShellOpener
 * rather than a real opener, and the message text is decoded from each URL.
 */
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.Tests;

[Collection(PerUserFilesCollection.Name)]
public class WhatsAppServiceTests
{
    /// <summary>
    /// Takes everything after "?text=" (six characters) and percent-decodes it, so a link ending in
    /// ?text=Ol%C3%A1 yields Olá.
    /// </summary>
    private static string Text(string url) => Uri.UnescapeDataString(url[(url.IndexOf("?text=") + 6)..]);

    [Fact]
    public async Task OrderMessageGoesToTheCustomersNumberWithTheStatusLabel()
    {
        // ShellOpener logs what is opened through the shell. The message to an empty phone comes
        // first, so it would be captured too if it opened anything.
        var url = Assert.Single(await ShellOpener.CaptureAsync(() =>
        {
            WhatsAppService.SendQuickMessage("", "Olá");
            WhatsAppService.SendOrderStatusMessage(new ServiceOrder
            {
                OrderNumber = 7, CustomerName = "Ana", CustomerPhone = "(11) 98765-4321", Status = OrderStatus.EmAndamento
            });
        }));
        // "(11) 98765-4321" is reduced to its digits and prefixed with 55, giving 5511987654321.
        Assert.StartsWith("https://wa.me/5511987654321?text=", url);
        Assert.Contains("nº 7", Text(url));
        Assert.Contains("Em Andamento", Text(url));
    }

    [Fact]
    public async Task BudgetMessageListsTheItemsAndTheTotalInReais()
    {
        // The second item leaves Quantity unset. The expected 1.300,00 equals 2 × 150 + 1000,
        // written in Brazilian number format.
        var budget = new Budget
        {
            BudgetNumber = 3, CustomerPhone = "11 3456-7890",
            Items = [new BudgetItem { Description = "Tela", Quantity = 2, UnitPrice = 150m }, new BudgetItem { Description = "Mão de obra", UnitPrice = 1000m }]
        };
        var text = Text(Assert.Single(await ShellOpener.CaptureAsync(() => WhatsAppService.SendBudgetMessage(budget))));
        Assert.Contains("2x Tela", text);
        Assert.Contains("Total: R$", text);
        Assert.Contains("1.300,00", text);
    }
}
