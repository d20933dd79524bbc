/*
 * Asks for a PIN and stores in Autorizado whether it was accepted, for the caller to read after
 * the dialog closes. While open it blurs its owner window, and OnClosed removes that effect. Enter
 * in the PIN box and the accept button both run ValidarAcceso, which checks the entry against the
 * loaded configuration. A wrong PIN shakes and clears the box, and Escape or cancel close with
 * Autorizado false.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace Punto_de_Venta;

public partial class AutorizacionModal : Window
{
    public bool Autorizado { get; private set; }
    public System.Windows.Media.Effects.BlurEffect _blurEffect;

    public AutorizacionModal()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (Owner != null)
        {
            // The blur is applied only if an Owner was set before the window loaded.
            _blurEffect = new System.Windows.Media.Effects.BlurEffect { Radius = 12, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
            Owner.Effect = _blurEffect;
        }

        PinBox.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Clears whatever effect the owner has, not only the blur set here.
        if (Owner != null)
            Owner.Effect = null;
    }

    private void PinBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            ValidarAcceso();
            e.Handled = true;
        }
    }

    private void ShakePinBox()
    {
        var transform = new System.Windows.Media.TranslateTransform();
        PinBox.RenderTransform = transform;
        // Moves the box 8 pixels right and back, 45 ms each way, three times, for about 270 ms in
        // all.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 8,
            Duration = System.TimeSpan.FromMilliseconds(45),
            AutoReverse = true,
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3)
        };
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => ValidarAcceso();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Autorizado = false;
        Close();
    }

    private void ValidarAcceso()
    {
        // The configuration is loaded again on every attempt rather than kept by the dialog.
        var config = AppConfig.Load(false);
        if (config.ValidarPin(PinBox.Password))
        {
            Autorizado = true;
            Close();
        }
        else
        {
            ErrorMessage.Text = "PIN incorrecto.";
            ShakePinBox();
            PinBox.Clear();
            PinBox.Focus();
        }
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            Autorizado = false;
            Close();
            e.Handled = true;
        }
    }
}
