using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Images;

/// <summary>
/// Image storage and enhancement. Business data is written DIRECTLY to the data bucket with the
/// resident operator's own keys; the generation machinery is reached over the app API with their
/// bearer. Keys:
/// <code>
/// PUT   {data}/users/{userId}/menu-photos/{itemId}/original.{ext}
/// PUT   {data}/users/{userId}/category-photos/{categoryId}/original.{ext}
/// PUT   {data}/users/{userId}/locations/{locationId}/img/{kind}/original.{ext}
/// GET   {images}/{domain}/img/{kind}/v{version}_{size}.webp
/// PUT   {data}/users/{userId}/menu-photos/{itemId}/m_{mediaId}/original.{ext}
/// PUT   {data}/users/{userId}/enhance-image/{itemId}.enhance.json
/// GET   {data}/users/{userId}/enhance-image/{userId}/{identifier}.enhance.result.json
/// </code>
/// Enhancement is one signal per image (<see cref="StartEnhanceAsync"/>).
/// </summary>
public sealed partial class ImageRepository {
	private BusinessEnv _env;
	private readonly Func<TimeSpan, CancellationToken, Task> _delay;

	/// <summary>
	/// The delay is injectable so polling can run without real waiting; it defaults to Task.Delay
	/// and receives the caller's token, so cancelling stops a pending wait.
	/// </summary>
	public ImageRepository(BusinessEnv env, Func<TimeSpan, CancellationToken, Task>? delay = null) {
		_env = env;
		_delay = delay ?? Task.Delay;
	}

	// ---- Pure key construction ------------------------------------------------------------

	/// <summary>Menu-item original, relative to the user's folder: <c>original.{safeExt}</c>.</summary>
	public static string DishOriginalRelPath(string itemId, string ext) =>
		$"menu-photos/{itemId}/original.{BusinessEnv.SafeExt(ext)}";

	public static string CategoryOriginalKey(string sub, string categoryId, string ext) =>
		$"users/{sub}/category-photos/{categoryId}/original.{BusinessEnv.SafeExt(ext)}";

	public static string LocationImageKey(string sub, string locationId, string kind, string ext) =>
		$"users/{sub}/locations/{locationId}/img/{kind}/original.{BusinessEnv.SafeExt(ext)}";

	/// <summary>A media photo: the row id in the path separates gallery photos, so they do NOT overwrite
	/// the main original.</summary>
	public static string MediaKey(string sub, string itemId, string mediaId, string ext) =>
		$"users/{sub}/menu-photos/{itemId}/m_{mediaId}/original.{BusinessEnv.SafeExt(ext)}";

	/// <summary>
	/// One signal file per item: posting again for the same item replaces the earlier signal rather
	/// than queueing a second one.
	/// </summary>
	public static string EnhanceSignalKey(string sub, string itemId) => $"users/{sub}/enhance-image/{itemId}.enhance.json";
	/// <summary>
	/// The user id appears twice in the result key, once as the folder and once as a subfolder, so
	/// this key does not mirror EnhanceSignalKey.
	/// </summary>
	public static string EnhanceResultKey(string sub, string id) => $"users/{sub}/enhance-image/{sub}/{id}.enhance.result.json";

	// ---- Writes ---------------------------------------------------------------------------

	/// <summary>Write a menu-item ORIGINAL to the data bucket. Returns (relative path, new version);
	/// the version is a wall-clock stamp.</summary>
	public async Task<(string RelPath, long Version)> UploadDishOriginalAsync(string itemId, byte[] bytes, string ext, CancellationToken ct = default) {
		var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		var rel = DishOriginalRelPath(itemId, ext);
		// The key prefixes the relative path with the owner's folder; only the relative part is
		// returned, so callers store paths relative to users/{sub}/.
		await _env.Transport.PutBytesAsync(_env.DataBucket, $"users/{sub}/{rel}", bytes, BusinessEnv.ContentTypeOf(BusinessEnv.SafeExt(ext)), ct).ConfigureAwait(false);
		// The version is taken after the write completes, so a version is never reported for bytes
		// that failed to upload.
		return (rel, _env.NowMs());
	}

