// Stands in for the conversion server (a renderer that can't be had here): a SOAP 1.1 server on
// https://127.0.0.1:<port>/ (any path) for ServiceReference1.FileConverterProService2Client,
// with HTTP Basic authentication of the one account in its settings.
// Usage: ConversionServer [settings.json] [port]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ConversionServer
{
    public class Program
    {
        private static ServerSettings settings;
        private static SoapService service;

        public static int Main(string[] args)
        {
            string settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            try
            {
                settings = ServerSettings.Load(settingsPath);
                if (args.Length > 1)
                    settings.Port = int.Parse(args[1]);
                service = new SoapService(settings, new Converter(settings));
                X509Certificate2 certificate = LoadCertificate();

                WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
                builder.Logging.SetMinimumLevel(LogLevel.Warning);
                builder.WebHost.ConfigureKestrel(options =>
                {
                    // Uploads are whole files in one message, and Mono's client may pause while
                    // it writes them.
                    options.Limits.MaxRequestBodySize = null;
                    options.Limits.MinRequestBodyDataRate = null;
                    options.Listen(IPAddress.Loopback, settings.Port, listen => listen.UseHttps(certificate));
                });
                WebApplication app = builder.Build();
                app.Run(Handle);
                Console.WriteLine("Conversion server stand-in on https://127.0.0.1:" + settings.Port + "/ (settings " + Path.GetFullPath(settingsPath) + ")");
                app.Run();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ConversionServer: " + ex.Message);
                return 1;
            }
        }

        private static X509Certificate2 LoadCertificate()
        {
            string ext = Path.GetExtension(settings.CertificateFile).ToLowerInvariant();
            if (ext == ".pfx" || ext == ".p12")
                return X509CertificateLoader.LoadPkcs12FromFile(settings.CertificateFile, settings.CertificatePassword);
            return X509Certificate2.CreateFromPemFile(settings.CertificateFile, string.IsNullOrEmpty(settings.CertificateKeyFile) ? null : settings.CertificateKeyFile);
        }

        /// <summary>
        /// Without the right Basic credentials the answer is 401 with a Basic challenge, which the
        /// WCF client (Transport security, clientCredentialType Basic) answers with the user name
        /// and password it was given; wrong ones end in a MessageSecurityException there.
        /// </summary>
        private static async Task Handle(HttpContext context)
        {
            string userName = Authenticate(context.Request.Headers.Authorization.ToString());
            if (userName == null)
            {
                // The body is read first: a client still sending a large upload would otherwise
                // see the connection reset instead of the challenge.
                await context.Request.Body.CopyToAsync(Stream.Null, context.RequestAborted);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " 401 " + context.Request.Method + " " + context.Request.Path);
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"ConversionServer\"";
                return;
            }
            if (!HttpMethods.IsPost(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }

            XDocument request;
            try
            {
                request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            }
            catch (System.Xml.XmlException ex)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("Not a SOAP request: " + ex.Message);
                return;
            }

            bool fault;
            XDocument reply = service.Answer(context.Request.Headers["SOAPAction"].ToString(), request, userName, out fault);
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = fault ? StatusCodes.Status500InternalServerError : StatusCodes.Status200OK;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength = body.Length;
            await context.Response.Body.WriteAsync(body, context.RequestAborted);
        }

        /// <summary>
        /// The user name when the Authorization header holds the settings' user and password.
        /// </summary>
        private static string Authenticate(string authorization)
        {
            const string scheme = "Basic ";
            if (!authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                return null;
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(scheme.Length).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            int colon = pair.IndexOf(':');
            if (colon < 0)
                return null;
            string user = pair.Substring(0, colon);
            bool sameUser = string.Equals(user, settings.UserName, StringComparison.OrdinalIgnoreCase);
            bool samePassword = CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pair.Substring(colon + 1)), Encoding.UTF8.GetBytes(settings.Password));
            return sameUser && samePassword ? user : null;
        }
    }
}
