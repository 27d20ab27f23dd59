/*
 * Keeps an in-memory catalogue of phone brands, models, IMEI prefixes and technical specs, read
 * from JSON files on disk, and answers autocomplete, IMEI and spec lookups from it. Each data set
 * has two copies: a per-user one under the application-data folder, which wins when present, and a
 * bundled one beside the executable. The constructor loads both sets. UpdateFromRemoteAsync
 * downloads a device list and per-brand spec files, writes new per-user copies and reloads them,
 * while ResetToEmbedded deletes the per-user copies and reloads the bundled ones. Every lookup
 * method reads only the fields that Load and LoadSpecs fill, so answers change only after one of
 * those reloads.
 */
using System.Text.Json;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PelraLio.Services;

/// <summary>
/// Serviço de base de dispositivos móveis — autocomplete, TAC lookup e atualização.
/// Dual-path: executável + AppData. Auto-update via jsdelivr CDN (Google Play devices).
/// Também carrega specs técnicas (RAM, CPU, GPU, tela) do arquivo device_specs.json.
/// </summary>
public sealed class DeviceDatabaseService
{
    /// <summary>
    /// Bundled device list, read only when the per-user copy at UserDbPath does not exist.
    /// </summary>
    private static readonly string LocalDbPath = Path.Combine(AppContext.BaseDirectory, "Data", "devices.json");
    /// <summary>
    /// Per-user device list: UpdateFromRemoteAsync writes it, ResetToEmbedded deletes it, and Load
    /// prefers it over LocalDbPath.
    /// </summary>
    private static readonly string UserDbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelraLio", "devices.json");

    /// <summary>
    /// The specs files follow the same two-copy rule as the device list: LoadSpecs reads
    /// UserSpecsPath when it exists and falls back to this bundled file.
    /// </summary>
    private static readonly string LocalSpecsPath = Path.Combine(AppContext.BaseDirectory, "Data", "device_specs.json");
    private static readonly string UserSpecsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelraLio", "device_specs.json");

    /// <summary>
    /// Lower-case brand names, each downloaded as its own spec file by UpdateSpecsFromRemoteAsync;
    /// a brand not listed here gets no remote specs.
    /// </summary>
    private static readonly string[] SpecsBrands =
        { "samsung", "apple", "google", "huawei", "nokia", "xiaomi" };

    /// <summary>
    /// Maps raw brand strings from the remote list to the names stored in the catalogue, e.g.
    /// "Redmi" and "POCO" both become "Xiaomi". Keys are compared case-sensitively, so only these
    /// exact spellings are renamed.
    /// </summary>
    private static readonly Dictionary<string, string> BrandNameMap = new()
    {
        ["LGE"] = "LG",
        ["Redmi"] = "Xiaomi",
        ["POCO"] = "Xiaomi",
    };

    /// <summary>
    /// Raw brand strings accepted by ConvertGooglePlayFormat before renaming. The set uses the
    /// default case-sensitive comparer, so "samsung" in the remote data is dropped while "Samsung"
    /// is kept. "Redmi", "POCO" and "LGE" must stay here for BrandNameMap ever to see them.
    /// </summary>
    private static readonly HashSet<string> TargetBrands = new()
    {
        "Samsung", "Apple", "Motorola", "Xiaomi", "Redmi", "POCO", "LGE",
        "Asus", "OnePlus", "Huawei", "Honor", "Google", "Infinix", "Tecno",
        "Sony", "Nokia", "Realme", "Vivo", "Oppo", "Positivo", "Multilaser",
        "Nothing", "Lenovo",
    };

