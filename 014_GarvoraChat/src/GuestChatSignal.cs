using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Chat;
