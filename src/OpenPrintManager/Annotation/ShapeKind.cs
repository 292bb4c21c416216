/*
 * Names eleven annotation shape kinds, with explicit values 0 through 10.
 */
using System.Windows.Media;
namespace OpenPrintManager.Annotation {
public enum ShapeKind { Rect = 0, Ellipse = 1, Line = 2, Arrow = 3, Pen = 4, Highlight = 5, Text = 6, Mosaic = 7, Marker = 8, Eraser = 9, TextMarker = 10 }
}
