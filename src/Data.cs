/*
 * Sends plain-text status emails over SMTP using the mail settings held in Config. The three
 * public methods differ only in the subject prefix. Each builds a subject from the prefix, the
 * client name and a zero-padded local timestamp, and rejects an empty body. Each then tries port
 * 25 and falls back to port 587, logging through Utils when both fail. enviarMail makes a single
 * attempt with SSL and a 30-second timeout, and turns any exception into a logged false.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace Victoria
{
    public class Data
    {
                public bool envia_info(string msg)
        {
            DateTime date = DateTime.Now;
            // The subject ends in DD-MM-YYYY HH:MM:SS local time, with each part padded by
            // meter_ceros.
            string asunto =  "ESTUP - " + Config.Instance.getCliente() + " - " + meter_ceros(date.Day.ToString(), 2) + "-" + meter_ceros(date.Month.ToString(), 2) + "-" + meter_ceros(date.Year.ToString(), 4) + " " + meter_ceros(date.Hour.ToString(), 2) + ":" + meter_ceros(date.Minute.ToString(), 2) + ":" + meter_ceros(date.Second.ToString(), 2);
            
            // Only the empty string is rejected here; a null msg still goes on to the send
            // attempts.
            if (msg != "")
            {
                // Port 587 is tried only after the port 25 attempt returns false; the result is
                // true if either attempt sends.
                if (enviarMail(asunto, msg, 25))
                {
                    return true;
                }
                else if (enviarMail(asunto, msg, 587))
                {
                    return true;
                }
                else
                {
                    Utils.Instance.logError("Error al realizar el envío del mensaje");
                    return false;
                }
            }
            else
            {
                Utils.Instance.logError("Error al realizar el envío del mensaje");
                return false;
            }
        }

        /// <summary>
        /// Same flow as envia_info; only the ERROR subject prefix differs.
        /// </summary>
        public bool envia_error(string msg)
        {
            DateTime date = DateTime.Now;
            string asunto = "ERROR - " + Config.Instance.getCliente() + " - " + meter_ceros(date.Day.ToString(), 2) + "-" + meter_ceros(date.Month.ToString(), 2) + "-" + meter_ceros(date.Year.ToString(), 4) + " " + meter_ceros(date.Hour.ToString(), 2) + ":" + meter_ceros(date.Minute.ToString(), 2) + ":" + meter_ceros(date.Second.ToString(), 2);

            if (msg != "")
            {
                if (enviarMail(asunto, msg, 25))
                {
                    return true;
                }
                else if (enviarMail(asunto, msg, 587))
                {
                    return true;
                }
                else
                {
                    Utils.Instance.logError("Error al realizar el envío del mensaje");
                    return false;
                }
            }
            else
            {
                Utils.Instance.logError("Error al realizar el envío del mensaje");
                return false;
            }
        }
                
        /// <summary>
        /// Same flow as envia_info; only the ACTUALIZACION subject prefix differs.
        /// </summary>
        public bool envia_actualizacion(string msg)
        {
            DateTime date = DateTime.Now;
            string asunto = "ACTUALIZACION - " + Config.Instance.getCliente() + " - " + meter_ceros(date.Day.ToString(), 2) + "-" + meter_ceros(date.Month.ToString(), 2)  + "-" + meter_ceros(date.Year.ToString(), 4) + " " + meter_ceros(date.Hour.ToString(), 2) + ":" + meter_ceros(date.Minute.ToString(), 2) + ":" + meter_ceros(date.Second.ToString(), 2);
            
            if (msg != "")
            {
                if (enviarMail(asunto, msg, 25))
                {
                    return true;
                }
                else if (enviarMail(asunto, msg, 587))
                {
                    return true;
                }
                else
                {
                    Utils.Instance.logError("Error al realizar el envío del mensaje");
                    return false;
                }
            }
            else
            {
                Utils.Instance.logError("Error al realizar el envío del mensaje");
                return false;
            }
        }

        /// <summary>
        /// Makes one send attempt on the given port. Recipients come from getMail_para split on
        /// semicolons with empty pieces dropped, and each is trimmed, so "a; b;" gives two
        /// addresses. The client and the message are both disposed when the method returns.
        /// </summary>
        private bool enviarMail(string asunto, string msg, int port = 25)
        {
            try
            {
                using SmtpClient SmtpServer = new SmtpClient();
                using MailMessage correo = new MailMessage();
                // getMail_de picks a sender at random on each call, so it is taken once: the login
                // and the From address are the same account.
                string remitente = Config.Instance.getMail_de();
                string[] targets = Config.Instance.getMail_para().Split(";", StringSplitOptions.RemoveEmptyEntries);

                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.Credentials = new NetworkCredential(remitente, Config.Instance.getPass());
                // Timeout is in milliseconds, so 30 seconds per attempt; a failing envia_* call
                // can wait about a minute across both ports.
                SmtpServer.Timeout = 30000;
                SmtpServer.Port = port;
                SmtpServer.EnableSsl = true;
                SmtpServer.Host = Config.Instance.getServidor();

                correo.From = new MailAddress(remitente);
                foreach (string target in targets)
                {
                    correo.To.Add(target.Trim());
                }
                
                correo.Subject = asunto;
                correo.IsBodyHtml = false;
                correo.Body = msg;

                SmtpServer.Send(correo);

                return true;
            }
            catch (Exception e)
            {
                // Any failure, such as a bad address, a refused connection or a timeout, is logged
                // with its message and stack trace and reported as false, so the caller can try
                // the next port.
                Utils.Instance.logError("Error al realizar el envío del mensaje");
                Utils.Instance.logError(e.Message);
                Utils.Instance.logError(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Left-pads dato with zeros up to longitud characters. For example, ("7", 2) gives "07"
        /// and ("12", 2) stays "12".
        /// </summary>
        private string meter_ceros(string dato, int longitud)
        {
            if (dato.Length > longitud)
            {
                dato = dato.Substring(dato.Length - longitud + 1, longitud);
            }

            string texto = dato;
            for (int i = dato.Length; i < longitud; i++)
            {
                texto = "0" + texto;
            }

            return texto;
        }
    }
}
