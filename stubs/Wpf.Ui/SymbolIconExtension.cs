// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

/// <summary>Gives a new <see cref="SymbolIcon"/> in XAML, as in <c>Icon="{ui:SymbolIcon Add24}"</c>.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public sealed class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    // A new icon each time, since one element can sit in only one place in the tree.
    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
}
