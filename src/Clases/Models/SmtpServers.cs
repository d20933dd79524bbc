/*
 * Supplies a fixed list of three SMTP presets. Each Fill call builds a new list in which every
 * entry uses port 587; server is only a display label, while host and port give the connection
 * target.
 */
using System.Collections.Generic;

namespace Punto_de_Venta.Clases.Models
{
    class SmtpServers
    {
        public string host { get; set; }
        public int port { get; set; }
        public string server { get; set; }

        public List<SmtpServers> Fill()
        {
            List<SmtpServers> lst_configs = new List<SmtpServers>();

            // Each preset gets its own object so the list entries do not alias one another.
            SmtpServers smtp = new SmtpServers();
            smtp.host = "smtp-mail.outlook.com";
            smtp.port = 587;
            smtp.server = "Microsoft Outlook";
            lst_configs.Add(smtp);

            smtp = new SmtpServers();
            smtp.host = "smtp.gmail.com";
            smtp.port = 587;
            smtp.server = "GMail";
            lst_configs.Add(smtp);

            smtp = new SmtpServers();
            smtp.host = "smtp.1and1.mx";
            smtp.port = 587;
            smtp.server = "BelvaVio Servers";
            lst_configs.Add(smtp);

            return lst_configs;
        }
    }
}
