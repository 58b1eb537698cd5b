/*
 * Declares PairCodeResult with four members; Code is member zero and so the default value.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garvora.Pos.Icons;

namespace Garvora.Pos.Bridge;

public enum PairCodeResult { Code, Forbidden, Offline, Failed }
