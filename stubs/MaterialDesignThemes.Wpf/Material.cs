// STAND-IN for MaterialDesignThemes.Wpf, which is not served here: HintAssist.Hint,
// RippleAssist.IsCentered, ButtonAssist.CornerRadius and PackIcon with the kinds the older
// version's XAML uses, under the XAML namespace those files name. The hint shows as the control's
// tooltip and the icon as a symbol character; ripple and corner radius are only held.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, (d, e) =>
            {
                // The hint becomes the tooltip, and only when none is already set, whereas
                // Material Design draws it as placeholder text inside the field.
                if (d is FrameworkElement fe && fe.ToolTip == null) fe.ToolTip = e.NewValue;
            }));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
    }

    public static class RippleAssist
    {
        public static readonly DependencyProperty IsCenteredProperty = DependencyProperty.RegisterAttached(
            "IsCentered", typeof(bool), typeof(RippleAssist), new PropertyMetadata(false));

        public static bool GetIsCentered(DependencyObject element) => (bool)element.GetValue(IsCenteredProperty);
        public static void SetIsCentered(DependencyObject element, bool value) => element.SetValue(IsCenteredProperty, value);
    }

    public static class ButtonAssist
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
            "CornerRadius", typeof(CornerRadius), typeof(ButtonAssist), new PropertyMetadata(new CornerRadius()));

        public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
        public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);
    }

    public enum PackIconKind { AccountSearch, Delete, Magnify, Package }

    public class PackIcon : TextBlock
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.Package, (d, _) => ((PackIcon)d).Actualizar()));

        public PackIcon()
        {
            TextAlignment = TextAlignment.Center;
            Actualizar();
        }

        public PackIconKind Kind { get => (PackIconKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

        /// <summary>
        /// Icons are emoji in the text font rather than the library's vector paths.
        /// </summary>
        private void Actualizar() => Text = Kind switch
        {
            PackIconKind.AccountSearch => "👤",
            PackIconKind.Delete => "🗑",
            PackIconKind.Magnify => "🔍",
            _ => "📦",
        };
    }
}
