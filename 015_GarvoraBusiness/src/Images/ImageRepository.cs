using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.PhotoEnhance;
using Garvora.Core.Config;

namespace Garvora.Business.Images;

/// <summary>
/// Menu-photo originals + associated media photos: upload, AI generation and
/// photo-enhancement jobs, sharing the Business Layer's env/transport/identity.
/// The signed-in user (identity) is always BusinessEnv.OwnerIdAsync, so object keys are
/// scoped `users/<sub>/…`.
/// </summary>
public sealed class ImageRepository
{
	private BusinessEnv _env;

	private readonly Func<TimeSpan, CancellationToken, Task> _delay;
	private readonly SemaphoreSlim _peGate = new(1, 1);
	private (string Sub, PhotoEnhanceJobs Jobs)? _pe;
	// In-flight image-gen job id per request body, so the same request is not submitted twice.
	private readonly ConcurrentDictionary<string, string> _jobsInFlight = new();

	/// <summary>delay injectable so a test awaits zero milliseconds instead of the real 2s.</summary>
	public ImageRepository(BusinessEnv env, Func<TimeSpan, CancellationToken, Task>? delay = null)
	{
		_env = env;
		_delay = delay ?? Task.Delay;
	}

	// ---- The storage keys, exposed so the VM needs no knowledge of the layout. ----

	/// <summary>The `menu-photos/` relative path of a dish original.</summary>
	public static string DishOriginalRelPath(string itemId, string ext) => $"menu-photos/{itemId}/original.{BusinessEnv.SafeExt(ext)}";

	/// <summary>Category-photo object key.</summary>
	public static string CategoryOriginalKey(string sub, string categoryId, string ext) =>
		$"users/{sub}/category-photos/{categoryId}/original.{BusinessEnv.SafeExt(ext)}";

	/// <summary>Location hero/logo object key.</summary>
	public static string LocationImageKey(string sub, string locationId, string kind, string ext) =>
		$"users/{sub}/locations/{locationId}/img/{kind}/original.{BusinessEnv.SafeExt(ext)}";

	/// <summary>A media photo's object key, scoped by the account.</summary>
	public static string MediaKey(string sub, string itemId, string mediaId, string ext) =>
		$"users/{sub}/menu-photos/{itemId}/m_{mediaId}/original.{BusinessEnv.SafeExt(ext)}";

	/// <summary>The bucket photos are uploaded to: the images bucket of the brand's images
	/// base on the default circuit, the shared data bucket otherwise.</summary>
	public string PhotoBucket =>
		_env.Brand.Circuit != BrandCircuit.Aws
			? _env.DataBucket
			: AiImageContract.ImagesBucketOf(_env.Brand.ImagesBase);

	/// <summary>Upload a dish's ORIGINAL photo to the signed customer's own prefix — returns
	/// the relPath + the media version (epoch ms), for LocalMenuItem.ImageId / ImageVersion.
	/// Bucket = PhotoBucket.</summary>
	public async Task<(string Rel, long Version)> UploadDishOriginalAsync(string itemId, byte[] bytes, string ext, CancellationToken ct = default)
	{
		string sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		string rel = DishOriginalRelPath(itemId, ext);
		// The returned rel lacks the users/<sub>/ prefix; only the storage key carries it.
		string key = $"users/{sub}/{rel}";
		await _env.Transport.PutBytesAsync(PhotoBucket, key, bytes, BusinessEnv.ContentTypeOf(BusinessEnv.SafeExt(ext)), ct).ConfigureAwait(false);
		// The version is taken after the upload completes.
		return (rel, _env.NowMs());
	}

	/// <summary>Upload a CATEGORY photo's ORIGINAL to the signed customer's own prefix
	/// — returns the image filename ("original.<ext>", for LocalCategory.ImageId) + the
	/// media version. Bucket = PhotoBucket.</summary>
	public async Task<(string File, long Version)> UploadCategoryOriginalAsync(string categoryId, byte[] bytes, string ext, CancellationToken ct = default)
	{
		string sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		string safe = BusinessEnv.SafeExt(ext);
		await _env.Transport.PutBytesAsync(PhotoBucket, CategoryOriginalKey(sub, categoryId, safe), bytes, BusinessEnv.ContentTypeOf(safe), ct).ConfigureAwait(false);
		// Only the file name, "original." plus the sanitized extension, is returned, not the full
		// key.
		return ("original." + safe, _env.NowMs());
	}

