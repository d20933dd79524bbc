/*
 * Builds three HTML email bodies as strings: a welcome message after sign-up, a recovery message
 * listing the account data, and an alert for a sign-in from a new installation. Each method first
 * passes the caller's values through WebUtility.HtmlEncode, then concatenates them into a fixed
 * layout made of nested tables with inline styles. That layout is a centred 600-pixel column with
 * a blue header holding the logo and sales phone, a heading and callout panel, an account-data
 * block with a link button, and a grey contact footer. The methods share no state and may be
 * called in any order; each returns the finished document and sends nothing itself.
 */
using System;
using System.Net;

namespace Punto_de_Venta.opciones
{
    /// <summary>
    /// Holds no fields, so one instance can build any number of messages and calls never affect
    /// each other. Each method carries its own full copy of the markup, and the copies differ only
    /// in the heading, the callout text, the data block title and which values are listed. A change
    /// to the shared header, button or footer must therefore be repeated in all three methods to
    /// keep the messages alike.
    /// </summary>
    class mailTheme
    {
        /// <summary>
        /// Returns the sign-up welcome page. The user name, display name, phone and password appear
        /// under the heading that calls it one account for everything; only these four values vary
        /// between calls, and the rest of the document is the same every time.
        /// </summary>
        public string mailRegistro(string usuario, string nombre, string telefono, string password)
        {
            // Encoding happens before any concatenation. Characters with meaning in HTML become
            // entities, so a value typed as A & <B> reaches the page as A &amp; &lt;B&gt; and
            // shows literally instead of being read as a tag. The values are placed only in
            // element text, never inside an attribute.
            usuario = WebUtility.HtmlEncode(usuario);
            // Each parameter is reassigned to its encoded form, so every later use in the method
            // sees only the escaped text and no raw copy remains in scope.
            nombre = WebUtility.HtmlEncode(nombre);
            // The phone is inserted as free text and is not checked for digits or format here, so
            // it gets the same encoding as the names.
            telefono = WebUtility.HtmlEncode(telefono);
            // The password goes through the same encoding and then appears in the body as readable
            // text next to the other three values.
            password = WebUtility.HtmlEncode(password);
            // The whole page is one expression of string literals joined with +. Attributes use
            // single quotes so the markup can sit inside C# double-quoted literals without
            // escaping. The four encoded values are the only variables, spliced into the
            // paragraphs labelled Usuario, Nombre, Telefono and Contraseña. The HTML comments
            // inside the literal, such as content and COLUMN WRAP, travel with the output and only
            // mark sections. The head links the Lato font from a stylesheet, and the wrapper falls
            // back to Serif where that font does not load.
            string mailBox = "<!DOCTYPE html>"+
                "<html>"+
                    "<head>"+
                        "<meta name='viewport' content='width=device-width'/>"+
                        "<meta http-equiv='Content-Type' content='text/html; charset=UTF-8'/>"+
                        "<title>BelvaVio Factura</title>"+
                        "<link href='http://fonts.googleapis.com/css?family=Lato' rel='stylesheet' type='text/css'>"+
                    "</head>"+
                    "<body bgcolor='#FFFFFF' topmargin='0' leftmargin='0' marginheight='0' marginwidth='0'>"+
                        "<div style='width:600px;font-family:Lato,Serif;margin-left:auto;margin-right:auto'>"+
                            "<table width='600px' bgcolor='#01b5ff'>"+
                                    "<tr>"+
                                        "<td></td>"+
                                        "<td>"+
                                            "<div class='content'>"+
                                                "<table bgcolor='#01b5ff' class=''>"+
                                                    "<tr>"+
                                                        "<td><img src='http://factura.example/images/logo-mini.png'/></td>"+
                                                        "<td style='color:yellow;' align='right'><h4 class='collapse color_yellow'>Ventas y soporte técnico:(555)555 0100</h4></td>"+
                                                "</tr>"+
                                                "</table>"+
                                            "</div>"+
                                        "</td>"+
                                        "<td></td>"+
                                    "</tr>"+
                            "</table>"+
                                    "<table class='body-wrap'>"+
                                            "<tr>"+
                                                "<td></td>"+
                                                "<td class='container' bgcolor='#FFFFFF'>"+
                                                    "<!--content-->"+
                                                        "<div class='content'>"+
                                                            "<table><tr><td><h1>¡Gracias por registrarte!</h1><p style='margin-bottom:10px;font-weight:400;font-size: 14px;font-size:18px;'>Te damos la bienvenida a BelvaVio Factura</p><!--Callout Panel--><p style='background-color:#ECF8FF;margin-bottom:10px;font-weight:400;font-size: 14px;line-height:1.6;'>Con nuestro sistema de facturación electrónica podras facturar desde tu equipo como si estuvieras en linea,pero con la rapidéz de un sistema de escritorio. Además,cuando necesites facturar en nuestro sitio web lo puedes hacer con la misma cuenta.<a href='https://factura.example'>factura.example</a></p><!--/Callout Panel--></td></tr></table></div><!--COLUMN WRAP-->"+
                                                            "<div class='column-wrap'>"+
                                                                "<div class='column'>"+
                                                                    "<table align='left'><tr><td>"+
                                                                            "<h3>Una sola cuenta para todo</h3><p>Usuario: " + usuario + "</p><p>Nombre:" + nombre + "</p><p>Telefono:" + telefono + "</p><p>Contraseña:" + password + "</p><p style='margin-bottom:10px;font-weight:400;font-size: 14px;font-size:16px;'>Al ser cliente BelvaVio tienes protegidos tus datos de usuario,ya que ciframos tu informacion con SSL/TLS. También,podrás respaldar toda tu informacion de manera online,y si pierdes tu equipo recuperarla muy facilmente.</p><a href='https://factura.example' style='border:none;-moz-box-shadow:0 5px 0 0 #02668F;-webkit-box-shadow:0 5px 0 0 #02668F;box-shadow:0 5px 0 0 #02668F;background-color:#01b5ff;-moz-border-radius:10px;-webkit-border-radius:10px;border-radius:4px;display:inline-block;cursor:pointer;color:#fff;font-size:20px;font-weight:700;padding:8px 24px;text-decoration:none;width:92%;margin-top:10px;margin-bottom:20px'>Click aquí para ir a factura.example&raquo;</a></td></tr></table>"+
                                                                "</div>"+
                                                                "<div>"+
                                                                    "<table align='center' style='background-color: lightgray'>"+
                                                                        "<tr>"+
                                                                            "<td><!--social&contact-->"+
                                                                                "<table bgcolor='' class='social' width='600px'>"+
                                                                                    "<tr>"+
                                                                                        "<td>"+
                                                                                            "<table align='center' width='400'>"+
                                                                                            "<tr>"+
                                                                                                "<td>"+
                                                                                                    "<h4>Contactanos:</h4>"+
                                                                                                    "<p><a href='https://www.facebook.com/pages/Ejemplo/000000000000000?fref=ts' style='padding: 3px 7px;font-size: 12px;margin-bottom: 10px;text-decoration: none;color: #FFF;font-weight: 700;display: block;text-align: center;background-color:#3B5998!important'>Facebook</a><a href='https://twitter.com/EjemploMx' style='padding: 3px 7px;font-size: 12px;margin-bottom: 10px;text-decoration: none;color: #FFF;font-weight: 700;display: block;text-align: center;background-color:red!important'>Twitter</a></p>"+
                                                                                                    "<p>"+
                                                                                                        "Teléfono:<strong>01(555)555-0100</strong><br/>"+
                                                                                                        "Email:<strong><a href='mailto:contacto@factura.example'>"+
                                                                                                        "contacto@factura.example</a></strong>"+
                                                                                                    "</p>"+
                                                                                                "</td>"+
                                                                                            "</tr>"+
                                                                                            "</table>"+
                                                                                        "</td>"+
                                                                                    "</tr>"+
                                                                                "</table>"+
                                                                                "<!--/social&contact--></td>"+
                                                                        "</tr>"+
                                                                    "</table>"+
                                                                "</div>"+
                                                                "<div class='clear'></div>"+
                                                            "</div>"+
                                                        "<!--/COLUMN WRAP-->"+
                                                "</td>"+
                                                "<td></td>"+
                                            "</tr>"+
                                    "</table>"+
                        "</div>" +
                    "</body>" +
                "</html>";

            // Returns the markup as text; nothing is sent, saved or logged here.
            return mailBox;
        }

