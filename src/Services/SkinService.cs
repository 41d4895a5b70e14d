/*
 * Checks that a skin image from a local file or a web address is 64 pixels wide and 64 or 32 tall,
 * writes it with a JSON metadata record into a folder under the user profile, stores a per-account
 * copy and raises SkinChanged. For hosted accounts with a stored token it then tries a server
 * upload. ApplyAsync returns true only when that upload succeeds; the local writes happen either
 * way.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Security;
using Launcher.Core.Skins;

namespace Launcher.App.Services;

public sealed class SkinService : ISkinService
{
    /// <summary>
    /// One shared client for every download; a call that takes longer than 15 seconds throws out of
    /// ApplyAsync before any file is written.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// camelCase naming makes skin.json keys like accountId and updatedAt.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
 
    private readonly IPellaTiaApiClient _api;
    private readonly ITokenStore _tokens;
    /// <summary>
    /// Captured when the service is constructed: on a UI thread, events are posted back there; with
    /// no context (null), handlers run inline on whatever thread finished the work.
    /// </summary>
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
 
    public SkinService(IPellaTiaApiClient api, ITokenStore tokens)
    {
        _api = api;
        _tokens = tokens;
    }
 
    public event EventHandler? SkinChanged;
 
    public async Task<bool> ApplyAsync(Account account, string fileOrUrl, string variant = "classic")
    {
        // The match is case-sensitive, so "Slim" or an empty string becomes "classic".
        if (variant is not ("classic" or "slim")) variant = "classic";
 
        // Any string that isn't an existing file counts as a URL, so a mistyped local path goes to
        // the HTTP client.
        var isUrl = !File.Exists(fileOrUrl);
        var bytes = isUrl
            ? await _http.GetByteArrayAsync(fileOrUrl).ConfigureAwait(false)
            : await File.ReadAllBytesAsync(fileOrUrl).ConfigureAwait(false);
 
        using (var ms = new MemoryStream(bytes))
        {
            // OnLoad decodes the whole image before the stream is disposed; bytes that aren't a
            // decodable image throw here. A 128x128 image fails the size check below.
            var frame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (frame.PixelWidth != 64 || (frame.PixelHeight != 64 && frame.PixelHeight != 32))
            {
                throw new InvalidOperationException(
                    "That isn't a valid Minecraft skin — expected a 64×64 (or 64×32) PNG.");
            }
        }
 
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pellatia");
        Directory.CreateDirectory(dir);
        // Each call overwrites the previous skin.png and skin.json.
        await File.WriteAllBytesAsync(Path.Combine(dir, "skin.png"), bytes).ConfigureAwait(false);
 
        // The account id falls back to the Uuid when there is no PellaTia id. A URL is recorded
        // only for web sources.
        var meta = new SkinMeta(
            account.PellaTiaAccountId ?? account.Uuid,
            account.Username,
            isUrl ? fileOrUrl : null,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            variant,
            true);
        await File.WriteAllTextAsync(Path.Combine(dir, "skin.json"), JsonSerializer.Serialize(meta, Json)).ConfigureAwait(false);
 
        LauncherSkinFiles.SaveForAccount(
            LauncherSkinFiles.DefaultSkinsDir, account, bytes, variant, DateTimeOffset.UtcNow);
        // Raised before any upload, so listeners refresh even when the upload is skipped or fails.
        RaiseSkinChanged();
 
        // An upload needs both the hosted account type and a non-empty account id to look up the
        // token.
        if (account.AccountType == AccountType.PellaTia && !string.IsNullOrEmpty(account.PellaTiaAccountId))
        {
            var token = _tokens.GetPellaTiaToken(account.PellaTiaAccountId);
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    await _api.UploadSkinAsync(token, bytes, variant, account.Username).ConfigureAwait(false);
                    return true;
                }
                catch
                {
                    // Local write already succeeded; API upload is best-effort.
                }
            }
        }
 
        // false means only the local copies were updated.
        return false;
    }
 
    private void RaiseSkinChanged()
    {
        // Copying the delegate first means a handler removed after the null check is still a valid
        // invocation target.
        var handler = SkinChanged;
        if (handler is null) return;
 
        if (_syncContext is not null)
        {
            // Post is asynchronous, so the handler may run after ApplyAsync has already returned.
            _syncContext.Post(_ => handler(this, EventArgs.Empty), null);
        }
        else
        {
            handler(this, EventArgs.Empty);
        }
    }
 
    private sealed record SkinMeta(
        string AccountId,
        string SkinName,
        string? SkinUrl,
        long UpdatedAt,
        string Variant,
        bool SetByCraftClient);
}
