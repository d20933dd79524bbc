/*
 * Declares the button sets and severity kinds a message dialog can use.
 */
using System.Windows;
using System.Windows.Controls;

namespace Punto_de_Venta
{
    public enum MessageButtons
    {
        OkCancel,
        YesNo, Ok
    }

    public enum MessageType
    {
        Info,
        Confirmation,
        Success,
        Warning,
        Error
    }
   
}
