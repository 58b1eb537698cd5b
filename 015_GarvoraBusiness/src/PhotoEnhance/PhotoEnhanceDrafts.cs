/*
 * Photo-enhance choices are edited as an immutable draft record. Every static helper returns a new
 * copy with one change, and returns the draft unchanged when its input is rejected. Plan checks a
 * photo kind and its operation ids against the contract data and puts them in a fixed order;
 * Toggle and PlanError both rely on it. ForCapabilities and UsableOperations trim a draft to what
 * a photo's capabilities allow. QuoteRequest then builds the request, filling parameter defaults
 * and leaving out geometry that changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.PhotoEnhance
{
    /// <summary>A half-made decision about photo-enhance corresponds to no quote that exists.</summary>
    public sealed record PhotoEnhanceDraft(string? PhotoKind = null,
        IReadOnlyList<string>? Operations = null,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>>? Params = null,
        PhotoEnhanceGeometry? Geometry = null, string Wish = "",
        string? ParentVersionId = null, bool PeopleConsent = false)
    {
        /// <summary>
        /// These fallbacks let callers read operations, params and geometry without null checks;
        /// the stored properties may still be null.
        /// </summary>
        public IReadOnlyList<string> Ops => Operations ?? Array.Empty<string>();
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> ParamsOrEmpty => Params ?? new Dictionary<string, IReadOnlyDictionary<string, object?>>();
        public PhotoEnhanceGeometry Geo => Geometry ?? PhotoEnhanceDrafts.Identity();
    }

    public sealed record PhotoEnhancePlan(IReadOnlyList<string> Ops, string? Error);

    public static class PhotoEnhanceDrafts
    {
        public const int WishMax = 300;

        public static PhotoEnhanceGeometry Identity() =>
            new() { RotationDeg = 0, Crop = null, Ratio = "original", Fit = "crop" };

        /// <summary>
        /// Builds new geometry and crop objects, so the helpers below can mutate g without touching
        /// the geometry held by the earlier draft.
        /// </summary>
        private static PhotoEnhanceGeometry Copy(PhotoEnhanceGeometry g) => new()
        {
            RotationDeg = g.RotationDeg,
            Crop = g.Crop is { } c ? new PhotoEnhanceCrop { X = c.X, Y = c.Y, W = c.W, H = c.H } : null,
            Ratio = g.Ratio, Fit = g.Fit
        };

        /// <summary>The canonical plan - preview renders exactly its steps, quote locks exactly its ops.</summary>
        public static PhotoEnhancePlan Plan(string kindId, IReadOnlyList<string> opIds)
        {
            var kind = PhotoEnhanceContractData.Kind(kindId);
            // An unknown kind, an empty list or a repeated id all fail before any single operation
            // is looked up.
            if (kind is null || opIds.Count == 0 || opIds.Distinct().Count() != opIds.Count) return new([], "invalid_request");
            var specs = new List<PhotoEnhanceOperationSpec>();
            foreach (var id in opIds)
            {
                var op = PhotoEnhanceContractData.Operation(id);
                // Unknown and draft-only ids are malformed requests; stage and kind mismatches
                // below get a separate error code.
                if (op is null || op.Where == "draft") return new([], "invalid_request");
                if (op.Stage != 1 || !kind.Operations.Contains(id)) return new([], "operation_not_available");
                specs.Add(op);
            }
            // Operations without a group are never limited, and a group missing from GroupMax has
            // no limit.
            foreach (var group in specs.Where(o => o.Group is not null).GroupBy(o => o.Group!))
            {
                var limit = PhotoEnhanceContractData.GroupMax.TryGetValue(group.Key, out var m) ? m : int.MaxValue;
                if (group.Count() > limit) return new([], "operations_conflict");
            }
            // A conflict counts whichever order its two ids were picked in.
            if (PhotoEnhanceContractData.Conflicts.Any(c => opIds.Contains(c.Item1) && opIds.Contains(c.Item2))) return new([], "operations_conflict");
            var steps = PhotoEnhanceContractData.Steps;
            // Sorts by pipeline step, then by the user's picking order. With Steps
            // ["geometry","color"] and opIds ["b","a"], where a is geometry and b is color, the
            // result is ["a","b"]. A step not listed in Steps gets index -1 and sorts first.
            return new(specs.OrderBy(o => IndexOf(steps, o.Step)).ThenBy(o => IndexOf(opIds, o.Id)).Select(o => o.Id).ToList(), null);
        }

        /// <summary>
        /// Returns -1 when the value is absent.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> l, string v)
        { for (var i = 0; i < l.Count; i++) if (l[i] == v) return i; return -1; }

        /// <summary>what the photo's quote can make for this kind</summary>
        public static IReadOnlyList<string> UsableOperations(PhotoEnhanceCapabilities? caps, string? kind)
        {
            if (caps is null) return Array.Empty<string>();
            // The kind argument wins over the kind the capabilities report.
            var k = PhotoEnhanceContractData.Kind(kind ?? caps.PhotoKind);
            if (k is null) return Array.Empty<string>();
            // ToDictionary throws if the capabilities list the same id twice.
            var avail = caps.Operations.ToDictionary(o => o.Id, o => o);
            // The result follows the kind's own order. An id counts only if the capabilities mark
            // it available and it is a stage-1, non-draft operation.
            return k.Operations.Where(id => avail.TryGetValue(id, out var a) && a.Available &&
                PhotoEnhanceContractData.Operation(id) is { } op && op.Stage == 1 && op.Where != "draft").ToList();
        }

        public static PhotoEnhanceDraft Toggle(PhotoEnhanceDraft d, string op)
        {
            var spec = PhotoEnhanceContractData.Operation(op);
            if (spec is null || spec.Where == "draft") return d;
            // An op already selected is removed, which keeps the order of the rest.
            if (d.Ops.Contains(op)) return d with { Operations = d.Ops.Where(x => x != op).ToList() };
            // Adding an op first drops selected ops from the same group and ops that conflict with
            // it, then appends it last.
            var ids = d.Ops.Where(x => { var o = PhotoEnhanceContractData.Operation(x);
                if (spec.Group is not null && o?.Group == spec.Group) return false;
                return !PhotoEnhanceContractData.Conflicts.Any(c => (c.Item1 == op && c.Item2 == x) || (c.Item2 == op && c.Item1 == x)); }).Append(op).ToList();
            // If the combined list still fails Plan for a known kind, only the new op is kept. A
            // draft without a kind skips this check.
            if (d.PhotoKind is not null && Plan(d.PhotoKind, ids).Error is not null) ids = new List<string> { op };
            return d with { Operations = ids };
        }

        public static PhotoEnhanceDraft SetParam(PhotoEnhanceDraft d, string op, string name, object? value)
        {
            // A parameter name the operation does not declare is ignored.
            var spec = PhotoEnhanceContractData.Operation(op)?.Params.GetValueOrDefault(name);
            if (spec is null) return d;
            // When the spec lists allowed values, any other value is rejected.
            if (spec.Values.Count > 0 && !spec.Values.Any(v => PhotoEnhanceWire.SameParam(v, value))) return d;
            var cur = new Dictionary<string, object?>(d.ParamsOrEmpty.GetValueOrDefault(op) ?? new Dictionary<string, object?>());
            // A value equal to the default is removed, so the draft stores only overrides.
            if (PhotoEnhanceWire.SameParam(value, spec.Default)) cur.Remove(name); else cur[name] = value;
            var next = new Dictionary<string, IReadOnlyDictionary<string, object?>>(d.ParamsOrEmpty) { [op] = cur };
            return d with { Params = next };
        }

        public static PhotoEnhanceDraft Rotate(PhotoEnhanceDraft d, bool clockwise = true)
        {
            // Counter-clockwise adds 270, the same as -90 mod 360: 0 becomes 270, and clockwise
            // from 270 wraps back to 0.
            var g = Copy(d.Geo); g.RotationDeg = (g.RotationDeg + (clockwise ? 90 : 270)) % 360;
            return d with { Geometry = g };
        }

        public static PhotoEnhanceDraft SetRatio(PhotoEnhanceDraft d, string ratio)
        {
            // The allowed ratios come from the frame operation's ratio parameter. Without that
            // parameter, every ratio is rejected.
            var allowed = PhotoEnhanceContractData.Operation("frame")?.Params.GetValueOrDefault("ratio")?.Values;
            if (allowed is null || !allowed.Any(v => PhotoEnhanceWire.SameParam(v, ratio))) return d;
            var g = Copy(d.Geo);
            // Changing to a different ratio discards the current crop. Setting the same ratio
            // keeps it.
            if (ratio != g.Ratio) g.Crop = null;
            g.Ratio = ratio;
            return d with { Geometry = g };
        }

        public static PhotoEnhanceDraft SetFit(PhotoEnhanceDraft d, string fit)
        {
            if (fit != "crop" && fit != "contain") return d;
            var g = Copy(d.Geo); g.Fit = fit;
            return d with { Geometry = g };
        }

        public static PhotoEnhanceDraft SetCrop(PhotoEnhanceDraft d, PhotoEnhanceCrop? crop)
        {
            var g = Copy(d.Geo);
            if (crop is null) { g.Crop = null; return d with { Geometry = g }; }
            // Non-finite numbers become 0, and the rest are clamped to 0..1.
            double C01(double n) => double.IsFinite(n) ? Math.Clamp(n, 0, 1) : 0;
            var x = C01(crop.X); var y = C01(crop.Y);
            // Width and height are cut to fit inside the image. X=0.8 with W=0.5 gives w =
            // min(0.5, 0.2) = 0.2.
            var w = Math.Min(C01(crop.W), 1 - x); var h = Math.Min(C01(crop.H), 1 - y);
            // A crop under 1% on either side is rejected, and the old geometry stays.
            if (w < 0.01 || h < 0.01) return d;
            // A crop covering the whole image is stored as no crop.
            var whole = x == 0 && y == 0 && w >= 0.999 && h >= 0.999;
            g.Crop = whole ? null : new PhotoEnhanceCrop { X = x, Y = y, W = w, H = h };
            return d with { Geometry = g };
        }

        /// <summary>
        /// The draft for the photo's capabilities: the earlier draft's choices that are still usable, or
        /// with none given the primary operation preselected when it is usable.
        /// </summary>
        public static PhotoEnhanceDraft ForCapabilities(PhotoEnhanceCapabilities caps, PhotoEnhanceDraft? prev)
        {
            var kind = prev?.PhotoKind ?? caps.PhotoKind;
            var usable = UsableOperations(caps, kind);
            // Earlier choices are filtered to usable ones. Only a new draft gets the primary
            // operation preselected.
            var ops = prev is not null ? prev.Ops.Where(usable.Contains).ToList()
                : caps.Primary is { } p && usable.Contains(p) ? new List<string> { p } : new List<string>();
            // Wish, params, geometry and consent carry over from the earlier draft.
            return (prev ?? new PhotoEnhanceDraft()) with { PhotoKind = kind, Operations = ops };
        }

        /// <summary>Another photo kind: the operations that kind does not list are dropped.</summary>
        public static PhotoEnhanceDraft SetPhotoKind(PhotoEnhanceDraft d, string kind) =>
            d with { PhotoKind = kind, Operations = d.Ops.Where(id => PhotoEnhanceContractData.Kind(kind)?.Operations.Contains(id) == true).ToList() };

        public static PhotoEnhanceDraft ResetGeometry(PhotoEnhanceDraft d) => d with { Geometry = Identity() };

        /// <summary>
        /// Wishes are cut to WishMax UTF-16 characters. Trimming happens only when the quote is
        /// built.
        /// </summary>
        public static PhotoEnhanceDraft SetWish(PhotoEnhanceDraft d, string wish) => d with { Wish = wish.Length > WishMax ? wish[..WishMax] : wish };

        /// <summary>
        /// Fit is not compared, so geometry that only changes Fit counts as identity and is sent as
        /// null.
        /// </summary>
        public static bool IsIdentity(PhotoEnhanceGeometry? g) => g is null || (g.RotationDeg == 0 && g.Crop is null && g.Ratio == "original");
        public static bool HasUnsavedGeometry(PhotoEnhanceDraft d) => !IsIdentity(d.Geo);
        /// <summary>
        /// Hands out a copy, so the request cannot change the draft's geometry.
        /// </summary>
        public static PhotoEnhanceGeometry? GeometryOf(PhotoEnhanceDraft d) => IsIdentity(d.Geo) ? null : Copy(d.Geo);

        public static List<PhotoEnhanceOperationRequest> OperationRequests(PhotoEnhanceDraft d) =>
            d.Ops.Select(id =>
            {
                var ps = new Dictionary<string, object?>();
                // Every declared parameter starts at its default, then the draft's overrides
                // replace matching names.
                foreach (var (n, spec) in PhotoEnhanceContractData.Operation(id)?.Params ?? new Dictionary<string, PhotoEnhanceParamSpec>()) ps[n] = spec.Default;
                foreach (var (n, v) in d.ParamsOrEmpty.GetValueOrDefault(id) ?? new Dictionary<string, object?>()) ps[n] = v;
                return new PhotoEnhanceOperationRequest { Id = id, Params = ps };
            }).ToList();

        /// <summary>
        /// A draft with no kind or no operations fails without calling Plan.
        /// </summary>
        public static string? PlanError(PhotoEnhanceDraft d) =>
            d.PhotoKind is null || d.Ops.Count == 0 ? "invalid_request" : Plan(d.PhotoKind, d.Ops).Error;

        public static PhotoEnhanceQuoteRequest QuoteRequest(PhotoEnhancePhotoRef photo, PhotoEnhanceDraft d,
            string? freeRedoOf = null, string? locale = null)
        {
            // A blank wish is sent as null, and its locale is then null as well.
            var wish = d.Wish.Trim();
            return new PhotoEnhanceQuoteRequest
            {
                Photo = PhotoEnhanceWire.Normalize(photo), PhotoKind = d.PhotoKind ?? "",
                Operations = OperationRequests(d), Geometry = GeometryOf(d),
                Wish = wish.Length == 0 ? null : wish, WishLocale = wish.Length == 0 ? null : locale,
                ParentVersionId = d.ParentVersionId, FreeRedoOf = freeRedoOf, PeopleConsent = d.PeopleConsent
            };
        }
    }
}