        /// <summary>
        /// Builds the recovery message. It takes the same four values as mailRegistro and uses the
        /// same layout. Only the heading, the subtitle, the callout and the data block title
        /// change. The callout says the mail was sent to recover the account password and advises
        /// changing it if the reader did not ask for it. The data block is titled Datos de la
        /// cuenta instead of the one-account heading.
        /// </summary>
        public string mailRecovery(string usuario, string nombre, string telefono, string password)
        {
            // Same escaping as in mailRegistro, again done before the values are concatenated,
            // because a value holding < or & would otherwise change the page structure.
            usuario = WebUtility.HtmlEncode(usuario);
            // Display name is encoded the same way; the parameter is overwritten, so the raw text
            // is not used below.
            nombre = WebUtility.HtmlEncode(nombre);
            // Phone text is encoded like the rest, since it is inserted unchanged into a
            // paragraph.
            telefono = WebUtility.HtmlEncode(telefono);
            // The password is escaped and then printed as readable text in the Contraseña
            // paragraph, exactly as in the welcome message.
            password = WebUtility.HtmlEncode(password);
            // The header table uses empty cells on either side of the logo cell, and the body-wrap
            // table does the same around the white content cell. This markup matches mailRegistro
            // character for character except for the texts in the first content table and the data
            // block title. The link button, the SSL/TLS paragraph and the contact footer are
            // shared copies, so edits to any of them belong here, in mailRegistro and in
            // mailSesion alike.
            string mailBox = "<!DOCTYPE html>"+
                "<html>"+
                    "<head>"+
                        "<meta name='viewport' content='width=device-width'/>"+
                        "<meta http-equiv='Content-Type' content='text/html; charset=UTF-8'/>"+
                        "<title>BelvaVio Factura</title>"+
                        "<link href='http://fonts.googleapis.com/css?family=Lato' rel='stylesheet' type='text/css'>"+
                    "</head>"+
                    "<body bgcolor='#FFFFFF' topmargin='0' leftmargin='0' marginheight='0' marginwidth='0'>"+
                        "<div style='width:600px;font-family:Lato,Serif;margin-left:auto;margin-right:auto'>"+
                            "<table width='600px' bgcolor='#01b5ff'>"+
                                    "<tr>"+
                                        "<td></td>"+
                                        "<td>"+
                                            "<div class='content'>"+
                                                "<table bgcolor='#01b5ff' class=''>"+
                                                    "<tr>"+
                                                        "<td><img src='http://factura.example/images/logo-mini.png'/></td>"+
                                                        "<td style='color:yellow;' align='right'><h4 class='collapse color_yellow'>Ventas y soporte técnico:(555)555 0100</h4></td>"+
                                                "</tr>"+
                                                "</table>"+
                                            "</div>"+
                                        "</td>"+
                                        "<td></td>"+
                                    "</tr>"+
                            "</table>"+
                                    "<table class='body-wrap'>"+
                                            "<tr>"+
                                                "<td></td>"+
                                                "<td class='container' bgcolor='#FFFFFF'>"+
                                                    "<!--content-->"+
                                                        "<div class='content'>"+
                                                            "<table><tr><td><h1>¡Estamos para ayudarte!</h1><p style='margin-bottom:10px;font-weight:400;font-size: 14px;font-size:18px;'>Recuperación de datos BelvaVio Factura</p><!--Callout Panel--><p style='background-color:#ECF8FF;margin-bottom:10px;font-weight:400;font-size: 14px;line-height:1.6;'>Este correo electrónico fue enviado para recuperar la contraseña de tu cuenta BelvaVio Factura. Si tú no solicitaste este correo electrónico probablemente alguien más intenta acceder a tus datos,por lo que recomendamos cambiar la contraseña cuanto antes. En caso contrario hacer caso omiso a esta recomendación.</p><!--/Callout Panel--></td></tr></table></div><!--COLUMN WRAP-->"+
                                                            "<div class='column-wrap'>"+
                                                                "<div class='column'>"+
                                                                    "<table align='left'><tr><td>"+
                                                                            "<h3>Datos de la cuenta</h3><p>Usuario: " + usuario + "</p><p>Nombre:" + nombre + "</p><p>Telefono:" + telefono + "</p><p>Contraseña:" + password + "</p><p style='margin-bottom:10px;font-weight:400;font-size: 14px;font-size:16px;'>Al ser cliente BelvaVio tienes protegidos tus datos de usuario,ya que ciframos tu informacion con SSL/TLS. También,podrás respaldar toda tu informacion de manera online,y si pierdes tu equipo recuperarla muy facilmente.</p><a href='https://factura.example' style='border:none;-moz-box-shadow:0 5px 0 0 #02668F;-webkit-box-shadow:0 5px 0 0 #02668F;box-shadow:0 5px 0 0 #02668F;background-color:#01b5ff;-moz-border-radius:10px;-webkit-border-radius:10px;border-radius:4px;display:inline-block;cursor:pointer;color:#fff;font-size:20px;font-weight:700;padding:8px 24px;text-decoration:none;width:92%;margin-top:10px;margin-bottom:20px'>Click aquí para ir a factura.example&raquo;</a></td></tr></table>"+
                                                                "</div>"+
                                                                "<div>"+
                                                                    "<table align='center' style='background-color: lightgray'>"+
                                                                        "<tr>"+
                                                                            "<td><!--social&contact-->"+
                                                                                "<table bgcolor='' class='social' width='600px'>"+
                                                                                    "<tr>"+
                                                                                        "<td>"+
                                                                                            "<table align='center' width='400'>"+
                                                                                            "<tr>"+
                                                                                                "<td>"+
                                                                                                    "<h4>Contactanos:</h4>"+
                                                                                                    "<p><a href='https://www.facebook.com/pages/Ejemplo/000000000000000?fref=ts' style='padding: 3px 7px;font-size: 12px;margin-bottom: 10px;text-decoration: none;color: #FFF;font-weight: 700;display: block;text-align: center;background-color:#3B5998!important'>Facebook</a><a href='https://twitter.com/EjemploMx' style='padding: 3px 7px;font-size: 12px;margin-bottom: 10px;text-decoration: none;color: #FFF;font-weight: 700;display: block;text-align: center;background-color:red!important'>Twitter</a></p>"+
                                                                                                    "<p>"+
                                                                                                        "Teléfono:<strong>01(555)555-0100</strong><br/>"+
                                                                                                        "Email:<strong><a href='mailto:contacto@factura.example'>"+
                                                                                                        "contacto@factura.example</a></strong>"+
                                                                                                    "</p>"+
                                                                                                "</td>"+
                                                                                            "</tr>"+
                                                                                            "</table>"+
                                                                                        "</td>"+
                                                                                    "</tr>"+
                                                                                "</table>"+
                                                                                "<!--/social&contact--></td>"+
                                                                        "</tr>"+
                                                                    "</table>"+
                                                                "</div>"+
                                                                "<div class='clear'></div>"+
                                                            "</div>"+
                                                        "<!--/COLUMN WRAP-->"+
                                                "</td>"+
                                                "<td></td>"+
                                            "</tr>"+
                                    "</table>"+
                        "</div>" +
                    "</body>" +
                "</html>";

            // Returns the finished recovery page as a single string.
            return mailBox;
        }

