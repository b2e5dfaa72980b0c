/*
 * Preview value units, square meters or Tkr; SquareMeters is the default.
 */
namespace Valravan.Welvoria.UI.ViewModels;

public enum PreviewValueUnit
{
    SquareMeters,
    Tkr,
}
