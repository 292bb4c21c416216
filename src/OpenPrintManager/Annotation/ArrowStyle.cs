/*
 * Lists eight arrow styles for annotations, with fixed values 0 through 7.
 */
using System;
namespace OpenPrintManager.Annotation {
public enum ArrowStyle { Head = 0, Big = 1, Outline = 2, Double = 3, Numbered = 4, Origin = 5, Taper = 6, Wedge = 7 }
}
