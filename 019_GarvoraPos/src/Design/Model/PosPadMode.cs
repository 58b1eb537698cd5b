/*
 * Declares PosPadMode with three members; Pad is the default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

public enum PosPadMode { Pad, Fold, Keep }