	/// <summary>An image URL (or a data: URI from the AI call) as bytes. Any non-data: URL
	/// is fetched as a public GET.</summary>
	public async Task<byte[]> ImageBytesAsync(string url, CancellationToken ct = default)
	{
		if (url.StartsWith("data:", StringComparison.Ordinal))
		{
			// Everything after the first comma is decoded, e.g. "data:image/png;base64,AAAA"
			// decodes "AAAA"; invalid base64 throws.
			string b64 = url[(url.IndexOf(',') + 1)..];
			return Convert.FromBase64String(b64);
		}
		return await _env.Transport.GetPublicBytesAsync(url, ct).ConfigureAwait(false);
	}

	/// <summary>Fetch an image (or decode a data: URI) and upload it as the item's
	/// ORIGINAL. Returns (relPath, version), exactly like UploadDishOriginalAsync.</summary>
	public async Task<(string Rel, long Version)> ApplyImageUrlAsOriginalAsync(string itemId, string url, CancellationToken ct = default)
	{
		byte[] bytes = await ImageBytesAsync(url, ct).ConfigureAwait(false);
		// Empty content is rejected before anything is written to storage.
		if (bytes.Length == 0) throw new IOException("Empty image");
		// The query is stripped and the match is case-sensitive: "…/a.png?v=2" gives png,
		// "…/a.PNG" gives jpg, and so does every non-PNG data: URI.
		string ext = url.Split('?')[0].EndsWith(".png", StringComparison.Ordinal) || url.StartsWith("data:image/png", StringComparison.Ordinal) ? "png" : "jpg";
		return await UploadDishOriginalAsync(itemId, bytes, ext, ct).ConfigureAwait(false);
	}

	/// <summary>Location branding's hero/logo — overwrites the customer's own location-img
	/// object and returns the media version (ms) for LocalLocation.HeroVersion/LogoVersion.</summary>
	public async Task<long> UploadLocationImageAsync(string locationId, string kind, byte[] bytes, string ext, CancellationToken ct = default)
	{
		string sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		string safe = BusinessEnv.SafeExt(ext);
		// Only hero and logo go to PhotoBucket; any other kind is written to the data bucket.
		string bucket = kind is "hero" or "logo" ? PhotoBucket : _env.DataBucket;
		await _env.Transport.PutBytesAsync(bucket, LocationImageKey(sub, locationId, kind, safe), bytes, BusinessEnv.ContentTypeOf(safe), ct).ConfigureAwait(false);
		return _env.NowMs();
	}

	/// <summary>A customer location's CDN image URL ('hero'|'logo', in the given size);
	/// version=null (no recorded version) drops the v_ segment.</summary>
	public string LocationImageUrl(string domain, string kind, long? version, string size = "large")
	{
		// Version 5 gives "…/img/hero/v5_large.webp", null gives "…/img/hero/large.webp".
		return $"{_env.Brand.ImagesBase}/{domain}/img/{kind}/{(version is { } v ? $"v{v}_" : "")}{size}.webp";
	}

	/// <summary>Upload a media photo's original to the signed customer's own prefix.
	/// Bucket = PhotoBucket. Returns the stored key (users/&lt;sub&gt;/menu-photos/…).</summary>
	public async Task<string> UploadMediaPhotoAsync(string itemId, string mediaId, byte[] bytes, string ext, CancellationToken ct = default)
	{
		string sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		string safe = BusinessEnv.SafeExt(ext);
		string key = MediaKey(sub, itemId, mediaId, safe);
		await _env.Transport.PutBytesAsync(PhotoBucket, key, bytes, BusinessEnv.ContentTypeOf(safe), ct).ConfigureAwait(false);
		return key;
	}

	/// <summary>Photo-enhancement jobs. One shared instance per signed-in account (_peGate):
	/// reused until the identity changes. The ledger file lives in storeDir, named after
	/// the account.</summary>
	public async Task<PhotoEnhanceJobs> PhotoEnhanceAsync(string storeDir, CancellationToken ct = default)
	{
		// The identity is resolved before taking the gate, so the gate is never held while that
		// await runs.
		string sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		await _peGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// The cached instance is reused only for the same account; a different account
			// replaces it with a new ledger.
			if (_pe is { } pe && pe.Sub == sub) return pe.Jobs;
			Directory.CreateDirectory(storeDir);
			// Characters other than letters, digits, '-' and '_' become '_', e.g. "a|b.c" gives
			// "photo-enhance-a_b_c.json", keeping the name inside storeDir.
			string safeSub = new(sub.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
			PhotoEnhanceJobs layer = PhotoEnhanceLayer.Create(_env, Path.Combine(storeDir, $"photo-enhance-{safeSub}.json"));
			_pe = (sub, layer);
			return layer;
		}
		finally
		{
			_peGate.Release();
		}
	}

