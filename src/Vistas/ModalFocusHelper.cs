using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Punto_de_Venta.Vistas;

/// <summary>
/// Centraliza el foco de teclado para las ventanas modales.
/// Dos capas: <see cref="EnfocarModal"/> mueve el foco en cuanto cada modal se abre o
/// se reactiva; <see cref="ProtegerFoco"/> captura cualquier cambio de foco hacia fuera
/// del modal y lo redirige de inmediato.
/// </summary>
public static class ModalFocusHelper
{
    // Indica si 'hijo' pertenece (recorriendo también los ancestros lógicos) al elemento 'ancestro'.
    public static bool EsDescendienteDe(DependencyObject? hijo, DependencyObject? ancestro)
    {
        // Returns false when either argument is null, so a null modal never captures focus.
        if (hijo is null || ancestro is null) return false;
        DependencyObject? actual = hijo;
        while (actual is not null)
        {
            if (ReferenceEquals(actual, ancestro)) return true;
            // Falls back to the logical parent when there is no visual one, so elements outside
            // the visual tree still reach the modal.
            actual = actual is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(actual) ?? LogicalTreeHelper.GetParent(actual)
                : LogicalTreeHelper.GetParent(actual);
        }
        return false;
    }

    // Mueve el foco al primer control enfocable del modal. Diferido con DispatcherPriority.Input
    // para que la ventana termine de resolver su foco inicial antes de la asignación.
    public static void EnfocarModal(UIElement? modal)
    {
        if (modal is null) return;
        modal.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            modal.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            // If the modal has no focusable child, MoveFocus leaves focus where it was, so the
            // modal itself takes focus.
            if (!modal.IsKeyboardFocusWithin)
            {
                modal.Focus();
                Keyboard.Focus(modal);
            }
        }));
    }

    // Captura la fuga de foco desde el handler GotKeyboardFocus del modal: si el nuevo foco
    // es un DependencyObject que vive fuera del modal, se marca Handled y se redirige al modal.
    public static void ProtegerFoco(KeyboardFocusChangedEventArgs e, UIElement? modalActivo)
    {
        if (modalActivo is null) return;
        // A null NewFocus, meaning focus was cleared, is not redirected.
        if (e.NewFocus is DependencyObject nuevoFoco && !EsDescendienteDe(nuevoFoco, modalActivo))
        {
            // The redirect runs deferred through EnfocarModal, after the current focus change
            // finishes.
            e.Handled = true;
            EnfocarModal(modalActivo);
        }
    }
}
