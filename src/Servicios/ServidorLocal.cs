using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// The phone link over the shop's network: a small web server (HTTP and HTTPS, all interfaces)
/// that serves a page for the phone's browser and the product calls it makes. Changes are saved
/// through ProductoDB and, when the program's window is open, handed to MainWindow on its UI
/// thread so the open views show them.
/// </summary>
public class ServidorLocal
{
    private WebApplication _app;

    public bool EstaCorriendo { get; private set; }

    /// <summary>False where the WPF assemblies are absent (tests): then nothing is handed to the window.</summary>
    private static readonly bool HayInterfaz = Type.GetType("System.Windows.Application, PresentationFramework", false) != null;

    public async Task IniciarAsync(int httpPort, int httpsPort)
    {
        if (EstaCorriendo) return;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificado = CrearCertificado();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(httpPort);
            k.ListenAnyIP(httpsPort, o => o.UseHttps(certificado));
        });
        var app = builder.Build();
        MapearRutas(app);
        await app.StartAsync().ConfigureAwait(false);
        _app = app;
        EstaCorriendo = true;
        string ip = ObtenerIpLocal();
        PosLogger.Info("ServidorLocal", $"Escuchando en http://{ip}:{httpPort} y https://{ip}:{httpsPort}");
    }

    public async Task DetenerAsync()
    {
        var app = _app;
        _app = null;
        EstaCorriendo = false;
        if (app == null) return;
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>The first IPv4 address of an active, non-loopback network interface; 127.0.0.1 when there is none.</summary>
    public static string ObtenerIpLocal()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var ip = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address));
                if (ip != null)
                    return ip.Address.ToString();
            }
        }
        catch (Exception ex)
        {
            PosLogger.Warn("ServidorLocal.ObtenerIpLocal", ex);
        }
        return "127.0.0.1";
    }

    /// <summary>
    /// A self-signed certificate for this machine's name and address, valid a year. On Windows it
    /// is made by crypt32 (TorroRia.Win32); elsewhere, or if that fails, by .NET's CertificateRequest.
    /// </summary>
    private static X509Certificate2 CrearCertificado()
    {
        string sujeto = "CN=" + Environment.MachineName;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var cert = TorroRia.Win32.CrearCertificadoAutofirmado(sujeto);
                if (cert != null && cert.HasPrivateKey) return cert;
            }
            catch (Exception ex)
            {
                PosLogger.Warn("ServidorLocal.CrearCertificado", ex);
            }
        }
        using var rsa = RSA.Create(2048);
        var solicitud = new CertificateRequest(sujeto, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var nombres = new SubjectAlternativeNameBuilder();
        nombres.AddDnsName("localhost");
        nombres.AddDnsName(Environment.MachineName);
        if (IPAddress.TryParse(ObtenerIpLocal(), out var ipLocal)) nombres.AddIpAddress(ipLocal);
        solicitud.CertificateExtensions.Add(nombres.Build());
        using var efimero = solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(efimero.Export(X509ContentType.Pkcs12), null);
    }

    public record SolicitudStock(string Codigo, decimal Cantidad, bool Sumar);
    public record SolicitudCodigo(string Codigo);
    public record SolicitudProducto(string Codigo, string Nombre, decimal Precio, decimal Costo, decimal Stock, string Categoria);

    private static object Resumen(Producto p) => new { p.Id, p.Codigo, p.Nombre, p.Categoria, p.Precio, p.Costo, p.Stock, p.StockMinimo };

    private static void MapearRutas(WebApplication app)
    {
        app.MapGet("/", () =>
        {
            using var recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("Punto_de_Venta.Servicios.Web.movil.html");
            using var lector = new StreamReader(recurso!);
            return Results.Content(lector.ReadToEnd(), "text/html; charset=utf-8");
        });

        app.MapGet("/api/productos", (string? q) => Results.Json(ProductoDB.BuscarListaMovil(q ?? string.Empty).Select(Resumen)));

        // Sets or adds stock; a result below zero is stored as zero.
        app.MapPost("/api/stock", (SolicitudStock s) =>
        {
            var p = ProductoDB.BuscarPorCodigoOId(s.Codigo);
            if (p == null) return Results.NotFound(new { error = "Producto no encontrado" });
            p.Stock = Math.Max(0, s.Sumar ? p.Stock + s.Cantidad : s.Cantidad);
            ProductoDB.Save(new[] { p });
            if (HayInterfaz)
                AvisarStock(s.Codigo, p.Stock, p.Nombre, s.Cantidad, s.Sumar);
            return Results.Json(Resumen(p));
        });

        // Shows the code in the inventory: the product when it exists, else a new product form.
        app.MapPost("/api/inventario", (SolicitudCodigo s) =>
        {
            bool existe = ProductoDB.BuscarPorCodigoOId(s.Codigo) != null;
            if (HayInterfaz)
                AbrirInventario(s.Codigo, existe);
            return Results.Json(new { existe });
        });

        app.MapPost("/api/productos", (SolicitudProducto s) =>
        {
            if (string.IsNullOrWhiteSpace(s.Nombre))
                return Results.BadRequest(new { error = "El nombre es obligatorio" });
            var codigo = s.Codigo?.Trim() ?? string.Empty;
            if (codigo.Length > 0 && ProductoDB.ExisteCodigo(codigo))
                return Results.Conflict(new { error = $"El codigo '{codigo}' ya existe" });
            // New products go only through the inventory of the open window.
            bool creado = HayInterfaz && CrearEnInventario(codigo, s);
            return creado ? Results.Json(new { creado }) : Results.UnprocessableEntity(new { error = "El inventario no acepto el producto" });
        });
    }

    // The hand-over to the window. Only these methods name WPF types, so the routes run
    // without them where WPF is absent.

    private static void AvisarStock(string codigo, decimal stock, string nombre, decimal cantidad, bool sumar) =>
        EnVentana(v => v.ActualizarStockDesdeMovil(codigo, stock, nombre, cantidad, sumar));

    private static void AbrirInventario(string codigo, bool existe) =>
        EnVentana(v => { if (existe) v.AbrirInventarioYSeleccionar(codigo); else v.AbrirInventarioYNuevoCodigo(codigo); });

    private static bool CrearEnInventario(string codigo, SolicitudProducto s)
    {
        bool creado = false;
        EnVentana(v => creado = v.CrearProductoEnInventarioDesdeMovil(codigo, s.Nombre, s.Precio, s.Costo, s.Stock, s.Categoria));
        return creado;
    }

    /// <summary>Runs on the window's UI thread and waits for it; with no window open it does nothing.</summary>
    private static void EnVentana(Action<MainWindow> accion)
    {
        var ventana = MainWindow.InstanciaActual;
        ventana?.Dispatcher.Invoke(() => accion(ventana));
    }
}