	// ---- AI image generation. POST /generate-image either answers with the image, a
	// failure, or a job id; a job is then polled every `step` (default 2s) until it is
	// done or failed, up to `timeout` (default 180s) on the client clock, after which the
	// result is StillRunning. `timeout`/`step` override the defaults. Never throws except
	// on cancellation. ----
	private async Task<AiImageResult> GenerateImageAsync(JsonObject body, TimeSpan? timeout, TimeSpan? step, CancellationToken ct)
	{
		try
		{
			// The whole serialized body is the in-flight key, so two calls share a job only when
			// their JSON is identical, property order included.
			string fingerprint = body.ToJsonString();
			// If already in-flight for this body, keep polling that job.
			if (!_jobsInFlight.TryGetValue(fingerprint, out string? jobId))
			{
				// Only a Job answer is recorded; Ready and Failed return at once and leave no
				// entry behind.
				ApiResponse start = await _env.ApiAsync(HttpMethod.Post, "/generate-image", body, ct).ConfigureAwait(false);
				switch (AiImageContract.ParseGenerateStart(start.Status, start.Body))
				{
					case GenerateStart.Ready r:
						return new AiImageResult.Done(r.Image);
					case GenerateStart.Failed f:
						return new AiImageResult.Failed(f.Kind, f.Detail);
					case GenerateStart.Job j:
						jobId = j.JobId;
						_jobsInFlight[fingerprint] = jobId;
						break;
				}
			}

			// The deadline starts after submission or lookup, so a call that resumes an existing
			// job gets a fresh full timeout.
			DateTimeOffset deadline = _env.Clock.GetUtcNow() + (timeout ?? TimeSpan.FromSeconds(180));
			while (_env.Clock.GetUtcNow() < deadline)
			{
				// The wait comes before each poll, so the first status request goes out one step
				// after the job starts.
				await _delay(step ?? TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
				ApiResponse poll;
				try
				{
					poll = await _env.ApiAsync(HttpMethod.Get, "/generate-image?jobId=" + Uri.EscapeDataString(jobId), null, ct).ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					// A thrown poll is treated as a 503 and the loop keeps going until the
					// deadline; only cancellation escapes.
					poll = new ApiResponse(503, ""); // transient gateway/network failure — keep polling
				}
				switch (AiImageContract.ParseGenerateJob(poll.Status, poll.Body))
				{
					case GenerateJob.Done d:
					{
						_jobsInFlight.TryRemove(fingerprint, out _); // resolved — free the slot
						return new AiImageResult.Done(d.Image);
					}
					case GenerateJob.Failed f:
					{
						_jobsInFlight.TryRemove(fingerprint, out _);
						return new AiImageResult.Failed(f.Kind, f.Detail);
					}
				}
			}
			// The in-flight entry is kept on timeout, so a later call with the same body resumes
			// polling this job instead of submitting it again.
			return new AiImageResult.Failed(AiFailure.StillRunning, null);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Any other error, including one from the start request, comes back as Failed rather
			// than thrown.
			return new AiImageResult.Failed(AiFailure.Failed, null);
		}
	}

	/// <summary>AI dish/item ORIGINAL generation through the "photo" schema. The dish name
	/// is the subject, falling back to userPrompt when the name is blank. Polls every
	/// `step` up to `timeout` (default 180s); `ct` cancels the poll.</summary>
	public Task<AiImageResult> GenerateDishPhotoAsync(string itemId, string categoryId, string dishName, string description,
		string userPrompt, string language, TimeSpan? timeout = null, TimeSpan? step = null, CancellationToken ct = default)
	{
		// A blank or whitespace dish name makes userPrompt the subject.
		return GenerateImageAsync(AiImageContract.GenerateRequest("photo", string.IsNullOrWhiteSpace(dishName) ? userPrompt : dishName, description, userPrompt, itemId, categoryId, language), timeout, step, ct);
	}

	/// <summary>Label-icon generation through the "icon" schema; the name is the subject.</summary>
	public Task<AiImageResult> GenerateLabelIconAsync(string name, string description, TimeSpan? timeout = null, TimeSpan? step = null, CancellationToken ct = default) =>
		GenerateImageAsync(AiImageContract.GenerateRequest("icon", name, description, null, null, null, null), timeout, step, ct);
}
