using System.Net.Http;
using System.Security.Cryptography;

namespace Garvora.Core.Update;

/// <summary>
/// Загрузка и сверка инсталлятора — одна дорога для всех каналов, чтобы прогресс, отмена и
/// сверка не расходились между ними.
/// </summary>
public static class UpdateDownload
{
	/// <summary>Сверить байты файла с ожидаемой суммой и размером. Любой сбой чтения — как
	/// «не сошлось»: из двух бед выбирается заново скачать, не ставить с места.</summary>
	/// <remarks>Размер сверяется, только если он задан (<paramref name="size"/> больше нуля).</remarks>
	public static async Task<bool> VerifyFileAsync(
		string path, string sha256, long size = 0, CancellationToken ct = default)
	{
		try
		{
			if (!File.Exists(path)) return false;
			// The length is compared before hashing, so a file of the wrong size is rejected
			// without being read.
			if (size > 0 && new FileInfo(path).Length != size) return false;
			await using var stream = File.OpenRead(path);
			var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
			// The hash is compared ignoring case, so an expected value in either case matches.
			return string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}

	/// <summary>Скачать инсталлятор в <paramref name="target"/>, отдать долю готового и
	/// проверить сумму. Не тот файл забраковывается и удаляется.</summary>
	public static async Task<UpdateDownloadResult> FetchAsync(
		HttpClient http, CdnAsset asset, string target, IProgress<double>? progress, CancellationToken ct)
	{
		try
		{
			var folder = Path.GetDirectoryName(target);
			if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

			// Only the headers are awaited, so the body streams in chunks and progress can be
			// reported.
			using var response = await http.GetAsync(
				asset.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode) return UpdateDownloadResult.Network;

			// Content-Length is preferred and the asset size is the fallback. If neither is above
			// zero, no progress is reported.
			var total = response.Content.Headers.ContentLength ?? asset.Size;
			await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
			// The write stream is closed before verification reopens the file for reading.
			await using (var file = File.Create(target))
			{
				var buffer = new byte[128 * 1024];
				var done = 0L;
				int read;
				while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
				{
					await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
					done += read;
					// For example, 262144 of 1048576 bytes reports 0.25. The cap holds if more
					// bytes arrive than stated.
					if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
				}
			}

			if (await VerifyFileAsync(target, asset.Sha256, asset.Size, ct).ConfigureAwait(false))
				return UpdateDownloadResult.Ok;

			Delete(target);
			return UpdateDownloadResult.Checksum;
		}
		catch (Exception e) when ((e is HttpRequestException or HttpIOException or TaskCanceledException)
			&& !ct.IsCancellationRequested)
		{
			Delete(target);
			return UpdateDownloadResult.Network;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Delete(target);
			return UpdateDownloadResult.Storage;
		}
		catch (OperationCanceledException)
		{
			Delete(target);
			throw;
		}
	}

	public static void Delete(string path)
	{
		try { if (File.Exists(path)) File.Delete(path); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
