/*
 * Seat states and the actions that can be taken on a seat.
 */
namespace Garvora.Business.Enrollments;

public enum SeatState { Confirmed, Hold, Wait, Seated, Completed, NoShow, Cancelled }
public enum SeatAction { Confirm, Seated, Completed, NoShow, Cancel }
