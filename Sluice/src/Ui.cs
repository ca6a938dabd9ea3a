/*
 * Helpers for XAML bindings: a one-way converter that rounds a number and asks the current ladder
 * for its label, plus small functions that map flags to a visibility or a brush.
 */
using Sluice.Core.Limits;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace Sluice;

public sealed class StepLabelConverter : IValueConverter
{
  /// <summary>
  /// Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4 before Describe is
  /// called.
  /// </summary>
  public object Convert(object value, Type targetType, object parameter, string language) =>
    Ui.Ladder.Describe((int)System.Math.Round(System.Convert.ToDouble(value)));

  public object ConvertBack(object value, Type targetType, object parameter, string language)
    => throw new NotSupportedException();
}

public static class Ui
{
  // Mutable; Step converters resolve it dynamically.
  public static LimitLadder Ladder { get; internal set; } = LimitLadder.Default;

  /// <summary>
  /// Inverted: true collapses the element and false shows it.
  /// </summary>
  public static Visibility Collapsed(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

  public static Brush LimitBrush(bool isLimited) => isLimited ? Services.Theming.LimitedText : Services.Theming.SecondaryText;
}