    /// <summary>
    /// Keyed by the renamed brand, so LG entries use "LG", not "LGE". A model name is kept only if
    /// it starts with one of the listed prefixes, ignoring case. The trailing space in prefixes
    /// such as "Moto " requires a word break, so "Motorola X" does not match it. Brands with no
    /// entry here, such as Apple or Lenovo, skip this filter.
    /// </summary>
    private static readonly Dictionary<string, string[]> ProductLinePrefixes = new()
    {
        ["Samsung"] = ["Galaxy"],
        ["Motorola"] = ["Moto ", "Edge ", "Razr", "One "],
        ["Xiaomi"] = ["Mi ", "MI ", "Redmi", "POCO", "Black Shark", "Civi"],
        ["LG"] = ["G ", "K ", "Q ", "V ", "Velvet", "Wing", "Stylo"],
        ["Google"] = ["Pixel"],
        ["Huawei"] = ["Mate ", "P ", "Nova", "Y "],
        ["Honor"] = ["HONOR", "Honor"],
        ["Sony"] = ["Xperia"],
        ["OnePlus"] = ["OnePlus", "Nord"],
        ["Nokia"] = ["Nokia"],
        ["Asus"] = ["ROG Phone", "Zenfone", "ZenFone"],
        ["Nothing"] = ["Nothing Phone"],
        ["Realme"] = ["realme"],
        ["Infinix"] = ["GT ", "Hot ", "Note ", "Smart ", "Zero "],
        ["Tecno"] = ["CAMON", "Camon", "Spark", "SPARK", "Phantom", "Pop ", "POP "],
        ["Vivo"] = ["V ", "Y ", "X ", "S ", "T ", "iQOO", "NEX"],
        ["Oppo"] = ["A ", "Find ", "Reno", "F "],
        ["Positivo"] = ["Twist", "Tab"],
        ["Multilaser"] = ["G ", "F ", "E "],
    };

    /// <summary>
    /// Lower-case substrings that mark a record as not a phone. They are matched against the
    /// lower-cased model name, so any name merely containing one, such as "watch" or "test", is
    /// dropped.
    /// </summary>
    private static readonly string[] SkipTerms =
        ["chromebook", "chromebase", "android tv", "bravia", "smart tv", "tv box", "tv stick",
         "watch", "buds", "test", "internal", "debug"];

    private readonly ILogger<DeviceDatabaseService> _logger;
    /// <summary>
    /// Catalogue brands in file order, each holding its model names; Load refills this list.
    /// </summary>
    private List<BrandEntry> _brands = [];
    /// <summary>
    /// Maps an 8-digit prefix string to the brand and model it identifies; filled only from the
    /// tac_prefixes object of the device file.
    /// </summary>
    private Dictionary<string, DeviceInfo> _tacPrefixes = [];
    /// <summary>
    /// Keys have the form "Brand|Model". The case-insensitive comparer lets GetSpecs find
    /// "samsung|a1" under "Samsung|A1".
    /// </summary>
    private Dictionary<string, DeviceSpecs> _specs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays empty until a device file with a "version" property is loaded; it is shown in the
    /// update and reset messages.
    /// </summary>
    private string _currentVersion = string.Empty;

    public string CurrentVersion => _currentVersion;
    /// <summary>
    /// Builds a new list in file order on each access, unlike GetBrands, which sorts.
    /// </summary>
    public IReadOnlyList<string> BrandNames => _brands.Select(b => b.Name).ToList();
    /// <summary>Quantidade de dispositivos com specs técnicas carregadas.</summary>
    public int SpecsCount => _specs.Count;

    public DeviceDatabaseService(ILogger<DeviceDatabaseService> logger)
    {
        _logger = logger;
        // Both loads run synchronously here, so constructing the service reads both JSON files
        // from disk; a failure in either is logged rather than thrown.
        Load();
        LoadSpecs();
    }

