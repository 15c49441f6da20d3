/*
 * Runs a tray-icon Windows Forms program that hosts a loopback HTTP listener on port 54321. Main
 * starts the listener loop on a thread-pool task and then runs the message loop until Exit is
 * chosen from the tray menu. Requests are handled one at a time: GET /ping answers OK, and POST
 * /sign reads the raw PDF body plus the X-Pdf-Folder and X-File-Name headers and signs it through
 * PdfPadesSigner. The signed PDF is returned with the stored name in a response header. Every
 * response carries cross-origin headers so a browser page can call the service.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace PdfSignerService
{
    class Program
    {
        /// <summary>
        /// Only the loopback address is bound; HttpListener prefixes must end with a slash.
        /// </summary>
        const string Url = "http://127.0.0.1:54321/";

        [STAThread]
        static void Main(string[] args)
        {
            Log("SERVICE", "Start ZenveRio");

            // Pokreni server u pozadini
            System.Threading.Tasks.Task.Run(() => StartServer());

            // Inicijalizuj tray ikonu
            NotifyIcon trayIcon = new NotifyIcon();
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenveRio.ico");
            // Falls back to a stock icon when the .ico file is not beside the executable.
            if (File.Exists(iconPath))
            {
                trayIcon.Icon = new Icon(iconPath);
            }
            else
            {
                trayIcon.Icon = SystemIcons.Application; // fallback ikona
            }

            trayIcon.Text = "ZenveRio Service";
            trayIcon.Visible = true;

            // Dodaj context menu
            var menu = new ContextMenuStrip();
            menu.Items.Add("Servis radi", null, (s, e) => { MessageBox.Show("ZenveRio radi na " + Url); });
            // The icon is hidden before exit so it does not linger in the tray.
            menu.Items.Add("Izlaz", null, (s, e) => { trayIcon.Visible = false; Application.Exit(); });

            trayIcon.ContextMenuStrip = menu;
            trayIcon.DoubleClick += (s, e) => { MessageBox.Show("ZenveRio radi na " + Url); };

            // Runs without a form, so the process lives until Application.Exit is called from the
            // menu.
            Application.Run();
        }

        static void StartServer()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);

            // When Start fails, for example because the port is taken, the error is logged and the
            // task ends while the tray icon stays.
            try
            {
                listener.Start();
                Log("SERVICE", "ZenveRio radi na " + Url);
            }
            catch (Exception ex)
            {
                Log("SERVICE_START", ex.ToString());
                return;
            }

            // GetContext blocks, and each request is handled before the next is accepted, so a
            // sign call waiting on the certificate dialog holds the others.
            while (true)
            {
                try
                {
                    var ctx = listener.GetContext();
                    HandleRequest(ctx);
                }
                catch (Exception ex)
                {
                    Log("SERVICE_LOOP", ex.ToString());
                }
            }
        }

        static void HandleRequest(HttpListenerContext ctx)
        {
            // Headers are added before routing so every reply carries them, including preflight
            // and 404.
            AddCorsHeaders(ctx.Response);

            // The path is lowercased so "/Sign" matches, while the method comparison stays exact.
            string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();

            // Browser preflight requests get 204 on any path.
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            if (ctx.Request.HttpMethod == "GET" && path == "/ping")
            {
                WriteText(ctx.Response, 200, "OK");
                return;
            }

            if (ctx.Request.HttpMethod == "POST" && path == "/sign")
            {
                HandleSign(ctx);
                return;
            }

            WriteText(ctx.Response, 404, "Not found");
        }

        static void HandleSign(HttpListenerContext ctx)
        {
            try
            {
                // Rejects an empty body as well as an unknown length, which is reported as -1.
                if (ctx.Request.ContentLength64 <= 0)
                {
                    WriteText(ctx.Response, 400, "Nema PDF sadržaja.");
                    return;
                }

                byte[] pdf;
                using (var ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    pdf = ms.ToArray();
                }

                // A missing header is null; a null folder means no stored name and no QR code.
                string pdfFolder = ctx.Request.Headers["X-Pdf-Folder"];
                string clientFileName = ctx.Request.Headers["X-File-Name"];

                var (signedPdf, storedFileName) = PdfPadesSigner.SignPdf(pdf, pdfFolder, clientFileName);

                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/pdf";

                // *** BITNO: pošalji stvarni stored filename u zaglavlju ***
                ctx.Response.AddHeader("X-Signed-File-Name", storedFileName ?? "");               
                // Lets browser scripts read X-Signed-File-Name across origins.
                ctx.Response.AddHeader("Access-Control-Expose-Headers", "X-Signed-File-Name");
                ctx.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{storedFileName}\"");

                ctx.Response.OutputStream.Write(signedPdf, 0, signedPdf.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                Log("SIGN", ex.ToString());
                // The exception message, including the SHA-256 notice from the signer, is sent to
                // the client as plain text.
                WriteText(ctx.Response, 500, ex.Message);
            }
        }



        static void AddCorsHeaders(HttpListenerResponse response)
        {
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] =
                "Content-Type, X-Pdf-Folder, X-File-Name";
        }


        /// <summary>
        /// Null text gives an empty body; the response is closed, so this must be the last write.
        /// </summary>
        static void WriteText(HttpListenerResponse response, int statusCode, string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text ?? "");
            response.StatusCode = statusCode;
            response.ContentType = "text/plain; charset=utf-8";
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.Close();
        }

        /// <summary>
        /// Writes to the same log file as PdfPadesSigner.LogError and swallows any failure.
        /// </summary>
        static void Log(string src, string msg)
        {
            try
            {
                string txt = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{src}] {msg}{Environment.NewLine}";
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenverio_log.txt");
                File.AppendAllText(logFile, txt);
            }
            catch { }
        }
    }
}
