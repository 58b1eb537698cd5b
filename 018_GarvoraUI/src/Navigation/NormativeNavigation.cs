/*
 * Declares the navigation modes and the three placements navigation can take.
 */
using System.Windows;

namespace Garvora.UI.Navigation;

public enum NavMode
{
    Adaptive,
    Bottom
}

public enum NavPlacement { Left, Top, Bottom }
