namespace Garvora.Business.Images;

/// <summary>
/// StillRunning and Timeout are values of their own, apart from Failed.
/// </summary>
public enum AiFailure { Budget, StillRunning, Timeout, Failed }

/// <summary>The owner-facing state of the photo-enhance strip — what the tile shows about this item.</summary>
public enum PhotoEnhanceTileState { Hidden, SaveFirst, Offer, Running, Ready, Failed, TuneOnly }
