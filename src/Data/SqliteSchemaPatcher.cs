using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace PelraLio.Data;

/// <summary>
/// Alinhamento incremental do SQLite ao modelo atual (EnsureCreated não altera tabelas existentes).
/// Equivalente a uma migração leve até haver EF Core Migrations.
/// </summary>
public static class SqliteSchemaPatcher
{
    public static async Task ApplyAsync(ApplicationDbContext context, ILogger? log = null, CancellationToken cancellationToken = default)
    {
        var database = context.Database;
        // Opening explicitly keeps a single connection for every command below, and the finally
        // block closes it even when a step throws.
        await database.OpenConnectionAsync(cancellationToken);
        try
        {
            var conn = database.GetDbConnection();

            // SQLite requires a non-null default when adding a NOT NULL column, which is how
            // existing rows get a value; these defaults give them empty text.
            await AddColumnIfMissingAsync(conn, "Customers", "Rg", "TEXT NOT NULL DEFAULT ''", log, cancellationToken);
            await AddColumnIfMissingAsync(conn, "Customers", "AddressNumber", "TEXT NOT NULL DEFAULT ''", log, cancellationToken);
            // A drop that fails is logged rather than thrown, so the remaining steps still run.
            await DropColumnIfExistsAsync(conn, "Customers", "IsEditing", log, cancellationToken);

            // The table must exist before the ALTERs that follow; when it is newly created here,
            // Status is already in it and skipped, while the other three columns are added right
            // after.
            await EnsureServiceOrdersTableAsync(conn, log, cancellationToken);
            await AddColumnIfMissingAsync(conn, "ServiceOrders", "Status", "INTEGER NOT NULL DEFAULT 0", log, cancellationToken);
            await AddColumnIfMissingAsync(conn, "ServiceOrders", "TrackingToken", "TEXT NOT NULL DEFAULT ''", log, cancellationToken);
            await AddColumnIfMissingAsync(conn, "ServiceOrders", "AccessoriesReceived", "TEXT NOT NULL DEFAULT ''", log, cancellationToken);
            await AddColumnIfMissingAsync(conn, "ServiceOrders", "PhysicalCondition", "TEXT NOT NULL DEFAULT ''", log, cancellationToken);

            // Creation order follows the foreign keys: photos and budgets reference ServiceOrders,
            // and budget items reference Budgets.
            await EnsureServiceOrderPhotosTableAsync(conn, log, cancellationToken);
            await EnsureServiceCatalogItemsTableAsync(conn, log, cancellationToken);
            await EnsureBudgetsTableAsync(conn, log, cancellationToken);
            await EnsureBudgetItemsTableAsync(conn, log, cancellationToken);
        }
        finally
        {
            // Runs after success or failure alike, releasing the connection opened at the start.
            await database.CloseConnectionAsync();
        }
    }

    private static async Task AddColumnIfMissingAsync(
        DbConnection conn,
        string table,
        string column,
        string columnSql,
        ILogger? log,
        CancellationToken ct)
    {
        // This check is what makes repeated runs harmless: an existing column is left exactly as
        // it is.
        if (await ColumnExistsAsync(conn, table, column, ct))
            return;

        log?.LogInformation("SQLite: a adicionar coluna {Table}.{Column}", table, column);
        await using var cmd = conn.CreateCommand();
        // Identifiers cannot be bound as parameters, so table, column and definition are spliced
        // into the text; every call in this class passes fixed literals.
        cmd.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {columnSql}";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task DropColumnIfExistsAsync(
        DbConnection conn,
        string table,
        string column,
        ILogger? log,
        CancellationToken ct)
    {
        // Nothing to do when the column is already gone, which is the normal case after the first
        // successful run.
        if (!await ColumnExistsAsync(conn, table, column, ct))
            return;

        log?.LogInformation("SQLite: a remover coluna obsoleta {Table}.{Column}", table, column);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE \"{table}\" DROP COLUMN \"{column}\"";
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            // SQLite < 3.35 ou coluna usada por índice/trigger.
            log?.LogError(ex, "SQLite: não foi possível remover {Table}.{Column}. Atualize o SQLite ou migre a base.", table, column);
        }
    }

    private static async Task<bool> ColumnExistsAsync(DbConnection conn, string table, string column, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@table) WHERE name = @column";
        AddParameter(cmd, "@table", table);
        AddParameter(cmd, "@column", column);
        var obj = await cmd.ExecuteScalarAsync(ct);
        // The long branch covers the 64-bit integer SQLite returns for COUNT; any other numeric
        // type goes through Convert, and a null result counts as 0.
        return obj is long l ? l > 0 : Convert.ToInt32(obj ?? 0) > 0;
    }

    private static async Task<bool> TableExistsAsync(DbConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // Filtering on type='table' keeps an index or view with the same name from counting as the
        // table.
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@table";
        AddParameter(cmd, "@table", table);
        var obj = await cmd.ExecuteScalarAsync(ct);
        return obj is long l ? l > 0 : Convert.ToInt32(obj ?? 0) > 0;
    }

    /// <summary>
    /// Uses the provider-neutral DbCommand.CreateParameter, so these helpers work on any
    /// DbConnection.
    /// </summary>
    private static void AddParameter(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    private static async Task EnsureServiceOrderPhotosTableAsync(DbConnection conn, ILogger? log, CancellationToken ct)
    {
        // The early return also skips the index below, so an existing table whose index was lost
        // does not get it back here.
        if (await TableExistsAsync(conn, "ServiceOrderPhotos", ct))
            return;

        log?.LogInformation("SQLite: a criar tabela ServiceOrderPhotos");
        // The create command is disposed in its own block before the index command is made.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
CREATE TABLE "ServiceOrderPhotos" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ServiceOrderPhotos" PRIMARY KEY AUTOINCREMENT,
    "ServiceOrderId" INTEGER NOT NULL,
    "FileName" TEXT NOT NULL,
    "Description" TEXT NOT NULL DEFAULT '',
    "CapturedAt" TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP),
    "FileSizeBytes" INTEGER NOT NULL DEFAULT 0,
    CONSTRAINT "FK_ServiceOrderPhotos_ServiceOrders_ServiceOrderId"
        FOREIGN KEY ("ServiceOrderId") REFERENCES "ServiceOrders" ("Id") ON DELETE CASCADE
);
""";
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Indexes the foreign key column used to look up an order's photos.
        await using var idxCmd = conn.CreateCommand();
        idxCmd.CommandText = "CREATE INDEX \"IX_ServiceOrderPhotos_ServiceOrderId\" ON \"ServiceOrderPhotos\" (\"ServiceOrderId\");";
        await idxCmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureServiceCatalogItemsTableAsync(DbConnection conn, ILogger? log, CancellationToken ct)
    {
        if (await TableExistsAsync(conn, "ServiceCatalogItems", ct))
            return;

        log?.LogInformation("SQLite: a criar tabela ServiceCatalogItems");
        await using var cmd = conn.CreateCommand();
        // Prices are stored as TEXT with a '0' default, and Active starts at 1; this table has no
        // foreign keys or indexes.
        cmd.CommandText = """
