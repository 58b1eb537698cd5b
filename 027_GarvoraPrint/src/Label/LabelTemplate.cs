/*
 * Names three label compositions: warehouse, price and shelf.
 */
namespace Garvora.Print.Label;

/// Label composition.
public enum LabelTemplate
{
    Warehouse,
    Price,
    Shelf
}
