/*
 * Reads and writes a location's link set as a JSON file in the brand's data bucket, under a key
 * built from the current session's owner. A missing file reads as an empty set, and its text goes
 * through PosWebLinks.Parse. Saving sanitizes the set once, then loops: it downloads the current
 * file (with its ETag when the store supports conditional writes), merges through Encode so other
 * fields survive, and uploads. A precondition failure restarts the loop. A store without
 * conditional writes gets one unconditional upload.
 */
namespace Garvora.Pos.Service.WebLinks;

using System.Text.Json;
using System.Text.Json.Nodes;

using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Pos.Design.Session;

/// <summary>
/// Чтение и запись ссылок точки в бакете данных.
/// </summary>
public sealed class PosWebLinksRepository(
	IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
{
	private readonly IS3Storing s3 = s3;
	private readonly ISessionProviding sessions = sessions;
	private readonly TimeProvider time = time ?? TimeProvider.System;
	private const int CasAttempts = 5;

	private async Task<string> KeyAsync(string locationId, CancellationToken ct) =>
		PosWebLinks.Path(await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false), locationId);

	public async Task<PosWebLinkSet> ReadAsync(
		string locationId, CancellationToken ct = default)
	{
		var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
		string? text;
		try
		{
			text = await s3.DownloadTextAsync(sessions.Brand.DataBucket, key, ct)
				.ConfigureAwait(false);
		}
		catch (GarvoraCoreException e) when (e.Kind == CoreErrorKind.NotFound)
		{
			return PosWebLinkSet.Empty;
		}
		return PosWebLinks.Parse(text);
	}

	/// <summary>
	/// Запись набора: прочие поля файла сохраняются; при условной записи по
	/// ETag гонка повторяется до {@code CasAttempts} раз, без поддержки условий —
	/// последний записавший остаётся.
	/// </summary>
	public async Task<PosWebLinkSet> SaveAsync(
		string locationId, PosWebLinkSet next, CancellationToken ct = default)
	{
		PosWriteGate.Current.Ensure(PosWritePoint.SettingsFile, nameof(SaveAsync));
		var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
		var bucket = sessions.Brand.DataBucket;
		var clean = PosWebLinks.Sanitize(next);
		for (var attempt = 0; attempt < CasAttempts; attempt++)
		{
			string? raw = null;
			string? etag = null;
			JsonObject? prev = null;
			try
			{
				// The ETag read here is passed to the conditional upload, so the write succeeds
				// only if the object has not changed since this read.
				if (s3 is IS3ConditionalStoring st)
				{
					(raw, etag) = await st.DownloadTextWithEtagAsync(bucket, key, ct)
						.ConfigureAwait(false);
				}
				else
				{
					raw = await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
				}
				try
				{
					// Text that is not a JSON object leaves prev null, so Encode starts from an
					// empty object and the old extra fields are dropped.
					prev = JsonNode.Parse(raw) as JsonObject;
				}
				catch (JsonException)
				{
					prev = null;
				}
			}
			catch (GarvoraCoreException e) when (e.Kind == CoreErrorKind.NotFound)
			{
				// Файла ещё нет — пишем новый.
			}
			// The clock is read on each attempt, so a retried write carries its own updatedAt.
			var doc = PosWebLinks.Encode(prev, locationId, clean, time.GetUtcNow());
			if (s3 is not IS3ConditionalStoring cs)
			{
				// Хранилище без условной записи — без замка, последний записавший остаётся.
				await s3.UploadTextAsync(bucket, key, doc, ct).ConfigureAwait(false);
				return clean;
			}
			try
			{
				await cs.UploadTextConditionalAsync(bucket, key, doc, etag, ct)
					.ConfigureAwait(false);
				return clean;
			}
			catch (S3PreconditionFailedException)
			{
				// Объект изменился между чтением и записью — заново.
				prev = null;
				etag = null;
			}
		}
		// Reached only after five conditional uploads in a row failed their precondition.
		throw new IOException(
			$"pos-links: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
	}
}