CREATE TABLE "ServiceCatalogItems" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ServiceCatalogItems" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT NOT NULL,
    "Category" TEXT NOT NULL DEFAULT '',
    "DefaultPrice" TEXT NOT NULL DEFAULT '0',
    "Type" INTEGER NOT NULL DEFAULT 0,
    "Active" INTEGER NOT NULL DEFAULT 1
);
""";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureBudgetsTableAsync(DbConnection conn, ILogger? log, CancellationToken ct)
    {
        if (await TableExistsAsync(conn, "Budgets", ct))
            return;

        log?.LogInformation("SQLite: a criar tabela Budgets");
        await using var cmd = conn.CreateCommand();
        // CustomerId and ServiceOrderId are nullable with ON DELETE SET NULL, so removing a
        // customer or order keeps the budget along with its copied name and phone.
        cmd.CommandText = """
CREATE TABLE "Budgets" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Budgets" PRIMARY KEY AUTOINCREMENT,
    "BudgetNumber" INTEGER NOT NULL,
    "CreatedAt" TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP),
    "ValidUntil" TEXT NOT NULL,
    "CustomerId" INTEGER NULL,
    "CustomerName" TEXT NOT NULL,
    "CustomerPhone" TEXT NOT NULL DEFAULT '',
    "DeviceBrand" TEXT NOT NULL DEFAULT '',
    "DeviceModel" TEXT NOT NULL DEFAULT '',
    "ProblemDescription" TEXT NOT NULL DEFAULT '',
    "Observations" TEXT NOT NULL DEFAULT '',
    "Status" INTEGER NOT NULL DEFAULT 0,
    "ServiceOrderId" INTEGER NULL,
    CONSTRAINT "FK_Budgets_Customers" FOREIGN KEY ("CustomerId") REFERENCES "Customers" ("Id") ON DELETE SET NULL,
    CONSTRAINT "FK_Budgets_ServiceOrders" FOREIGN KEY ("ServiceOrderId") REFERENCES "ServiceOrders" ("Id") ON DELETE SET NULL
);
""";
        await cmd.ExecuteNonQueryAsync(ct);

        await using var idx = conn.CreateCommand();
        // The unique index makes inserting a second budget with an existing BudgetNumber fail.
        idx.CommandText = "CREATE UNIQUE INDEX \"IX_Budgets_BudgetNumber\" ON \"Budgets\" (\"BudgetNumber\");";
        await idx.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureBudgetItemsTableAsync(DbConnection conn, ILogger? log, CancellationToken ct)
    {
        if (await TableExistsAsync(conn, "BudgetItems", ct))
            return;

        log?.LogInformation("SQLite: a criar tabela BudgetItems");
        await using var cmd = conn.CreateCommand();
        // Items cascade with their budget, and Quantity defaults to 1 when not supplied.
        cmd.CommandText = """
