using System;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Data
{
    // Houdt een gewijzigd apparaatrapport tegen tot dezelfde vingerafdruk
    // `PosDeviceReport.StableFor` lang onveranderd is gebleven. Een eerste rapport
    // en een ongewijzigd rapport gaan direct door.
    public sealed class PosDeviceReportGate
    {
        private string? _pendingFp;
        private DateTimeOffset _pendingSince;

        /// <summary>
        /// A changed candidate returns Pending until the same fingerprint is offered again at least
        /// StableFor after it first appeared; only then does it return Changed.
        /// </summary>
        public PosDeviceOffer Offer(JsonObject? current, JsonObject candidate, DateTimeOffset now)
        {
            if (current == null)
            {
                _pendingFp = null;
                return PosDeviceOffer.First;
            }
            var fp = PosDeviceReport.Fingerprint(candidate);
            if (fp == PosDeviceReport.Fingerprint(current))
            {
                _pendingFp = null;
                return PosDeviceOffer.Same;
            }
            // A new fingerprint, or one that replaces a different pending one, restarts the wait
            // from now.
            if (_pendingFp != fp)
            {
                _pendingFp = fp;
                _pendingSince = now;
                return PosDeviceOffer.Pending;
            }
            if (now - _pendingSince < PosDeviceReport.StableFor) return PosDeviceOffer.Pending;
            _pendingFp = null;
            return PosDeviceOffer.Changed;
        }
    }
}
