// Replaces the download hosts PelraLio calls from Configurações: the update site of
// AppUpdateService (https://phone-repair-app.example/downloads/latest.json and PelraLio-Setup.exe;
// PELRALIO_UPDATE_MANIFEST_URL and PELRALIO_UPDATE_INSTALLER_URL point them here) and the device
// data of DeviceDatabaseService (https://cdn.jsdelivr.net/gh/bsthen/device-models/devices.json and
// https://raw.githubusercontent.com/AnarDevStudio/PhoneSpecsAPI/master/data/{brand}_data.json;
// PELRALIO_DEVICES_URL and PELRALIO_DEVICE_SPECS_URL). The files are small and fixed, in the shapes
// the program reads; the installer is a text file that installs nothing.
namespace PelraLio.StandIns;

public static class DownloadStandIn
{
    public const string ManifestPath = "/downloads/latest.json";
    public const string InstallerPath = "/downloads/PelraLio-Setup.exe";
    public const string DevicesPath = "/device-models/devices.json";
    public const string SpecsFolder = "/phone-specs";
    /// <summary>Newer than any version the program carries, so a check always finds an update.</summary>
    public const string DesktopVersion = "99.0.0";

    // Google Play's supported-devices list: one entry per device code with its brand and name.
    private static readonly object Devices = new Dictionary<string, object>
    {
        ["SM-A356E"] = new { brand = "Samsung", name = "Galaxy A35 5G" },
        ["SM-S921B"] = new { brand = "Samsung", name = "Galaxy S24" },
        ["SM-M556B"] = new { brand = "Samsung", name = "Galaxy M55 5G" },
        ["A063"] = new { brand = "Nothing", name = "Nothing Phone (1)" },
        ["A065"] = new { brand = "Nothing", name = "Nothing Phone (2)" },
        ["A142"] = new { brand = "Nothing", name = "Nothing Phone (2a)" },
        ["XT2343"] = new { brand = "Motorola", name = "Moto G84" },
        ["T1"] = new { brand = "Acme", name = "Acme Test Board" },
    };

    // PhoneSpecsAPI: one file per brand with a "phones" list; brands not here answer 404.
    private static readonly Dictionary<string, object> Specs = new()
    {
        ["samsung"] = new
        {
            phones = new[]
            {
                new
                {
                    brand = "Samsung", model = "Galaxy S24", release_year = 2024,
                    hardware = new
                    {
                        ram = "8 GB", cpu = "Exynos 2400", gpu = "Xclipse 940", storage = new[] { "128 GB", "256 GB" },
                        screen = new { size = "6.2 polegadas", resolution = "1080 x 2340", refresh_rate = "120 Hz" },
                        battery = new { capacity = "4000 mAh", fast_charging = "25 W" },
                    },
                    camera = new { rear = new { main = "50 MP" }, front = new { main = "12 MP" } },
                    software = new { OS = "Android 14" },
                    physical = new { weight = "167 g", dimensions = "147 x 70.6 x 7.6 mm" },
                    connectivity = new[] { "5G", "Wi-Fi 6E", "NFC" },
                },
                new
                {
                    brand = "Samsung", model = "Galaxy A35 5G", release_year = 2024,
                    hardware = new
                    {
                        ram = "6 GB", cpu = "Exynos 1380", gpu = "Mali-G68", storage = new[] { "128 GB" },
                        screen = new { size = "6.6 polegadas", resolution = "1080 x 2340", refresh_rate = "120 Hz" },
                        battery = new { capacity = "5000 mAh", fast_charging = "25 W" },
                    },
                    camera = new { rear = new { main = "50 MP" }, front = new { main = "13 MP" } },
                    software = new { OS = "Android 14" },
                    physical = new { weight = "209 g", dimensions = "161.7 x 78 x 8.2 mm" },
                    connectivity = new[] { "5G", "NFC" },
                },
            },
        },
        ["apple"] = new
        {
            phones = new[]
            {
                new
                {
                    brand = "Apple", model = "iPhone 15", release_year = 2023,
                    hardware = new
                    {
                        ram = "6 GB", cpu = "A16 Bionic", gpu = "Apple GPU", storage = new[] { "128 GB", "256 GB", "512 GB" },
                        screen = new { size = "6.1 polegadas", resolution = "1179 x 2556", refresh_rate = "60 Hz" },
                        battery = new { capacity = "3349 mAh", fast_charging = "20 W" },
                    },
                    camera = new { rear = new { main = "48 MP" }, front = new { main = "12 MP" } },
                    software = new { OS = "iOS 17" },
                    physical = new { weight = "171 g", dimensions = "147.6 x 71.6 x 7.8 mm" },
                    connectivity = new[] { "5G", "NFC", "USB-C" },
                },
            },
        },
    };

    // Names as written above ("OS", "release_year"): the web default would turn "OS" into "os".
    private static readonly System.Text.Json.JsonSerializerOptions AsWritten = new();

    public static void Map(WebApplication app)
    {
        app.MapGet(ManifestPath, () => Results.Json(new { desktopVersion = DesktopVersion }));
        app.MapGet(InstallerPath, () => Results.File(
            "Instalador de teste do PelraLio: não instala nada.\n"u8.ToArray(), "application/octet-stream", "PelraLio-Setup.exe"));
        app.MapGet(DevicesPath, () => Results.Json(Devices));
        app.MapGet(SpecsFolder + "/{file}", (string file) =>
            file.EndsWith("_data.json", StringComparison.Ordinal) && Specs.TryGetValue(file[..^"_data.json".Length], out var specs)
                ? Results.Json(specs, AsWritten)
                : Results.NotFound());
    }
}
