/*
 * Lists the button kinds; the expiry screen's write-off button uses Primary.
 */
namespace Garvora.Tsd.UI.Common;

public enum ButtonKind { Normal, Primary, Danger }
