/*
 * Declares PosThemeMode, an enum with two values, Site and Own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

public enum PosThemeMode { Site, Own }

