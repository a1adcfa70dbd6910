using System.Text.Json;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;

namespace GarvaLor.Infrastructure.Configuration;

/// <summary>
/// Persists the non-secret PAM connection configuration (base URL and client id) as a JSON file
/// under <c>%LOCALAPPDATA%\GarvaLor\config.json</c>. Writes are atomic (temp file + rename) so a
/// crash mid-save cannot corrupt the file. The client secret is intentionally not part of the
/// persisted state.
/// </summary>
public sealed class PamConfigurationFileStore : IPamConfigurationStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _filePath;

    /// <summary>
    /// Creates a store at the per-user <c>GarvaLor/config.json</c> path.
    /// </summary>
    public PamConfigurationFileStore()
        : this(GetDefaultFilePath())
    {
    }

    /// <summary>
    /// Creates a store at <paramref name="filePath"/>. Primarily for tests.
    /// </summary>
    public PamConfigurationFileStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        _filePath = filePath;
    }

    /// <inheritdoc />
    public async Task<PamConnectionSettings?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var document = await JsonSerializer.DeserializeAsync<PamConfigurationFileDto>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (document is null || string.IsNullOrWhiteSpace(document.BaseUrl) || string.IsNullOrWhiteSpace(document.ClientId))
            {
                return null;
            }

            if (!Uri.TryCreate(document.BaseUrl, UriKind.Absolute, out var baseUrl))
            {
                return null;
            }

            return new PamConnectionSettings(baseUrl, document.ClientId);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(PamConnectionSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var document = new PamConfigurationFileDto(settings.BaseUrl.ToString(), settings.ClientId);
        var tempFilePath = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = File.Create(tempFilePath))
            {
                await JsonSerializer.SerializeAsync(stream, document, SerializerOptions, cancellationToken).ConfigureAwait(false);
            }

            File.Move(tempFilePath, _filePath, overwrite: true);
        }
        catch
        {
            TryDeleteTempFile(tempFilePath);
            throw;
        }
    }

    private static void TryDeleteTempFile(string tempFilePath)
    {
        try
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }
        catch (IOException)
        {
        }
    }

    private static string GetDefaultFilePath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "GarvaLor", "config.json");
    }

    private sealed record PamConfigurationFileDto(
        string BaseUrl,
        string ClientId);
}
