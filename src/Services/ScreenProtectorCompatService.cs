/*
 * Keeps groups of phone models that share a screen protector in memory and persists them as a JSON
 * file under the user's local application data folder. The constructor builds the file path and
 * loads the file. A missing, unreadable or empty file is replaced by a built-in seed list, which
 * is written straight back to disk. Lookups normalize the query and each stored model name the
 * same way and then match by substring. Add, remove and a successful update change the in-memory
 * list and then rewrite the whole file. Load and save errors are logged as warnings instead of
 * being thrown.
 */
namespace PelraLio.Services;

public sealed class ScreenProtectorCompatService
{
    private readonly string _filePath;
    /// <summary>
    /// Starts as an empty database so the field is never null. Load or SeedDefaults replaces the
    /// whole object, and every later read goes through this field.
    /// </summary>
    private ScreenProtectorDb _db = new();

    public ScreenProtectorCompatService()
    {
        var folder = System.IO.Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData),
            "PelraLio");
        // Creates the folder if it is missing and does nothing if it exists. Without it, the first
        // write of the JSON file would fail.
        System.IO.Directory.CreateDirectory(folder);
        _filePath = System.IO.Path.Combine(folder, "screen_protector_compat.json");
        // Must run after _filePath is assigned, because SeedDefaults calls Save, which writes to
        // that path.
        Load();
    }

    public IReadOnlyList<ScreenProtectorGroup> AllGroups => _db.Groups;

    public List<ScreenProtectorGroup> FindCompatible(string model)
    {
        // Blank input returns no groups. Search returns every group for the same input, and that
        // is the only difference between the two methods.
        if (string.IsNullOrWhiteSpace(model)) return [];
        var term = Normalize(model);
        // A match needs only the normalized query to occur inside the normalized model name. For
        // example, "Apple iPhone 13" becomes "IPHONE 13", which matches "iPhone 13", "iPhone 13
        // Pro", "iPhone 13 Pro Max" and "iPhone 13 Mini", so their groups are returned in stored
        // order.
        return [.. _db.Groups.Where(g => g.Models.Any(m => Normalize(m).Contains(term)))];
    }

    public List<ScreenProtectorGroup> Search(string query)
    {
        // Returns a new list, so the caller can change the result without touching the stored
        // groups.
        if (string.IsNullOrWhiteSpace(query)) return [.. _db.Groups];
        var term = Normalize(query);
        return [.. _db.Groups.Where(g => g.Models.Any(m => Normalize(m).Contains(term)))];
    }

    public void AddGroup(ScreenProtectorGroup group)
    {
        // Codes are not checked for duplicates. RemoveGroup deletes every group with a matching
        // code, while UpdateGroup changes only the first one.
        _db.Groups.Add(group);
        Save();
    }

    public void RemoveGroup(string code)
    {
        // Uses ordinal, case-sensitive code comparison. An unknown code removes nothing, but the
        // file is still rewritten and its date updated.
        _db.Groups.RemoveAll(g => g.Code == code);
        Save();
    }

    public void UpdateGroup(string code, List<string> models)
    {
        var group = _db.Groups.FirstOrDefault(x => x.Code == code);
        // Stores the caller's list object itself, so later changes the caller makes to that list
        // show up in the group. An unknown code changes nothing and does not save.
        if (group is not null) { group.Models = models; Save(); }
    }

    public int GroupCount => _db.Groups.Count;
    /// <summary>
    /// Counts raw names without normalizing them, ignoring case only. "Galaxy A20" appears in
    /// several seed groups but counts once, while "Galaxy A20" and "A20" would count as two.
    /// </summary>
    public int ModelCount => _db.Groups.SelectMany(g => g.Models)
        .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    private void Load()
    {
        try
        {
            // On first run there is no file, so the seed list is built and saved.
            if (!System.IO.File.Exists(_filePath)) { SeedDefaults(); return; }
            var json = System.IO.File.ReadAllText(_filePath);
            // A file containing the JSON literal null deserializes to null and is replaced by an
            // empty database, which the next check then seeds.
            _db = System.Text.Json.JsonSerializer.Deserialize<ScreenProtectorDb>(json, JsonOpts)
                  ?? new ScreenProtectorDb();
            // An empty saved list is reseeded. Removing every group and restarting therefore
            // brings the defaults back.
            if (_db.Groups.Count == 0) SeedDefaults();
        }
        catch (Exception ex)
        {
            // Read or parse errors fall back to the seed list. Its Save overwrites the unreadable
            // file, so that content is lost.
            Serilog.Log.Warning(ex, "Erro ao carregar base de películas compatíveis, recriando");
            SeedDefaults();
        }
    }

    public void Save()
    {
        try
        {
            // Stamps local time as year-month-day before serializing, so the written file records
            // the day of its last save.
            _db.UpdatedAt = System.DateTime.Now.ToString("yyyy-MM-dd");
            // Overwrites the file with the complete database on every call; nothing is appended or
            // merged.
            System.IO.File.WriteAllText(_filePath,
                System.Text.Json.JsonSerializer.Serialize(_db, JsonOpts));
        }
        catch (Exception ex)
        {
            // Errors are swallowed, so the in-memory change stays in effect for this session even
            // though the file was not updated.
            Serilog.Log.Warning(ex, "Erro ao salvar base de películas compatíveis");
        }
    }

    /// <summary>
    /// Trims and upper-cases first so that the uppercase prefixes match, then removes each prefix
    /// wherever it occurs in the string. "Samsung Galaxy A52" becomes "SAMSUNG GALAXY A52", then
    /// "SAMSUNG A52", then "A52". "Xiaomi Redmi Note 10" becomes "NOTE 10", which also matches
    /// "Redmi Note 10S" and "Redmi Note 10 Pro". Spaces inside the name are not collapsed.
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToUpperInvariant()
        .Replace("GALAXY ", "").Replace("SAMSUNG ", "")
        .Replace("MOTOROLA ", "").Replace("MOTO ", "")
        .Replace("XIAOMI ", "").Replace("REDMI ", "")
        .Replace("APPLE ", "").Replace("POCO ", "");

    private void SeedDefaults()
    {
        // Replaces the whole database rather than adding to it. Any groups loaded earlier are
        // discarded.
        _db = new ScreenProtectorDb
        {
            Version = "1.0",
            UpdatedAt = System.DateTime.Now.ToString("yyyy-MM-dd"),
            Groups = GetSeedGroups()
        };
        // Writes the seed immediately so that the next start reads the file instead of seeding
        // again. If the write fails, the next start seeds again.
        Save();
        Serilog.Log.Information("Base de películas compatíveis criada com {Count} grupos",
            _db.Groups.Count);
    }

    /// <summary>
    /// Builds the default groups in list order. A model can appear in several groups, for example
    /// "Galaxy A20" or "Moto G40 Fusion", so one lookup can return more than one group.
    /// </summary>
    private static List<ScreenProtectorGroup> GetSeedGroups()
    {
        // Counter captured by the local function C. It starts at zero so the first call returns 1.
        var code = 0;
        // Pre-increments and pads to three digits. The collection expression evaluates its
        // elements in order, so the first group gets "P001", the second "P002", and so on; past
        // 999 the code grows to four digits.
        string C() => $"P{++code:D3}";
        return
        [
            // ── Samsung Galaxy A Series ──────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A03","Galaxy A03S","Galaxy A03 Core","Galaxy A12","Galaxy A13","Galaxy M12","Galaxy A02","Galaxy A02S","Galaxy A04","Galaxy A23"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A20","Galaxy A30","Galaxy A50","Galaxy A30S","Galaxy A50S","Galaxy M30","Moto G8 Plus","Moto G8 Play","Moto One Zoom","Moto One Macro","Redmi Note 7","Redmi Note 8","LG K22"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A21S","Galaxy A71","Galaxy A80","Galaxy A51","LG K51S","LG K61","Moto G41","Moto G52","Moto G62","Xiaomi Mi 11 Lite","Realme 7 Pro","Redmi Note 10S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A10","Galaxy A10S","Moto G8 Play","Moto G8 Plus","Moto G7 Plus","LG K40S","Redmi 8A"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A52","Galaxy A53","Galaxy M52","Moto One Fusion Plus","Xiaomi Redmi Note 13 Pro Plus"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A54","Galaxy S22+"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A11","Moto G32","Moto G73","Moto G71S","Redmi Note 11","Redmi Note 11S","Poco M3 5G","Poco M4 Pro 4G"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A22","Galaxy A32","Galaxy A33","Poco M2"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy S22","Galaxy S23"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy S23 Ultra","Galaxy S22 Ultra"] },
            // ── Samsung Galaxy S Series ───────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy S9 Plus","Galaxy S8 Plus","Galaxy S20"] },
            // ── Samsung Galaxy J Series ───────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy J7 Prime","Galaxy J4","Galaxy J7 Pro"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy J5 Pro","Galaxy A5 2017"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy J2 Prime","Galaxy J3 2016","Galaxy J5","Galaxy A5 2015"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy J4 Plus","Galaxy J4 Core","Galaxy J6 Plus","Galaxy J8","Galaxy A6 Plus","Galaxy A8"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy J6 2018","Galaxy A8 2018","Zenfone Live L1"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy J7 2016","Galaxy J7 Metal","Galaxy On7","Galaxy A7"] },
            // ── Galaxy M Series ───────────────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy M53","Galaxy M52","Galaxy M62","Redmi Note 13","Redmi Note 14","Moto G04","Poco M4 Pro 5G"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy M22","Galaxy A20"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy Note 10","LG K51S","Galaxy A80","Galaxy A21S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Galaxy A01","Xiaomi Mi 9 SE","Mi Play"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G6 Play","Moto E5","LG K12 Plus"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G30","Moto G10","Moto G20","Moto G50","Moto E20","Moto E13","Moto E7","Moto One Fusion","Realme C25","Realme C11","Galaxy A23","Redmi 9A","Poco M5"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G60S","Moto G200","Moto G100","Motorola Edge S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G7 Play","iPhone X","iPhone 11 Pro","Galaxy A01 Core","LG K8 Plus"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G9 Plus","Moto G40 Fusion"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto One","LG K9","LG K8 Plus","Poco F1","Mi 8 Lite","Zenfone 5","Moto E6 Play"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto One Action","Huawei P40 Power","Moto One Vision"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto E4 Play","Redmi 5"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto E32","Moto G22","Moto G62","Moto G32","LG K52","LG K62","Poco F3","Moto E32S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G5 Plus","Redmi Note 3"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Moto G8","Moto G8 Power","Galaxy A11","Moto One Hyper","Redmi Note 9","Redmi Note 9S","Redmi Note 10 Lite"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Redmi Note 10S","Redmi Note 10","Redmi Note 11","Redmi Note 11S","Redmi Note 10 Lite","Redmi Note 10 4G","Redmi 10","Poco M5S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Xiaomi Mi 11 Lite","Galaxy A52","Moto G52","Galaxy A53","Poco M3 Pro","Moto G8 Power","Moto G82","Realme 7 Pro","Redmi Note 10 Pro"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Redmi Note 7","Redmi Note 7S","Redmi Note 8","Galaxy A20","Galaxy A30","Galaxy A50","Galaxy A50S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Redmi 9T","Poco M3","Moto One Zoom","Redmi Note 9 4G","Redmi 9"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Redmi 9A","Redmi 9C","Redmi 9I","Galaxy A12","Galaxy A20S","Galaxy A23","LG K50S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Redmi Note 14 Pro","Poco X7"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Poco C40","Redmi 10C","Redmi 12C","Redmi 10 Power"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Xiaomi Mi A1","LG K10 Power","Redmi Note 5A Prime"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Xiaomi Mi Go","Galaxy J2 Core"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Poco X4 Pro","Redmi Note 13","Poco X3","Redmi Note 9S","Redmi Note 9 Pro"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Poco C71","Redmi A5","Redmi A4","Redmi 14R","Infinix Hot Play"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Redmi 5","Galaxy A8 2018"] },
            // ── Apple iPhone ──────────────────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 13","iPhone 13 Pro","iPhone 14","iPhone 16e"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 14 Pro","iPhone 15","iPhone 16"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 13 Pro Max","iPhone 14 Plus","iPhone 15 Plus"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 15 Pro","iPhone 15 Pro Max"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 16 Pro","iPhone 16 Pro Max"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 13 Mini","iPhone 12 Mini"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 11 Pro Max","iPhone XS Max"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 6","iPhone 6S","iPhone 7","iPhone 8"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 5","iPhone 5S","iPhone SE 2016"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone X","iPhone XS","iPhone 11 Pro"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone XR","iPhone 11"] },
            new ScreenProtectorGroup { Code = C(), Models = ["iPhone 12","iPhone 12 Pro"] },
            // ── LG ───────────────────────────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["LG K12","LG K12 Plus","Galaxy A6"] },
            new ScreenProtectorGroup { Code = C(), Models = ["LG K62","Galaxy A80","Galaxy A21S","Xiaomi Mi 11i","Moto G22","Moto E32"] },
            new ScreenProtectorGroup { Code = C(), Models = ["LG Q60","Moto One Zoom","LG K50","LG X6","LG K12 Prime","Galaxy A20"] },
            new ScreenProtectorGroup { Code = C(), Models = ["LG Q6","LG Q6 Plus","LG K7 Plus","iPhone X"] },
            // ── Realme ────────────────────────────────────────────────────
            new ScreenProtectorGroup { Code = C(), Models = ["Realme C11","Galaxy A03S","Galaxy A33","Galaxy A32","Galaxy A12","Realme C25"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Realme C33","Galaxy A02","Galaxy A02S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Realme GT Master","Realme 9","Realme 10"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Realme C21Y","Galaxy A02","Galaxy A03","Galaxy A04","Galaxy M33","Moto E22","Poco M5","Poco M4","Realme C35","Galaxy A32 5G"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Realme Narzo 30 Pro","Realme 7","Realme 7 5G","Realme 7 Pro"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Infinix Hot 11S","Moto G40 Fusion","Moto G60S"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Nokia C20","Moto G60","Moto G100","Moto G40 Fusion"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Poco M6 5G","Poco C65","Galaxy A05","Galaxy A05S","Galaxy A06","Realme Note 50","Realme C51","Redmi A3","Realme C63","Realme C61"] },
            new ScreenProtectorGroup { Code = C(), Models = ["Infinix Hot 50i","Redmi Note 12","Poco X5","Moto G04","Moto G15","Moto G35","Moto E40","Poco M4 Pro 5G"] },
        ];
    }

    /// <summary>
    /// The same options are used for reading and writing. Property names are camel-cased in the
    /// file, and because matching is case-sensitive by default, keys written in another casing
    /// would not bind when loading. Indentation only affects how readable the file is.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
