// The header bar's paint and the text theme that stays readable on it, as Theming.Header works it out.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Sluice.Services;

public sealed record HeaderLook(Brush Background, ElementTheme Theme);