CREATE TABLE "BudgetItems" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_BudgetItems" PRIMARY KEY AUTOINCREMENT,
    "BudgetId" INTEGER NOT NULL,
    "Description" TEXT NOT NULL,
    "Quantity" INTEGER NOT NULL DEFAULT 1,
    "UnitPrice" TEXT NOT NULL DEFAULT '0',
    "Type" INTEGER NOT NULL DEFAULT 0,
    CONSTRAINT "FK_BudgetItems_Budgets" FOREIGN KEY ("BudgetId") REFERENCES "Budgets" ("Id") ON DELETE CASCADE
);
""";
        await cmd.ExecuteNonQueryAsync(ct);

        await using var idx = conn.CreateCommand();
        idx.CommandText = "CREATE INDEX \"IX_BudgetItems_BudgetId\" ON \"BudgetItems\" (\"BudgetId\");";
        await idx.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureServiceOrdersTableAsync(DbConnection conn, ILogger? log, CancellationToken ct)
    {
        // Only databases without this table reach the CREATE below; existing ones get just the
        // column additions made by ApplyAsync.
        if (await TableExistsAsync(conn, "ServiceOrders", ct))
            return;

        log?.LogInformation("SQLite: a criar tabela ServiceOrders (base antiga)");
        await using (var cmd = conn.CreateCommand())
        {
            // Customer details are copied into the order itself, so they remain after CustomerId
            // is set to NULL when the customer is deleted.
            cmd.CommandText = """
CREATE TABLE "ServiceOrders" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ServiceOrders" PRIMARY KEY AUTOINCREMENT,
    "OrderNumber" INTEGER NOT NULL,
    "ServiceDate" TEXT NOT NULL,
    "CustomerId" INTEGER NULL,
    "CustomerName" TEXT NOT NULL,
    "CustomerRg" TEXT NOT NULL DEFAULT '',
    "CustomerDocument" TEXT NOT NULL DEFAULT '',
    "CustomerAddress" TEXT NOT NULL DEFAULT '',
    "CustomerAddressNumber" TEXT NOT NULL DEFAULT '',
    "CustomerCity" TEXT NOT NULL DEFAULT '',
    "CustomerPhone" TEXT NOT NULL DEFAULT '',
    "DeviceBrand" TEXT NOT NULL DEFAULT '',
    "DeviceModel" TEXT NOT NULL DEFAULT '',
    "SerialNumber" TEXT NOT NULL DEFAULT '',
    "Imei" TEXT NOT NULL DEFAULT '',
    "Imei2" TEXT NOT NULL DEFAULT '',
    "ScreenPassword" TEXT NOT NULL DEFAULT '',
    "UnlockInfo" TEXT NOT NULL DEFAULT '',
    "ChkNoPower" INTEGER NOT NULL DEFAULT 0,
    "ChkNoCharge" INTEGER NOT NULL DEFAULT 0,
    "ChkCrackedGlass" INTEGER NOT NULL DEFAULT 0,
    "ChkBurnedDisplay" INTEGER NOT NULL DEFAULT 0,
    "ChkSwollenBattery" INTEGER NOT NULL DEFAULT 0,
    "ChkNoAudio" INTEGER NOT NULL DEFAULT 0,
    "ChkNoBackCover" INTEGER NOT NULL DEFAULT 0,
    "ChkNoNetwork" INTEGER NOT NULL DEFAULT 0,
    "ChkWifi" INTEGER NOT NULL DEFAULT 0,
    "ChkBluetooth" INTEGER NOT NULL DEFAULT 0,
    "ChkCamera" INTEGER NOT NULL DEFAULT 0,
    "ChkTouch" INTEGER NOT NULL DEFAULT 0,
    "ChkSensors" INTEGER NOT NULL DEFAULT 0,
    "ChkMicrophone" INTEGER NOT NULL DEFAULT 0,
    "ProblemReported" TEXT NOT NULL DEFAULT '',
    "ProblemFound" TEXT NOT NULL DEFAULT '',
    "ServicePerformed" TEXT NOT NULL DEFAULT '',
    "PayCash" INTEGER NOT NULL DEFAULT 0,
    "PayCard" INTEGER NOT NULL DEFAULT 0,
    "PayPix" INTEGER NOT NULL DEFAULT 0,
    "TotalAmount" TEXT NOT NULL DEFAULT '0',
    "Observations" TEXT NOT NULL DEFAULT '',
    "Status" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL DEFAULT (CURRENT_TIMESTAMP),
    CONSTRAINT "FK_ServiceOrders_Customers_CustomerId" FOREIGN KEY ("CustomerId") REFERENCES "Customers" ("Id") ON DELETE SET NULL
);
""";
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await using (var cmd = conn.CreateCommand())
        {
            // Makes each OrderNumber unique; inserting a duplicate number fails.
            cmd.CommandText = """
CREATE UNIQUE INDEX "IX_ServiceOrders_OrderNumber" ON "ServiceOrders" ("OrderNumber");
""";
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }
}
