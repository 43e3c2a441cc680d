// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
}
