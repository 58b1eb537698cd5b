/*
 * Reservation actions, each with a matching notice, plus notices for rejected, unknown, failed and
 * not-found outcomes.
 */
namespace Garvora.Business.Reservations;

public enum RsvAction { Confirm, Decline, Seat, Complete, NoShow, Cancel, Move, Table }
public enum RsvNotice { Confirmed, Declined, Seated, Completed, NoShow, Cancelled, Moved, Table, Rejected, Unknown, Failed, NotFound }