	/// <summary>Write a CATEGORY original (<c>category-photos/{id}/original.{safeExt}</c>).</summary>
	public async Task<(string RelPath, long Version)> UploadCategoryOriginalAsync(string categoryId, byte[] bytes, string ext, CancellationToken ct = default) {
		var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		var safe = BusinessEnv.SafeExt(ext);
		await _env.Transport.PutBytesAsync(_env.DataBucket, CategoryOriginalKey(sub, categoryId, safe), bytes, BusinessEnv.ContentTypeOf(safe), ct).ConfigureAwait(false);
		// Unlike the dish path, only the file name is returned, not the folder-relative path.
		return ("original." + safe, _env.NowMs());
	}

	/// <summary>Make an existing image URL the current ORIGINAL: fetch its bytes (or decode a
	/// <c>data:</c> URL) and write them as the menu-item original.</summary>
	public async Task<(string RelPath, long Version)> ApplyImageUrlAsOriginalAsync(string itemId, string url, CancellationToken ct = default) {
		byte[] bytes;
		string ext;
		if (url.StartsWith("data:", StringComparison.Ordinal)) {
			// A client-composed image: decode the base64 payload.
			var comma = url.IndexOf(',') + 1;
			bytes = Convert.FromBase64String(url[comma..]);
		}
		else {
			bytes = await _env.Transport.GetPublicBytesAsync(url, ct).ConfigureAwait(false);
		}
		// The extension is guessed from the URL text alone: any ".png" anywhere in it, including
		// the query, selects png; everything else is stored as jpg.
		ext = url.Contains(".png", StringComparison.Ordinal) || url.StartsWith("data:image/png", StringComparison.Ordinal) ? "png" : "jpg";
		return await UploadDishOriginalAsync(itemId, bytes, ext, ct).ConfigureAwait(false);
	}

	/// <summary>Write a location image variant's original; returns the new version (= now). The caller
	/// persists it as the variant's cache-buster.</summary>
	public async Task<long> UploadLocationImageAsync(string locationId, string kind, byte[] bytes, string ext, CancellationToken ct = default) {
		var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		var safe = BusinessEnv.SafeExt(ext);
		await _env.Transport.PutBytesAsync(_env.DataBucket, LocationImageKey(sub, locationId, kind, safe), bytes, BusinessEnv.ContentTypeOf(safe), ct).ConfigureAwait(false);
		// Two uploads in the same millisecond yield the same version, so a cache-buster would not
		// change between them.
		return _env.NowMs();
	}

	/// <summary>Build the served URL for a variant. A null version embeds no <c>v{version}_</c>
	/// prefix, so the caller passes the version it persisted.</summary>
	public string LocationImageUrl(string domain, string kind, long? version, string size = "large") =>
		$"{_env.Brand.ImagesBase}/{domain}/img/{kind}/{(version is { } v ? $"v{v}_" : "")}{size}.webp";

	/// <summary>Write a media photo to the data bucket (<see cref="MediaKey"/>); returns the object key
	/// for the row's <c>image_path</c>.</summary>
	public async Task<string> UploadMediaPhotoAsync(string itemId, string mediaId, byte[] bytes, string ext, CancellationToken ct = default) {
		var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		var safe = BusinessEnv.SafeExt(ext);
		var key = MediaKey(sub, itemId, mediaId, safe);
		await _env.Transport.PutBytesAsync(_env.DataBucket, key, bytes, BusinessEnv.ContentTypeOf(safe), ct).ConfigureAwait(false);
		return key;
	}

	/// <summary>Post an enhancement SIGNAL for ONE image; the result lands at
	/// <c>enhance-image/{sub}/{identifier}.enhance.result.json</c>. Returns the identifier — the
	/// ITEM id.</summary>
	public async Task<string> StartEnhanceAsync(string itemId, string? categoryId, string sourcePath, string promptContext, CancellationToken ct = default) {
		var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		var signal = new JsonObject {
			["userId"] = sub, ["itemId"] = itemId
		};
		// A null category is left out of the signal entirely rather than written as JSON null.
		if (categoryId != null) signal["categoryId"] = categoryId;
		signal["imageType"] = "menu-item";
		signal["sourcePath"] = sourcePath;
		signal["promptContext"] = promptContext;
		// Milliseconds from the environment clock, the same source as the upload versions.
		signal["timestamp"] = _env.NowMs();
		await _env.Storage.UploadTextAsync(_env.DataBucket, EnhanceSignalKey(sub, itemId), signal.ToJsonString(), ct).ConfigureAwait(false);
		return itemId;
	}

