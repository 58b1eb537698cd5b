/*
 * Declares the theme choices and UI density options as plain enums.
 */
namespace Garvora.UI.Preferences;

public enum ThemeChoice { System, Light, Dark }

public enum UiDensity { Normal, Large }
