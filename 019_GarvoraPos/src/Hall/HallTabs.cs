/*
 * Declares GuestPlanPublishState: Published, Skipped or Failed, with Published as the default.
 */
namespace Garvora.Pos.Hall;

public enum GuestPlanPublishState { Published, Skipped, Failed }
