// Stand-in for WPF-UI's cards: CardExpander is an Expander whose content sits in the template part
// "ContentPresenterBorder"; CardControl is a button-like card around its content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class CardExpander : Expander
{
    static CardExpander() => DefaultStyleKeyProperty.OverrideMetadata(typeof(CardExpander), new FrameworkPropertyMetadata(typeof(CardExpander)));
}

public class CardControl : ButtonBase
{
    static CardControl() => DefaultStyleKeyProperty.OverrideMetadata(typeof(CardControl), new FrameworkPropertyMetadata(typeof(CardControl)));
}
