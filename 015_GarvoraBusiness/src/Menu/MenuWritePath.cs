namespace Garvora.Business.Menu;

/// <summary>Which write path a menu change goes through.</summary>
public enum MenuWritePath { Signal, ItemPatch }
