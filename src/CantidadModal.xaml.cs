/*
 * Asks for a positive quantity for the named product and exposes it in CantidadResult, with
 * Confirmado telling the caller whether it was accepted. On load it animates the content, blurs
 * the owner and selects the default 1, and closing removes the owner's effect. Enter or the accept
 * button run Confirmar, while Escape or cancel close without confirming.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace Punto_de_Venta;

public partial class CantidadModal : Window
{
    /// <summary>
    /// Stays 1 unless Confirmar accepts a value, so it still reads 1 after a cancel.
    /// </summary>
    public decimal CantidadResult { get; private set; } = 1m;
    public bool Confirmado { get; private set; }
    private System.Windows.Media.Effects.BlurEffect? _blurEffect;

    public CantidadModal(string nombreProducto)
    {
        InitializeComponent();
        ProductTitleText.Text = nombreProducto;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        MainWindow.AnimarEntradaElemento(this.Content as System.Windows.UIElement);
        if (Owner != null)
        {
            _blurEffect = new System.Windows.Media.Effects.BlurEffect { Radius = 12, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
            Owner.Effect = _blurEffect;
        }

        QuantityBox.Text = "1";
        QuantityBox.Focus();
        QuantityBox.SelectAll();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (Owner != null)
            Owner.Effect = null;
    }

    private void QuantityBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Confirmar();
            e.Handled = true;
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => Confirmar();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmado = false;
        Close();
    }

    private void Confirmar()
    {
        // Commas become dots and the text is parsed with the invariant culture, so " 2,5 " gives
        // 2.5. Zero, negative numbers and text that does not parse leave the dialog open with the
        // text selected.
        if (decimal.TryParse(QuantityBox.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var cantidad) && cantidad > 0)
        {
            CantidadResult = cantidad;
            Confirmado = true;
            Close();
        }
        else
        {
            QuantityBox.SelectAll();
            QuantityBox.Focus();
        }
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            Confirmado = false;
            Close();
            e.Handled = true;
        }
    }
}
