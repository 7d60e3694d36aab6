/*
 * Holds the application settings in Current and moves them to and from one JSON file. LoadAsync
 * replaces Current from disk, writing a default file first when none exists, and SaveAsync writes
 * whatever Current holds at that moment.
 */
using System.Text.Json;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.Infrastructure.Configuration;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class SettingsService(AppPathProvider paths) : ISettingsService
{
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true
    };

    public AppSettings Current { get; private set; } = new();

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // With no file, the defaults are written to disk and returned before the language step
        // below, so LanguageCode keeps its AppSettings default.
        if (!File.Exists(paths.ConfigFilePath))
        {
            Current = new AppSettings();
            await SaveAsync(cancellationToken);
            return Current;
        }

        try
        {
            await using var stream = File.OpenRead(paths.ConfigFilePath);
            Current = await JsonSerializer.DeserializeAsync<AppSettings>(stream, cancellationToken: cancellationToken) ?? new();
        }
        catch
        {
            Current = new AppSettings();
        }

        // A blank code becomes de, and others are trimmed and lower-cased, so ' EN ' becomes en.
        Current.LanguageCode = string.IsNullOrWhiteSpace(Current.LanguageCode) ? "de" : Current.LanguageCode.Trim().ToLowerInvariant();

        return Current;
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The root folder is created first; File.Create then replaces any existing config content
        // with the indented JSON.
        Directory.CreateDirectory(paths.RootPath);
        await using var stream = File.Create(paths.ConfigFilePath);
        await JsonSerializer.SerializeAsync(stream, Current, _serializerOptions, cancellationToken);
    }
}