    /// <summary>Carrega a base de dispositivos do disco (AppData ou executável).</summary>
    public void Load()
    {
        // The per-user copy wins whenever it exists, even if it later fails to parse; the bundled
        // copy is not tried as a fallback.
        var path = File.Exists(UserDbPath) ? UserDbPath : LocalDbPath;
        if (!File.Exists(path))
        {
            // A missing file returns without clearing, so whatever was loaded before stays in
            // memory.
            _logger.LogWarning("Base de dispositivos não encontrada em {Path}", path);
            return;
        }

        try
        {
            var json = File.ReadAllText(path);
            // The whole text is parsed before any field is cleared, so a file that is not valid
            // JSON leaves the previous catalogue untouched.
            var root = JsonDocument.Parse(json).RootElement;

            _currentVersion = root.TryGetProperty("version", out var ver) ? ver.GetString() ?? "" : "";

            _brands.Clear();
            // A missing "brands" property leaves the catalogue empty. An entry without "name"
            // throws, and the catch below logs it, keeping the brands read so far.
            if (root.TryGetProperty("brands", out var brandsEl))
            {
                foreach (var b in brandsEl.EnumerateArray())
                {
                    var name = b.GetProperty("name").GetString() ?? "";
                    var models = new List<string>();
                    // "models" is optional per brand; a null array element is stored as an empty
                    // string.
                    if (b.TryGetProperty("models", out var modsEl))
                        foreach (var m in modsEl.EnumerateArray())
                            models.Add(m.GetString() ?? "");
                    _brands.Add(new BrandEntry { Name = name, Models = models });
                }
            }

            // Prefix keys are used exactly as written in the file, so LookupByImei finds only
            // entries whose keys are 8 plain digits.
            _tacPrefixes.Clear();
            if (root.TryGetProperty("tac_prefixes", out var tacEl))
            {
                foreach (var prop in tacEl.EnumerateObject())
                {
                    var brand = prop.Value.GetProperty("brand").GetString() ?? "";
                    var model = prop.Value.GetProperty("model").GetString() ?? "";
                    // A repeated key keeps the last value; an entry missing "brand" or "model"
                    // throws and ends the load.
                    _tacPrefixes[prop.Name] = new DeviceInfo { Brand = brand, Model = model };
                }
            }

            _logger.LogInformation("Base de dispositivos carregada: v{Version}, {Brands} marcas, {Tac} TACs",
                _currentVersion, _brands.Count, _tacPrefixes.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao carregar base de dispositivos");
        }
    }

    /// <summary>Carrega a base de specs técnicas (RAM, CPU, GPU, tela) do disco.</summary>
    private void LoadSpecs()
    {
        // Unlike Load, this clears first, so a missing or unreadable specs file leaves no specs at
        // all, and a failure midway keeps only the entries read so far.
        _specs.Clear();
        var specsPath = File.Exists(UserSpecsPath) ? UserSpecsPath : LocalSpecsPath;
        if (!File.Exists(specsPath))
        {
            _logger.LogInformation("Base de specs não encontrada em {Path}", specsPath);
            return;
        }

        try
        {
            var json = File.ReadAllText(specsPath);
            var root = JsonDocument.Parse(json).RootElement;

            // A file without a "specs" object loads nothing and logs nothing.
            if (!root.TryGetProperty("specs", out var specsEl))
                return;

            foreach (var prop in specsEl.EnumerateObject())
            {
                var val = prop.Value;
                // Each text field falls back to an empty string when it is absent or null, but a
                // non-string value such as a number makes GetString throw and ends the load. Year
                // is read only when it is a JSON number and is 0 otherwise. These field names must
                // match the keys UpdateSpecsFromRemoteAsync writes.
                _specs[prop.Name] = new DeviceSpecs
                {
                    Ram = val.TryGetProperty("ram", out var r) ? r.GetString() ?? "" : "",
                    Cpu = val.TryGetProperty("cpu", out var c) ? c.GetString() ?? "" : "",
                    Gpu = val.TryGetProperty("gpu", out var g) ? g.GetString() ?? "" : "",
                    Storage = val.TryGetProperty("storage", out var s) ? s.GetString() ?? "" : "",
                    Screen = val.TryGetProperty("screen", out var sc) ? sc.GetString() ?? "" : "",
                    Resolution = val.TryGetProperty("resolution", out var res) ? res.GetString() ?? "" : "",
                    RefreshRate = val.TryGetProperty("refresh_rate", out var rr) ? rr.GetString() ?? "" : "",
                    Battery = val.TryGetProperty("battery", out var b) ? b.GetString() ?? "" : "",
                    Charging = val.TryGetProperty("charging", out var ch) ? ch.GetString() ?? "" : "",
                    RearCamera = val.TryGetProperty("rear_cam", out var rc) ? rc.GetString() ?? "" : "",
                    FrontCamera = val.TryGetProperty("front_cam", out var fc) ? fc.GetString() ?? "" : "",
                    Os = val.TryGetProperty("os", out var os) ? os.GetString() ?? "" : "",
                    Weight = val.TryGetProperty("weight", out var w) ? w.GetString() ?? "" : "",
                    Dimensions = val.TryGetProperty("dimensions", out var d) ? d.GetString() ?? "" : "",
                    Year = val.TryGetProperty("year", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetInt32() : 0,
                    Connectivity = val.TryGetProperty("connectivity", out var conn) ? conn.GetString() ?? "" : "",
                };
            }

            _logger.LogInformation("Specs de dispositivos carregadas: {Count} modelos", _specs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao carregar specs de dispositivos");
        }
    }

    /// <summary>Busca specs técnicas de um dispositivo por marca e modelo (match parcial).</summary>
    public DeviceSpecs? GetSpecs(string brand, string model)
    {
        // Both parts are required; whitespace-only input returns null before any search.
        if (string.IsNullOrWhiteSpace(brand) || string.IsNullOrWhiteSpace(model))
            return null;

        // The exact key is tried first, and the dictionary compares it ignoring case.
        var key = $"{brand}|{model}";
        if (_specs.TryGetValue(key, out var exact))
            return exact;

        // Match parcial: mesma marca e modelo contém o termo
        foreach (var kv in _specs)
        {
            // Second pass: same brand, and the stored model contains the requested one. Given
            // "Samsung" and "A1", the key "Samsung|A15" matches. The first hit in dictionary
            // enumeration order wins, so a short model that fits several entries returns only one
            // of them.
            var parts = kv.Key.Split('|');
            if (parts.Length == 2 && parts[0].Equals(brand, StringComparison.OrdinalIgnoreCase) &&
                parts[1].Contains(model, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }

        // Match só modelo
        foreach (var kv in _specs)
        {
            // Third pass reverses the containment, so the requested model must contain the stored
            // one: a request for "A15 5G" finds "Samsung|A15". It runs only when no stored name
            // contains the requested one.
            var parts = kv.Key.Split('|');
            if (parts.Length == 2 && model.Contains(parts[1], StringComparison.OrdinalIgnoreCase) &&
                parts[0].Equals(brand, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }

        // Every pass requires the brand to match, so a correct model under another brand name
        // returns null.
        return null;
    }

    /// <summary>Busca marcas por nome parcial.</summary>
    public List<string> GetBrands(string? filter = null)
    {
        // With no filter, every brand name is returned, sorted.
        if (string.IsNullOrWhiteSpace(filter))
            return _brands.Select(b => b.Name).OrderBy(n => n).ToList();

        // The filter is a case-insensitive substring, so "son" finds "Sony".
        return _brands.Select(b => b.Name)
            .Where(n => n.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n).ToList();
    }

    /// <summary>Busca modelos de uma marca por nome parcial.</summary>
    public List<string> GetModels(string brand, string? filter = null)
    {
        // The brand match ignores case and takes the first entry with that name; an unknown brand
        // yields an empty list, not null.
        var b = _brands.FirstOrDefault(b => b.Name.Equals(brand, StringComparison.OrdinalIgnoreCase));
        if (b is null) return [];

        IEnumerable<string> models = b.Models;
        if (!string.IsNullOrWhiteSpace(filter))
            models = models.Where(m => m.Contains(filter, StringComparison.OrdinalIgnoreCase));
        // Sorted with the default string order, whatever the file order.
        return models.OrderBy(m => m).ToList();
    }

    /// <summary>Busca dispositivos em TODAS as marcas (para autocomplete global).</summary>
    public List<DeviceInfo> SearchAll(string term, int maxResults = 20)
    {
        // Blank input returns nothing rather than the whole catalogue.
        if (string.IsNullOrWhiteSpace(term) || term.Length < 1)
            return [];

        var results = new List<DeviceInfo>();
        // Each space-separated word must appear somewhere in "Brand Model", in any order and
        // ignoring case; e.g. "sam a15" matches Samsung's "A15" because both words are substrings.
        var terms = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        foreach (var brand in _brands)
        {
            foreach (var model in brand.Models)
            {
                // The brand is included so that one word can match the brand and another the
                // model.
                var full = $"{brand.Name} {model}";
                if (terms.All(t => full.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    results.Add(new DeviceInfo { Brand = brand.Name, Model = model });
                    // Stops as soon as the cap is reached, and results follow the file order of
                    // brands and models, not relevance. The check runs after adding, so a cap of
                    // zero or less still returns one match.
                    if (results.Count >= maxResults) return results;
                }
            }
        }

        return results;
    }

    /// <summary>Busca o dispositivo pelo IMEI usando o prefixo TAC (primeiros 8 dígitos).</summary>
    public DeviceInfo? LookupByImei(string imei)
    {
        if (string.IsNullOrWhiteSpace(imei))
            return null;

        // Non-digits are dropped first, so separators are tolerated: "35-123456-789012-3" becomes
        // "351234567890123".
        var digits = new string(imei.Where(char.IsDigit).ToArray());
        if (digits.Length < 8)
            return null;

        // The first 8 digits form the lookup key, "35123456" in the example above; later digits
        // are ignored.
        var prefix = digits[..8];
        if (_tacPrefixes.TryGetValue(prefix, out var info))
            return info;

        return null;
    }

    /// <summary>Atualiza a base a partir do Google Play Supported Devices (GitHub / jsdelivr CDN).
    /// Baixa devices.json completo, converte e salva em AppData, depois recarrega.</summary>
    public async Task<(bool Success, string Message)> UpdateFromRemoteAsync()
    {
        // Setting PELRALIO_DEVICES_URL (environment) replaces this address.
        var url = Environment.GetEnvironmentVariable("PELRALIO_DEVICES_URL") is { Length: > 0 } u ? u : "https://cdn.jsdelivr.net/gh/bsthen/device-models/devices.json";
        try
        {
            _logger.LogInformation("Baixando base de dispositivos de {Url}", url);
            // One client with a 30-second timeout serves this download and every spec file fetched
            // later in UpdateSpecsFromRemoteAsync; a timeout surfaces as the TaskCanceledException
            // caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // The whole list is read into memory as one string before parsing.
            var json = await http.GetStringAsync(url);

            // Converte o formato do Google Play (Android) pro formato PelraLio
            var googleRoot = JsonDocument.Parse(json).RootElement;
            // The remote list carries no IMEI prefixes, so only brands and models come from it;
            // the model count returned is not used here.
            var (brands, modelCount) = ConvertGooglePlayFormat(googleRoot);

            // Nothing is written when the conversion kept no brand, so an unusable download leaves
            // the files on disk unchanged.
            if (brands.Count == 0)
            {
                return (false, "Falha ao processar dados remotos — nenhuma marca encontrada.");
            }

            // Gera versão baseada na data atual
            var newVersion = DateTime.UtcNow.ToString("yyyy.MM.dd");

            // Constrói JSON no formato PelraLio
            var output = JsonSerializer.Serialize(new
            {
                version = newVersion,
                source = "Google Play Supported Devices (bsthen/device-models)",
                brands = brands.Select(b => new
                {
                    name = b.Name,
                    models = b.Models
                }).ToList(),
                tac_prefixes = _tacPrefixes.ToDictionary(kv => kv.Key, kv => new
                {
                    brand = kv.Value.Brand,
                    model = kv.Value.Model,
                })
            }, new JsonSerializerOptions { WriteIndented = true });

            // Salva em AppData
            var dir = Path.GetDirectoryName(UserDbPath)!;
            // The application-data subfolder may not exist before the first update.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Overwrites the per-user device file. The content built above copies the IMEI
            // prefixes now in memory into tac_prefixes because the remote list has none; without
            // that, the reload below would empty LookupByImei.
            await File.WriteAllTextAsync(UserDbPath, output);

            // Recarrega
            var oldVersion = _currentVersion;
            // The old version is captured first because Load overwrites _currentVersion with the
            // new one.
            Load();

            // Também atualiza specs técnicas (GSMArena via PhoneSpecsAPI)
            await UpdateSpecsFromRemoteAsync(http, dir);

            // This point is reached even when the spec download failed, since
            // UpdateSpecsFromRemoteAsync logs and swallows its errors; the message then reports
            // whatever specs count is loaded.
            var modelTotal = brands.Sum(b => b.Models.Count);
            // The model total comes from the converted brands, while the brand count comes from
            // the reloaded catalogue.
            return (true, $"Atualizado! v{oldVersion} → v{newVersion} ({_brands.Count} marcas, {modelTotal} modelos, {_specs.Count} specs).");
        }
        catch (HttpRequestException ex)
        {
            // Network errors get a connection message; other failures, such as file write errors,
            // fall to the last handler, which returns the exception text.
            _logger.LogWarning(ex, "Falha de conexão ao baixar base de dispositivos");
            return (false, "Não foi possível conectar ao servidor. Verifique sua conexão.");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout this way, so this case is caught before the general
            // one.
            return (false, "Tempo limite excedido ao baixar a base de dispositivos.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao atualizar base de dispositivos");
            return (false, $"Erro: {ex.Message}");
        }
    }

    /// <summary>Baixa specs técnicas (GSMArena via PhoneSpecsAPI) e salva em AppData.</summary>
    private async Task UpdateSpecsFromRemoteAsync(HttpClient http, string outputDir)
    {
        try
        {
            // Keys are "brand|model" as written in the remote file, the same shape GetSpecs
            // searches. Values stay loose so that absent fields are simply not written.
            var allSpecs = new Dictionary<string, Dictionary<string, object?>>();

            // Brands are fetched one after another, and the inner try makes a failed or malformed
            // brand file skip only that brand.
            foreach (var brand in SpecsBrands)
            {
                // The brand names in SpecsBrands are used as-is in the file name, so they must
                // match the remote file naming.
                // Setting PELRALIO_DEVICE_SPECS_URL (environment) replaces the folder of these files.
                var folder = Environment.GetEnvironmentVariable("PELRALIO_DEVICE_SPECS_URL") is { Length: > 0 } f ? f : "https://raw.githubusercontent.com/AnarDevStudio/PhoneSpecsAPI/master/data";
                // The environment variable is read again for each brand, and the file name uses
                // the lower-case brand as is, e.g. "samsung_data.json".
                var url = $"{folder}/{brand}_data.json";
                try
                {
                    var json = await http.GetStringAsync(url);
                    var root = JsonDocument.Parse(json).RootElement;

                    // A file without a "phones" array contributes nothing.
                    if (!root.TryGetProperty("phones", out var phones))
                        continue;

                    foreach (var phone in phones.EnumerateArray())
                    {
                        var modelBrand = phone.TryGetProperty("brand", out var bEl) ? bEl.GetString() ?? "" : "";
                        var modelName = phone.TryGetProperty("model", out var mEl) ? mEl.GetString() ?? "" : "";
                        // Entries missing either brand or model are skipped, since no key could be
                        // built.
                        if (string.IsNullOrEmpty(modelBrand) || string.IsNullOrEmpty(modelName))
                            continue;

                        // An absent section becomes a default JsonElement of kind Undefined;
                        // AddStringProp and the Object checks below then skip it instead of
                        // throwing.
                        var hw = phone.TryGetProperty("hardware", out var hwEl) ? hwEl : default;
                        var cam = phone.TryGetProperty("camera", out var camEl) ? camEl : default;
                        var phys = phone.TryGetProperty("physical", out var physEl) ? physEl : default;
                        var sw = phone.TryGetProperty("software", out var swEl) ? swEl : default;

                        // Only keys with usable values are added, so the written JSON omits
                        // missing fields and LoadSpecs later fills them with empty strings.
                        var spec = new Dictionary<string, object?>();

                        AddStringProp(spec, "ram", hw, "ram");
                        AddStringProp(spec, "cpu", hw, "cpu");
                        AddStringProp(spec, "gpu", hw, "gpu");

                        // Storage is a list joined into one string, e.g. ["64GB", "128GB"] becomes
                        // "64GB, 128GB".
                        if (hw.ValueKind == JsonValueKind.Object &&
                            hw.TryGetProperty("storage", out var stor) && stor.ValueKind == JsonValueKind.Array)
                            spec["storage"] = string.Join(", ", stor.EnumerateArray().Select(x => x.GetString() ?? ""));

                        // Screen size, resolution and refresh rate sit in a nested object and are
                        // mapped to the flat keys LoadSpecs reads.
                        if (hw.ValueKind == JsonValueKind.Object &&
                            hw.TryGetProperty("screen", out var scr) && scr.ValueKind == JsonValueKind.Object)
                        {
                            AddStringProp(spec, "screen", scr, "size");
                            AddStringProp(spec, "resolution", scr, "resolution");
                            AddStringProp(spec, "refresh_rate", scr, "refresh_rate");
                        }

                        if (hw.ValueKind == JsonValueKind.Object &&
                            hw.TryGetProperty("battery", out var bat) && bat.ValueKind == JsonValueKind.Object)
                        {
                            AddStringProp(spec, "battery", bat, "capacity");
                            // fast_charging is stored through ToString, so a non-string value is
                            // kept as its text instead of being skipped.
                            if (bat.TryGetProperty("fast_charging", out var fc))
                                spec["charging"] = fc.ToString();
                        }

                        // Only the "main" entry of each camera side is kept.
                        if (cam.ValueKind == JsonValueKind.Object)
                        {
                            if (cam.TryGetProperty("rear", out var rear) && rear.ValueKind == JsonValueKind.Object)
                                AddStringProp(spec, "rear_cam", rear, "main");
                            if (cam.TryGetProperty("front", out var front) && front.ValueKind == JsonValueKind.Object)
                                AddStringProp(spec, "front_cam", front, "main");
                        }

                        // The software and physical sections can be Undefined here; AddStringProp
                        // returns early for those.
                        AddStringProp(spec, "os", sw, "OS");
                        AddStringProp(spec, "weight", phys, "weight");
                        AddStringProp(spec, "dimensions", phys, "dimensions");

                        // The year stays a number because LoadSpecs accepts only a JSON number for
                        // it.
                        if (phone.TryGetProperty("release_year", out var yearEl) && yearEl.ValueKind == JsonValueKind.Number)
                            spec["year"] = yearEl.GetInt32();

                        if (phone.TryGetProperty("connectivity", out var connEl) && connEl.ValueKind == JsonValueKind.Array)
                            spec["connectivity"] = string.Join(", ", connEl.EnumerateArray().Select(x => x.GetString() ?? ""));

                        // A later phone with the same brand and model, even from another brand
                        // file, replaces the earlier one.
                        allSpecs[$"{modelBrand}|{modelName}"] = spec;
                    }
                }
                catch (Exception ex)
                {
                    // Logged as a warning so the remaining brands still download.
                    _logger.LogWarning(ex, "Falha ao baixar specs de {Brand}", brand);
                }
            }

            // The file is replaced only when at least one phone was gathered; otherwise the
            // current specs stay on disk and in memory.
            if (allSpecs.Count > 0)
            {
                var specsOutput = JsonSerializer.Serialize(
                    new
                    {
                        version = DateTime.UtcNow.ToString("yyyy.MM.dd"),
                        specs = allSpecs
                    },
                    new JsonSerializerOptions { WriteIndented = false });

                // Written to UserSpecsPath, which LoadSpecs, called right after, prefers over the
                // bundled copy.
                await File.WriteAllTextAsync(UserSpecsPath, specsOutput);
                LoadSpecs();
                _logger.LogInformation("Specs atualizadas: {Count} dispositivos", _specs.Count);
            }
        }
        catch (Exception ex)
        {
            // Errors here are logged and swallowed so that the device-list update still reports
            // success.
            _logger.LogWarning(ex, "Erro ao atualizar specs remotas");
        }
    }

    private static void AddStringProp(Dictionary<string, object?> spec, string key, JsonElement parent, string propName)
    {
        // Copies a non-empty string property into the map under a new key. A parent that is not an
        // object, such as the default element for a missing section, or a value that is not a
        // string, adds nothing.
        if (parent.ValueKind != JsonValueKind.Object)
            return;
        if (parent.TryGetProperty(propName, out var el) && el.ValueKind == JsonValueKind.String)
        {
            var val = el.GetString();
            if (!string.IsNullOrEmpty(val))
                spec[key] = val;
        }
    }

    /// <summary>Converte o formato do Google Play (supported_devices + brand + name) para o formato interno (brand + models + tac_prefixes).</summary>
    private static (List<BrandEntry> brands, int totalModels) ConvertGooglePlayFormat(JsonElement root)
    {
        // Agrupa por marca: coleta TODOS os name limpos por marca
        var brandGroups = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Each top-level property is one device record; the property name itself is not used.
        foreach (var prop in root.EnumerateObject())
        {
            // Records without brand or name are skipped; a non-string brand or name throws from
            // GetString, and the update's general handler then returns an error message.
            if (!prop.Value.TryGetProperty("brand", out var brandEl)) continue;
            if (!prop.Value.TryGetProperty("name", out var nameEl)) continue;
            var rawBrand = brandEl.GetString() ?? "";
            var name = nameEl.GetString() ?? "";

            // Filtra só marcas alvo
            if (!TargetBrands.Contains(rawBrand))
                continue;

            // Names shorter than 4 characters, such as "A1", are dropped.
            if (string.IsNullOrWhiteSpace(name) || name.Length < 4)
                continue;

            // Normaliza nome da marca
            var brandKey = BrandNameMap.TryGetValue(rawBrand, out var normalized) ? normalized : rawBrand;

            // Filtra entradas que não são celulares
            var lower = name.ToLowerInvariant();
            // Skip terms are tested on the lower-cased name, so the check ignores case.
            if (SkipTerms.Any(t => lower.Contains(t)))
                continue;

            // Mantém só variantes da linha de produto principal
            if (ProductLinePrefixes.TryGetValue(brandKey, out var prefixes) &&
                !prefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                continue;

            // By this point the name has passed the product-line check: a Redmi record named
            // "Redmi X" passes under Xiaomi's "Redmi" prefix, while one named "X" is dropped.
            // Groups ignore case, so renamed brands merge here, and each SortedSet drops names
            // that differ only in case, keeping the first one seen.
            if (!brandGroups.ContainsKey(brandKey))
                brandGroups[brandKey] = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            brandGroups[brandKey].Add(name);
        }

        // Converte para estrutura interna, limita a 120 modelos por marca
        var brands = brandGroups
            .Where(kv => kv.Value.Count >= 3) // no mínimo 3 modelos
            .OrderBy(kv => kv.Key)
            .Select(kv => new BrandEntry
            {
                Name = kv.Key,
                Models = kv.Value.Take(120).ToList()
            })
            .ToList();

        // TAC prefixes não estão disponíveis na API do Google Play
        // O lookup por TAC só funcionará com a base embutida ou updates manuais

        var totalModels = brands.Sum(b => b.Models.Count);
        // Brands with fewer than 3 kept models are dropped, the rest are sorted by name, and each
        // brand keeps at most its first 120 models in alphabetical order.
        return (brands, totalModels);
    }

    /// <summary>Reseta para a base embutida, apagando a base do AppData.</summary>
    public (bool Success, string Message) ResetToEmbedded()
    {
        try
        {
            // Both per-user files are deleted before reloading, so Load and LoadSpecs fall back to
            // the bundled copies.
            if (File.Exists(UserDbPath))
                File.Delete(UserDbPath);

            if (File.Exists(UserSpecsPath))
                File.Delete(UserSpecsPath);

            // If the bundled device file is missing, Load keeps the catalogue already in memory,
            // while LoadSpecs empties the specs when its bundled file is missing.
            Load();
            LoadSpecs();
            return (true, $"Base restaurada para versão embarcada (v{_currentVersion}, {_brands.Count} marcas, {_specs.Count} specs).");
        }
        catch (Exception ex)
        {
            // A delete or reload error is reported back, and files already deleted stay deleted.
            _logger.LogError(ex, "Erro ao restaurar base de dispositivos");
            return (false, $"Erro: {ex.Message}");
        }
    }

    /// <summary>
    /// One catalogue brand with its model names, in the order they were read or converted.
    /// </summary>
    private class BrandEntry
    {
        public string Name { get; init; } = string.Empty;
        public List<string> Models { get; init; } = [];
    }
}
