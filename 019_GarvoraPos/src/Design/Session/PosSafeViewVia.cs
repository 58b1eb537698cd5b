/*
 * Declares PosSafeViewVia with two members; Arg is the default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Pos.Design.Session;

public enum PosSafeViewVia { Arg, Taps }
