/*
 * Holds everything gathered when photo enhancement is opened, as one immutable record.
 */
namespace Garvora.Business.PhotoEnhance;

public sealed record PhotoEnhanceOpened(PhotoEnhancePhotoRef Photo, PhotoEnhanceCapabilities Capabilities, PhotoEnhanceHistoryPage History, PhotoEnhanceJob Job,
    bool PendingStart, bool PendingApply, PhotoEnhanceProblem Problem);
