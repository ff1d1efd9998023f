/*
 * Sends a MailMessage over SMTP with credentials read from configuration, choosing between the
 * company's own account and a shared fallback account. TieneCuentaPropia decides which account
 * applies, Enviar resolves the user, encoded password, host and port and sends synchronously, and
 * Decodificar turns each stored password back into text. When no usable account exists,
 * SinCuentaCorreoException carries the AyudaSinCuenta setup instructions as its message.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;


namespace WellaVan.Services
{
    public class SinCuentaCorreoException : Exception
    {
        public SinCuentaCorreoException()
            : base(CorreoSmtp.AyudaSinCuenta) { }
    }
    public static class CorreoSmtp
    {
        public const string CuentaTelsalix = "cuenta.compartida@correo.example";
        public const string AyudaSinCuenta = "Esta empresa no tiene una cuenta de correo propia para mandar mails desde la web. Para configurarla: en Telsalix, Configuración, solapa Generales, recuadro \"Cuenta de Correo para enviar PDF's\", elegí el tipo de cuenta, cargá el mail y la contraseña (si es Gmail, una contraseña de aplicación) y tocá OK. Después, en el servidor, tocá Generar en la configuración de Telsalix Web.";

        /// <summary>
        /// Blank or whitespace-only users count as no account, and so does the shared address in
        /// any letter case.
        /// </summary>
        public static bool TieneCuentaPropia(Microsoft.Extensions.Configuration.IConfiguration config)
        {
            string user = (config["Smtp:User"] ?? "").Trim();
            return user != "" && !user.Equals(CuentaTelsalix, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// With no own account and permitirTelsalix false, this throws before touching the message,
        /// so mensaje.From stays unchanged.
        /// </summary>
        public static void Enviar(Microsoft.Extensions.Configuration.IConfiguration config,
                                  System.Net.Mail.MailMessage mensaje, string nombre, bool permitirTelsalix = false)
        {
            string smtpUser, smtpPass, smtpHost, smtpPortRaw;
            if (TieneCuentaPropia(config))
            {
                smtpUser = (config["Smtp:User"] ?? "").Trim();
                smtpPass = Decodificar(config["Smtp:Password"]);
                smtpHost = (config["Smtp:Host"] ?? "").Trim();
                smtpPortRaw = config["Smtp:Port"] ?? "";
            }
            else if (permitirTelsalix)
            {
                smtpUser = (config["SmtpTelsalix:User"] ?? "").Trim();
                smtpPass = Decodificar(config["SmtpTelsalix:Password"]);
                // At this point Smtp:User is blank or the shared address, so this fallback can
                // only pick up the shared account.
                if (smtpUser == "") { smtpUser = (config["Smtp:User"] ?? "").Trim(); smtpPass = Decodificar(config["Smtp:Password"]); }
                smtpHost = "smtp.gmail.com";
                smtpPortRaw = "587";
                if (smtpUser == "") throw new SinCuentaCorreoException();
            }
            else throw new SinCuentaCorreoException();

            // Host and port are forced only in the fallback branch; an own account with a blank
            // host also ends up on Gmail.
            if (smtpHost == "") smtpHost = "smtp.gmail.com";
            if (smtpHost.Equals("smtp.live.com", StringComparison.OrdinalIgnoreCase))
                smtpHost = "smtp-mail.outlook.com";
            // A blank, non-numeric, zero or negative port becomes 587, so "abc" or "0" both yield
            // 587.
            if (!int.TryParse(smtpPortRaw.Trim(), out int smtpPort) || smtpPort <= 0)
                smtpPort = 587;
            // 465 es SMTPS: con este cliente vale mas el STARTTLS del 587
            if (smtpPort == 465)
                smtpPort = 587;
            // A blank display name falls back to the sending address itself.
            mensaje.From = new System.Net.Mail.MailAddress(smtpUser,
                string.IsNullOrWhiteSpace(nombre) ? smtpUser : nombre.Trim());
            var cliente = new System.Net.Mail.SmtpClient(smtpHost, smtpPort);
            cliente.Credentials = new System.Net.NetworkCredential(smtpUser, smtpPass);
            cliente.EnableSsl = (smtpPort != 25);  // SSL para 587/465; desactivado para 25
            cliente.Timeout = 30000;  // 30s para no colgar el request
            using (cliente)
            {
                cliente.Send(mensaje);
            }
        }
        /// <summary>
        /// Returns an empty string for null or empty input rather than throwing.
        /// </summary>
        public static string Decodificar(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return "";
            var sb = new System.Text.StringBuilder();
            // The text is read in 5-character blocks with a shorter final block, so 12 characters
            // give blocks of 5, 5 and 2; non-numeric blocks are skipped silently.
            for (int i = 0; i < texto.Length; i += 5)
            {
                int len = Math.Min(5, texto.Length - i);
                string bloque = texto.Substring(i, len);
                if (long.TryParse(bloque, out long valor))
                {
                    long ch = (valor - 8528) / 32;
                    sb.Append((char)ch);
                }
            }
            return sb.ToString();
        }
    }
}
