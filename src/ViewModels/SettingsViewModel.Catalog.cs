/*
 * Edits the service catalog through one form. LoadCatalogAsync reloads CatalogItems, ordered by
 * name, from a fresh database context. EditCatalogItem copies a chosen item into the Catalog* form
 * fields and sets CatalogEditingId. SaveCatalogItemAsync then either updates that id or inserts a
 * new item when the id is 0, and afterwards resets the form and reloads. Each database operation
 * opens its own short-lived context, so the shown items are detached copies and edits or deletes
 * look the entity up again by id. Errors end up as text in CatalogStatus.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelraLio.Data;
using PelraLio.Helpers;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public partial class SettingsViewModel
{   public ObservableCollection<ServiceCatalogItem> CatalogItems { get; } = [];
    /// <summary>
    /// 0 means the form holds a new item; a positive value is the Id of the item being edited.
    /// </summary>
    [Reactive] public int CatalogEditingId { get; set; }
    [Reactive] public string CatalogName { get; set; } = string.Empty;
    [Reactive] public string CatalogCategory { get; set; } = string.Empty;
    [Reactive] public string CatalogPriceText { get; set; } = string.Empty;
    /// <summary>
    /// Cast directly to ItemType on save, so the order of options in the view must match the enum's
    /// underlying values.
    /// </summary>
    [Reactive] public int CatalogTypeIndex { get; set; }
    [Reactive] public bool CatalogActive { get; set; } = true;
    [Reactive] public string? CatalogStatus { get; set; } = string.Empty;

    public ReactiveCommand<Unit, Unit> LoadCatalogCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCatalogItemCommand { get; }
    public ReactiveCommand<Unit, Unit> NewCatalogItemCommand { get; }
    public ReactiveCommand<ServiceCatalogItem, Unit> EditCatalogItemCommand { get; }
    public ReactiveCommand<ServiceCatalogItem, Unit> DeleteCatalogItemCommand { get; }

    /// <summary>
    /// Clears and refills the existing collection rather than replacing it, so bindings to
    /// CatalogItems stay attached. With no factory registered it returns and leaves the list as is.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        try
        {
            var factory = App.ServiceProvider?.GetService<IDbContextFactory<ApplicationDbContext>>();
            if (factory == null) return;
            await using var ctx = await factory.CreateDbContextAsync();
            var items = await ctx.ServiceCatalogItems.OrderBy(i => i.Name).ToListAsync();
            CatalogItems.Clear();
            foreach (var item in items) CatalogItems.Add(item);
        }
        catch (Exception ex) { CatalogStatus = $"Erro ao carregar catálogo: {ex.Message}"; }
    }

    private async Task SaveCatalogItemAsync()
    {
        if (string.IsNullOrWhiteSpace(CatalogName))
        { CatalogStatus = "Nome é obrigatório."; return; }

        // Empty or blank text skips parsing entirely, so the price stays 0 and is saved as such.
        decimal price = 0m;
        // The price is read first with pt-BR format ("1.234,56") and then with invariant format
        // ("1234.56"), which a decimal dot goes to at once; if both fail, it stays 0.
        if (!string.IsNullOrWhiteSpace(CatalogPriceText) && (BrazilianInputs.HasDecimalDot(CatalogPriceText) ||
            !decimal.TryParse(CatalogPriceText.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out price)))
            decimal.TryParse(CatalogPriceText.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out price);

        try
        {
            var factory = App.ServiceProvider?.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
            if (factory == null) return;
            await using var ctx = await factory.CreateDbContextAsync();

            if (CatalogEditingId > 0)
            {
                // If the item was deleted meanwhile, FindAsync returns null and nothing is saved
                // or reported, yet the form is still reset and the list reloaded below.
                var item = await ctx.ServiceCatalogItems.FindAsync(CatalogEditingId);
                if (item != null)
                {
                    item.Name = CatalogName.Trim();
                    item.Category = CatalogCategory.Trim();
                    item.DefaultPrice = price;
                    item.Type = (ItemType)CatalogTypeIndex;
                    item.Active = CatalogActive;
                    await ctx.SaveChangesAsync();
                    CatalogStatus = "Item atualizado.";
                }
            }
            else
            {
                var newItem = new ServiceCatalogItem
                {
                    Name = CatalogName.Trim(),
                    Category = CatalogCategory.Trim(),
                    DefaultPrice = price,
                    Type = (ItemType)CatalogTypeIndex,
                    Active = CatalogActive,
                };
                ctx.ServiceCatalogItems.Add(newItem);
                await ctx.SaveChangesAsync();
                CatalogStatus = "Item adicionado ao catálogo.";
            }

            // Resetting clears CatalogEditingId, so the next save inserts unless another item is
            // picked for editing. CatalogStatus is kept so the success message stays visible.
            ResetCatalogForm();
            await LoadCatalogAsync();
        }
        catch (Exception ex) { CatalogStatus = $"Erro: {ex.Message}"; }
    }

    private void EditCatalogItem(ServiceCatalogItem? item)
    {
        if (item == null) return;
        CatalogEditingId = item.Id;
        CatalogName = item.Name;
        CatalogCategory = item.Category;
        // A zero price shows as an empty field. Other prices use pt-BR "N2" formatting, e.g.
        // 1234.5 becomes "1.234,50".
        CatalogPriceText = item.DefaultPrice > 0 ? item.DefaultPrice.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) : string.Empty;
        CatalogTypeIndex = (int)item.Type;
        CatalogActive = item.Active;
        CatalogStatus = $"Editando: {item.Name}";
    }

    private async Task DeleteCatalogItemAsync(ServiceCatalogItem? item)
    {
        if (item == null) return;
        try
        {
            var factory = App.ServiceProvider?.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
            if (factory == null) return;
            await using var ctx = await factory.CreateDbContextAsync();
            // Looked up again by id in this context, because the passed item came from an earlier,
            // disposed one. A missing row is skipped and the list is still reloaded.
            var entity = await ctx.ServiceCatalogItems.FindAsync(item.Id);
            if (entity != null)
            {
                ctx.ServiceCatalogItems.Remove(entity);
                await ctx.SaveChangesAsync();
            }
            await LoadCatalogAsync();
            CatalogStatus = "Item removido.";
        }
        catch (Exception ex) { CatalogStatus = $"Erro: {ex.Message}"; }
    }

    /// <summary>
    /// Leaves CatalogStatus alone, so whatever message the caller set stays shown.
    /// </summary>
    private void ResetCatalogForm()
    {
        CatalogEditingId = 0;
        CatalogName = string.Empty;
        CatalogCategory = string.Empty;
        CatalogPriceText = string.Empty;
        CatalogTypeIndex = 0;
        CatalogActive = true;
    }

}
