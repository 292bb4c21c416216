/*
 * Lists five snip actions, Copy through Cancel, with fixed values 0 through 4.
 */
using System.Windows;
namespace OpenPrintManager.SnipUi {
public enum SnipAction { Copy = 0, Save = 1, QuickSave = 2, Pin = 3, Cancel = 4 }
}
