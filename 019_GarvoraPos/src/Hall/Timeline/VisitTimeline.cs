/*
 * Declares the timeline enums. TimelineDraftError starts at None, so an unset draft error reports
 * no error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Pos.Hall.Timeline;

public enum BillMergeKind { Pull, Push, Move }

public enum TimelineBarKind { Reservation, Seating }

public enum TimelineDraftError { None, NameRequired, Overlap, BadParty, BadDuration }
