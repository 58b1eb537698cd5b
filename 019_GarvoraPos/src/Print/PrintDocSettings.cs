namespace Garvora.Pos.Print;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Print;

/// <summary>
/// docs.json 최상위 블록 1개. 모든 필드 nullable — 빈 인스턴스(<see cref="Empty"/>)는
/// 호출부 기본값으로 흘러간다.
/// </summary>
public sealed record PrintDocSettings
{
	public bool? Enabled { get; init; }

	public PrintDocPrinter? Printer { get; init; }

	public int? Copies { get; init; }

	public int? FeedBottom { get; init; }

	public PrintDocFont? Font { get; init; }

	public int? Rotate { get; init; }

	public string? Header { get; init; }

	public string? Footer { get; init; }

	public IReadOnlyList<KeyValuePair<string, PrintDocTextBlock>>? ByChannel { get; init; }

	public PrintDocImageRefs? Images { get; init; }

	public PrintDocLang? Lang { get; init; }

	public IReadOnlyList<KeyValuePair<string, bool>>? Blocks { get; init; }

	public IReadOnlyList<string>? AutoOn { get; init; }

	public PrintDocV2Settings V2 { get; init; } = PrintDocV2Settings.Empty;

	/// <summary>빈 조각.</summary>
	public static readonly PrintDocSettings Empty = new();

	/// <summary>
	/// Empty means every v1 field is null and V2 is also empty. A false or 0 value counts as set.
	/// </summary>
	public bool IsEmpty => this is { Enabled: null, Printer: null, Copies: null, FeedBottom: null, Font: null, Rotate: null, Header: null, Footer: null, ByChannel: null, Images: null, Lang: null, Blocks: null, AutoOn: null } && this.V2.IsEmpty;

	/// <summary>
	/// v1 키를 직렬화한 뒤 v2 필드를 덧붙인다. v2가 비면 v1 직렬화와 동일하다.
	/// </summary>
	public JsonObject ToJson()
	{
		var o = this.ToJsonV1();
		// With an empty V2 the result stays byte-for-byte the v1 output, so v1-only settings
		// round-trip unchanged.
		if (this.V2.IsEmpty)
		{
			return o;
		}

		this.V2.PutFields(o);
		var blocks = this.V2.Blocks;
		if (blocks is not null)
		{
			// v2 block switches merge into the v1 "blocks" object. A v2 key overwrites a v1 entry
			// with the same key, and a new object is created when v1 set no blocks.
			var bo = o[ "blocks" ] as JsonObject ?? new JsonObject();
			foreach (var (key, on) in blocks)
			{
				bo[ key ] = on;
			}

			o[ "blocks" ] = bo;
		}

		return o;
	}

	private JsonObject ToJsonV1()
	{
		var o = new JsonObject();
		// Only null is omitted. An explicit false is still written.
		if (this.Enabled is { } enabled)
		{
			o[ "enabled" ] = enabled;
		}

		if (this.Printer is not null)
		{
			o[ "printer" ] = this.Printer.ToJson();
		}

		if (this.Copies is { } copies)
		{
			o[ "copies" ] = copies;
		}

		if (this.FeedBottom is { } feed)
		{
			o[ "feedBottom" ] = feed;
		}

		if (this.Font is not null)
		{
			o[ "font" ] = this.Font.ToJson();
		}

		if (this.Rotate is { } rotate)
		{
			o[ "rotate" ] = rotate;
		}

		if (this.Header is not null)
		{
			o[ "header" ] = this.Header;
		}

		if (this.Footer is not null)
		{
			o[ "footer" ] = this.Footer;
		}

		if (this.ByChannel is not null)
		{
			var c = new JsonObject();
			// A repeated channel key keeps the last entry. An empty list still writes an empty
			// "byChannel" object.
			foreach (var (key, block) in this.ByChannel)
			{
				c[ key ] = block.ToJson();
			}

			o[ "byChannel" ] = c;
		}

		if (this.Images is not null)
		{
			o[ "images" ] = this.Images.ToJson();
		}

		if (this.Lang is not null)
		{
			o[ "lang" ] = this.Lang.ToJson();
		}

		if (this.Blocks is not null)
		{
			var b = new JsonObject();
			// As with channels, a duplicate block key keeps its last value.
			foreach (var (key, on) in this.Blocks)
			{
				b[ key ] = on;
			}

			o[ "blocks" ] = b;
		}

		if (this.AutoOn is not null)
		{
			// Triggers nest under "auto", so ["a","b"] is written as {"auto":{"on":["a","b"]}}.
			o[ "auto" ] = new JsonObject { [ "on" ] = new JsonArray(this.AutoOn.Select(e => (JsonNode)e).ToArray()) };
		}

		return o;
	}
}

/// <summary>이미지 슬롯 1개(base64 PNG + 픽셀 크기 + 표시 이름).</summary>
public sealed record PrintDocImage(
	string Png,
	int W,
	int H,
	string? Name = null)
{
	/// <summary>png·w·h와, 있으면 name을 직렬화.</summary>
	public JsonObject ToJson()
	{
		var o = new JsonObject { [ "png" ] = this.Png, [ "w" ] = this.W, [ "h" ] = this.H };
		if (this.Name is not null)
		{
			o[ "name" ] = this.Name;
		}

		return o;
	}
}

/// <summary>
/// 출력문 용지 — width(가로 px, 라벨 블록) / chars(글자 수, 영수증 블록).
/// </summary>
/// <param name="Width">용지 가로 픽셀(라벨).</param>
/// <param name="Chars">용지 글자 수(영수증).</param>
public sealed record PrintDocsPaper(
	int? Width = null,
	int? Chars = null)
{
	/// <summary>명시된 키만 직렬화한다.</summary>
	public JsonObject ToJson()
	{
		// With neither size set, this returns an empty object.
		var o = new JsonObject();
		if (this.Width is { } width)
		{
			o[ "width" ] = width;
		}

		if (this.Chars is { } chars)
		{
			o[ "chars" ] = chars;
		}

		return o;
	}
}

/// <summary>
/// 기기 키가 붙은 출력문 묶음 — 문서 키별 설정 맵과 공용 용지(paper).
/// </summary>
public sealed record PrintDocsDeviceBranch(
	IReadOnlyDictionary<string, PrintDocSettings> Docs,
	PrintDocsPaper Paper);
