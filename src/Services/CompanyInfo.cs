namespace PelraLio.Services;

/// <summary>Shop details printed on the documents.</summary>
public static class CompanyInfo
{
    /// <summary>
    /// The tracking server's address as saved in Configurações (<see cref="ServerConfig.ServerUrl"/>),
    /// without a trailing slash, so "{url}/os/{token}" is the order's public page. Null when none
    /// is saved, which leaves the QR code off the PDFs.
    /// </summary>
    public static string? TrackingServerUrl
    {
        get
        {
            var url = ServerConfigStore.Load().ServerUrl.Trim().TrimEnd('/');
            return url.Length == 0 ? null : url;
        }
    }
}