        /// <summary>
        /// Builds the sign-in alert. It takes only the user name and display name, so the data
        /// block lists two lines and carries no phone or password. The callout states that the
        /// account was used from a new installation and asks the reader to report it if they did
        /// not sign in.
        /// </summary>
        public string mailSesion(string usuario, string nombre)
        {
            // Only two values are encoded here, matching the two that appear in the body.
            usuario = WebUtility.HtmlEncode(usuario);
            // The display name is escaped before use, like the user name above, so both inserted
            // values are safe to place as element text.
            nombre = WebUtility.HtmlEncode(nombre);
            // Same header, link button and contact footer as the other two methods. The data block
            // goes straight from the Nombre paragraph to the SSL/TLS paragraph, since this message
            // has no phone or password line. The heading and callout carry the alert wording
            // instead of the welcome or recovery texts.
            string mailBox = "<!DOCTYPE html>"+
                "<html>"+
                    "<head>"+
                        "<meta name='viewport' content='width=device-width'/>"+
                        "<meta http-equiv='Content-Type' content='text/html; charset=UTF-8'/>"+
                        "<title>BelvaVio Factura</title>"+
                        "<link href='http://fonts.googleapis.com/css?family=Lato' rel='stylesheet' type='text/css'>"+
                    "</head>"+
                    "<body bgcolor='#FFFFFF' topmargin='0' leftmargin='0' marginheight='0' marginwidth='0'>"+
                        "<div style='width:600px;font-family:Lato,Serif;margin-left:auto;margin-right:auto'>"+
                            "<table width='600px' bgcolor='#01b5ff'>"+
                                    "<tr>"+
                                        "<td></td>"+
                                        "<td>"+
                                            "<div class='content'>"+
                                                "<table bgcolor='#01b5ff' class=''>"+
                                                    "<tr>"+
                                                        "<td><img src='http://factura.example/images/logo-mini.png'/></td>"+
                                                        "<td style='color:yellow;' align='right'><h4 class='collapse color_yellow'>Ventas y soporte técnico:(555)555 0100</h4></td>"+
                                                "</tr>"+
                                                "</table>"+
                                            "</div>"+
                                        "</td>"+
                                        "<td></td>"+
                                    "</tr>"+
                            "</table>"+
                                    "<table class='body-wrap'>"+
                                            "<tr>"+
                                                "<td></td>"+
                                                "<td class='container' bgcolor='#FFFFFF'>"+
                                                    "<!--content-->"+
                                                        "<div class='content'>"+
                                                            "<table><tr><td><h1>¡Alertas BelvaVio!</h1><p style='margin-bottom:10px;font-weight:400;font-size: 14px;font-size:18px;'>Alerta de inicio de sesion</p><!--Callout Panel--><p style='background-color:#ECF8FF;margin-bottom:10px;font-weight:400;font-size: 14px;line-height:1.6;'>Se inicio sesion con tu cuenta BelvaVio Factura en una nueva instalacion, si no fuiste tu favor de reportarlo.</p><!--/Callout Panel--></td></tr></table></div><!--COLUMN WRAP-->"+
                                                            "<div class='column-wrap'>"+
                                                                "<div class='column'>"+
                                                                    "<table align='left'><tr><td>"+
                                                                            "<h3>Datos de la cuenta</h3><p>Usuario: " + usuario + "</p><p>Nombre:" + nombre + "</p><p style='margin-bottom:10px;font-weight:400;font-size: 14px;font-size:16px;'>Al ser cliente BelvaVio tienes protegidos tus datos de usuario,ya que ciframos tu informacion con SSL/TLS. También,podrás respaldar toda tu informacion de manera online,y si pierdes tu equipo recuperarla muy facilmente.</p><a href='https://factura.example' style='border:none;-moz-box-shadow:0 5px 0 0 #02668F;-webkit-box-shadow:0 5px 0 0 #02668F;box-shadow:0 5px 0 0 #02668F;background-color:#01b5ff;-moz-border-radius:10px;-webkit-border-radius:10px;border-radius:4px;display:inline-block;cursor:pointer;color:#fff;font-size:20px;font-weight:700;padding:8px 24px;text-decoration:none;width:92%;margin-top:10px;margin-bottom:20px'>Click aquí para ir a factura.example&raquo;</a></td></tr></table>"+
                                                                "</div>"+
                                                                "<div>"+
                                                                    "<table align='center' style='background-color: lightgray'>"+
                                                                        "<tr>"+
                                                                            "<td><!--social&contact-->"+
                                                                                "<table bgcolor='' class='social' width='600px'>"+
                                                                                    "<tr>"+
                                                                                        "<td>"+
                                                                                            "<table align='center' width='400'>"+
                                                                                            "<tr>"+
                                                                                                "<td>"+
                                                                                                    "<h4>Contactanos:</h4>"+
                                                                                                    "<p><a href='https://www.facebook.com/pages/Ejemplo/000000000000000?fref=ts' style='padding: 3px 7px;font-size: 12px;margin-bottom: 10px;text-decoration: none;color: #FFF;font-weight: 700;display: block;text-align: center;background-color:#3B5998!important'>Facebook</a><a href='https://twitter.com/EjemploMx' style='padding: 3px 7px;font-size: 12px;margin-bottom: 10px;text-decoration: none;color: #FFF;font-weight: 700;display: block;text-align: center;background-color:red!important'>Twitter</a></p>"+
                                                                                                    "<p>"+
                                                                                                        "Teléfono:<strong>01(555)555-0100</strong><br/>"+
                                                                                                        "Email:<strong><a href='mailto:contacto@factura.example'>"+
                                                                                                        "contacto@factura.example</a></strong>"+
                                                                                                    "</p>"+
                                                                                                "</td>"+
                                                                                            "</tr>"+
                                                                                            "</table>"+
                                                                                        "</td>"+
                                                                                    "</tr>"+
                                                                                "</table>"+
                                                                                "<!--/social&contact--></td>"+
                                                                        "</tr>"+
                                                                    "</table>"+
                                                                "</div>"+
                                                                "<div class='clear'></div>"+
                                                            "</div>"+
                                                        "<!--/COLUMN WRAP-->"+
                                                "</td>"+
                                                "<td></td>"+
                                            "</tr>"+
                                    "</table>"+
                        "</div>" +
                    "</body>" +
                "</html>";
            // Returns the alert page; as with the other two methods, the caller decides where the
            // string goes.
            return mailBox;
        }
    }
}
