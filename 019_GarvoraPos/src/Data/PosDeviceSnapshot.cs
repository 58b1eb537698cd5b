/*
 * Immutable device description: Platform and Screens are required; all other details are optional,
 * defaulting to null except App, which defaults to "pos".
 */
using System.Collections.Generic;

namespace Garvora.Pos.Data {
	/// <summary>
	/// Record equality compares Screens by reference, not element by element.
	/// </summary>
	public sealed record PosDeviceSnapshot(
		string          Platform,
		IReadOnlyList<PosScreenInfo> Screens,
		string?        App            = "pos",
		string?        Type           = null,
		string?        Form           = null,
		string?        OsName         = null,
		string?        OsVersion      = null,
		string?        Manufacturer   = null,
		string?        Model          = null,
		string?        AppVersion     = null,
		int?          ScreenCount    = null,
		bool?         ScreensComplete= null,
		PosWindowInfo ?Window         = null);
}