	/// <summary>Read the result document once. Any read or parse failure (other than cancellation)
	/// counts as Pending.</summary>
	public async Task<EnhanceResult> CheckEnhanceAsync(string identifier, CancellationToken ct = default) {
		var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
		try {
			// A missing result document is passed to ParseEnhance as null; every other failure
			// except cancellation is read as still pending.
			return ParseEnhance(await _env.ReadOrNullAsync(EnhanceResultKey(sub, identifier), ct).ConfigureAwait(false));
		}
		catch (OperationCanceledException) { throw; }
		catch (Exception) {
			return new EnhanceResult.Pending();
		}
	}

	/// <summary>Poll every 3 s (or <paramref name="step"/>) for up to 120 s (or
	/// <paramref name="timeout"/>): the first non-Pending result is returned; otherwise
	/// <c>Error("Timed out")</c>.</summary>
	public async Task<EnhanceResult> AwaitEnhanceAsync(string identifier, TimeSpan? timeout = null, TimeSpan? step = null, CancellationToken ct = default) {
		// The deadline is fixed once at start; the time spent in each check counts toward it, so
		// with 3 s steps and 120 s the document is read at most about 40 times.
		var deadline = _env.Clock.GetUtcNow() + (timeout ?? TimeSpan.FromSeconds(120));
		while (_env.Clock.GetUtcNow() < deadline) {
			var r = await CheckEnhanceAsync(identifier, ct).ConfigureAwait(false);
			if (r is not EnhanceResult.Pending) return r;
			// The wait happens only after a Pending check, so a ready result is returned without
			// any delay.
			await _delay(step ?? TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
		}
		// Reached also when the timeout is zero or negative, in which case the result is never
		// read at all.
		return new EnhanceResult.Error("Timed out");
	}

	/// <summary>Transport failure → null. The body is posted raw with Bearer auth.</summary>
	private async Task<JsonObject?> PostAsync(string path, JsonObject body, CancellationToken ct) {
		var token = await _env.Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
		try { return BusinessEnv.ParseObject(await _env.Transport.PostJsonAsync(_env.Brand.AdminWebBase + path, body.ToJsonString(), token, ct).ConfigureAwait(false)); }
		catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested) {
			return null;
		}
	}

	// ---- AI generation --------------------------------------------------------------------

	/// <summary>Generate a menu-item image from a text prompt (app API route). Returns the URL or
	/// null.</summary>
	public async Task<string?> GenerateFromPromptAsync(string prompt, CancellationToken ct = default) {
		var r = await PostAsync("/images/generate-from-prompt", new JsonObject { ["prompt"] = prompt }, ct).ConfigureAwait(false);
		// The provider is read only when the reply reports success; otherwise originalUrl is never
		// used.
		var provider = r != null && BusinessEnv.IsTruthy(r["success"]) ? Wire.Str(r, "provider") : null;
		// url wins over imageUrl; originalUrl is used only as the last fallback and only for the
		// "ai" or "shutterstock" providers.
		return Wire.Str(r, "url") ?? Wire.Str(r, "imageUrl") ?? ((provider == "ai" || provider == "shutterstock") ? Wire.Str(r, "originalUrl") : null);
	}

	/// <summary>Generate an image for a free-typed item from its display name (plus optional category
	/// and description). Returns the generated URL, or null when not available.</summary>
	public async Task<string?> GenerateLabelIconAsync(string name, string? category, string? description, CancellationToken ct = default) {
		var body = new JsonObject { ["name"] = name };
		if (category != null) body["category"] = category;
		if (description != null) body["description"] = description;
		var r = await PostAsync("/images/generate-label-icon", body, ct).ConfigureAwait(false);
		var provider = r != null && BusinessEnv.IsTruthy(r["success"]) ? Wire.Str(r, "provider") : null;
		return Wire.Str(r, "url") ?? Wire.Str(r, "imageUrl") ?? ((provider == "ai" || provider == "shutterstock") ? Wire.Str(r, "originalUrl") : null);
	}

}
