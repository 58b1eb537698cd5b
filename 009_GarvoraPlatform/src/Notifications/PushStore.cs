using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Platform.Notifications;

/// <summary>Состояние в памяти — живёт, пока жив процесс.</summary>
public sealed class MemoryPushStateStore : IPushStateStore
{
    private PushState _state = new();

    /// <summary>
    /// The same instance is returned every time; records are replaced with `with`, not changed in
    /// place.
    /// </summary>
    public Task<PushState> LoadAsync(CancellationToken ct = default) => Task.FromResult(_state);

    public Task SaveAsync(PushState state, CancellationToken ct = default)
    {
        _state = state;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Состояние в JSON-файле — переживает перезапуск.
/// </summary>
public sealed class JsonFilePushStateStore : IPushStateStore
{
    private string _path;

    public JsonFilePushStateStore(string path) => _path = path;

    /// <summary>
    /// Нет файла или он повреждён — пустое состояние.
    /// </summary>
    public async Task<PushState> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            await using var stream = File.OpenRead(_path);
            // The literal JSON null deserialises to null, which also yields a fresh state.
            var value = await JsonSerializer.DeserializeAsync<PushState>(stream, PushApi.Json, ct).ConfigureAwait(false);
            return value ?? new PushState();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return new PushState();
        }
    }

    /// <remarks>
    /// Сначала во временный файл, потом переименование поверх: оборванная запись не портит прежнее состояние.
    /// </remarks>
    public async Task SaveAsync(PushState state, CancellationToken ct = default)
    {
        // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
        // null.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(state, PushApi.Json), ct).ConfigureAwait(false);
        // The replace overwrites the previous file in one step; a leftover .tmp from a broken
        // write is simply overwritten next time.
        File.Move(tmp, _path, overwrite: true);
    }
}
