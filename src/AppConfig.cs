/*
 * Holds the application's settings, stores them as one indented JSON file and keeps a single
 * shared instance under a lock. Load returns the cached instance unless a reread is forced,
 * recovering a business name from other property names. Save writes the current instance and makes
 * it the cache, so callers editing the object from Load are editing shared state. The admin PIN is
 * stored as a salted PBKDF2 string, with older SHA-256 hex hashes upgraded on the first correct
 * entry, and the API key is encrypted for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta
{
    public class AppConfig
    {
        /// <summary>
        /// Shared by Load, Save and InvalidarCache; every read and write of it happens inside
        /// _configLock.
        /// </summary>
        private static AppConfig _cachedConfig;
        private const string Pbkdf2Prefix = "PBKDF2$";
        /// <summary>
        /// Used only when creating hashes. Verification reads the count stored in each hash string,
        /// so changing this value keeps existing PINs valid.
        /// </summary>
        private const int Pbkdf2Iterations = 100000;

        /// <summary>
        /// Reading tolerates any property-name casing, trailing commas and comments in hand-edited
        /// files. Relaxed escaping writes accented characters as they are.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };

        private static readonly object _configLock = new object();

        public bool ModoOscuro { get; set; }
        public bool ImprimirTicketAutomatico { get; set; }
        public bool SolicitarPinAdmin { get; set; }
        public bool BasculaHabilitada { get; set; }
        public bool BasculaModoPrecio { get; set; }
        public bool ContarMonedasIndividualmente { get; set; }
        public DateTime? UltimoRespaldoDriveFecha { get; set; }
        public bool ServidorLocalHabilitado { get; set; }
        public bool GuiaInicioMostrada { get; set; }
        public bool SegundaPantallaHabilitada { get; set; }

        /// <summary>
        /// Properties with initialisers keep these values when the JSON omits them, because the
        /// deserializer fills a new instance.
        /// </summary>
        public bool PantallaReposoHabilitada { get; set; } = true;
        public int PantallaReposoMinutos { get; set; } = 5;
        public bool PreguntarAntesDeImprimir { get; set; } = true;
        public string ImpresoraSeleccionada { get; set; } = string.Empty;
        public int AnchoTicketCaracteres { get; set; } = 32;
        public string RutaRespaldos { get; set; } = string.Empty;
        public string ColorAcentoHex { get; set; } = "#007AFF";
        public string NombreNegocio { get; set; } = string.Empty;
        public string GiroNegocio { get; set; } = string.Empty;
        public string DireccionNegocio { get; set; } = string.Empty;
        public string MensajePie { get; set; } = string.Empty;
        public string MensajeWhatsAppRecordatorio { get; set; } = "Hola {CLIENTE}, te recordamos de {NEGOCIO} que tienes un saldo pendiente de {SALDO} por concepto de: {CONCEPTO}. ¡Agradecemos tu pronto pago!";
        public string BasculaPuerto { get; set; } = "COM1";
        public int BasculaBaudRate { get; set; } = 9600;
        public int BasculaDataBits { get; set; } = 8;
        public string BasculaParity { get; set; } = "None";
        public string BasculaStopBits { get; set; } = "One";
        public string BasculaNewLine { get; set; } = "\r\n";
        public string BasculaProtocolo { get; set; } = "Torrey / Rhino (Peticion P)";
        public int MaxRespaldosLocales { get; set; } = 5;
        public int MaxRespaldosDrive { get; set; } = 5;
        public int IntervaloRespaldoMinutos { get; set; } = 60;
        public string ModoVisualizacionMetricas { get; set; } = "Graficas";
        public string Idioma { get; set; } = "es";
        public string GeminiApiKeyCifrada { get; set; } = string.Empty;
        public string GeminiModelo { get; set; } = "gemini-3.5-flash-lite";
        public string SegundaPantallaModo { get; set; } = "CobroCliente";
        public string GeminiProxyUrl { get; set; } = string.Empty;
        public List<ProductoRapidoConfig> ProductosRapidos { get; set; } = new List<ProductoRapidoConfig>();
        /// <summary>
        /// A new config has no PIN and accepts none until EstablecerNuevoPin sets one.
        /// </summary>
        public string PinAdminHash { get; set; } = string.Empty;

        /// <summary>
        /// Decodes the Base64 text and decrypts it with DPAPI for the current user, so other
        /// accounts cannot recover the key. Blank storage, bad Base64 or a failed decryption all
        /// return an empty string; failures are logged.
        /// </summary>
        public string ObtenerGeminiApiKey()
        {
            if (string.IsNullOrWhiteSpace(GeminiApiKeyCifrada))
            {
                return string.Empty;
            }
            try
            {
                byte[] bytesPlanos = ProtectedData.Unprotect(Convert.FromBase64String(GeminiApiKeyCifrada), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytesPlanos);
            }
            catch (Exception ex)
            {
                PosLogger.Error("AppConfig.ObtenerGeminiApiKey", ex, null);
                return string.Empty;
            }
        }

        /// <summary>
        /// Trims the key before encrypting and clears the stored value on blank input. Only the
        /// property changes, so Save must be called to persist it.
        /// </summary>
        public void GuardarGeminiApiKey(string apiKeyPlana)
        {
            if (string.IsNullOrWhiteSpace(apiKeyPlana))
            {
                GeminiApiKeyCifrada = string.Empty;
                return;
            }
            byte[] cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKeyPlana.Trim()), null, DataProtectionScope.CurrentUser);
            GeminiApiKeyCifrada = Convert.ToBase64String(cifrado);
        }

        /// <summary>
        /// Prefers Configuracion\config.json under the database folder when that file exists,
        /// otherwise config.json directly in the folder. Save therefore writes to the folder-level
        /// file until the nested one exists.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                string carpeta = DatabaseHelper.DbFolder;
                string rutaNueva = Path.Combine(carpeta, "Configuracion", "config.json");
                if (File.Exists(rutaNueva))
                {
                    return rutaNueva;
                }
                return Path.Combine(carpeta, "config.json");
            }
        }

        public static bool ExisteArchivoConfiguracion()
        {
            return File.Exists(ConfigPath);
        }

        /// <summary>
        /// Forces the next Load to read the file; objects already handed out keep their values.
        /// </summary>
        public static void InvalidarCache()
        {
            lock (_configLock)
            {
                _cachedConfig = null;
            }
        }

        /// <summary>
        /// A deserialized object becomes the cache. A missing file, or JSON whose root is null,
        /// produces defaults that are cached as well.
        /// </summary>
        public static AppConfig Load(bool forzarLectura = false)
        {
            lock (_configLock)
            {
                if (!forzarLectura && _cachedConfig != null)
                {
                    return _cachedConfig;
                }

                try
                {
                    if (File.Exists(ConfigPath))
                    {
                        string json = File.ReadAllText(ConfigPath);
                        AppConfig config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions);
                        if (config != null)
                        {
                            // Recovers a business name stored under another key. Keys are
                            // lowercased before matching, so "Tienda" or "BusinessName" count, and
                            // the first non-blank string wins. A non-string value makes GetString
                            // throw, which is only logged and leaves the name empty.
                            if (string.IsNullOrWhiteSpace(config.NombreNegocio))
                            {
                                try
                                {
                                    using JsonDocument documento = JsonDocument.Parse(json);
                                    foreach (JsonProperty propiedad in documento.RootElement.EnumerateObject())
                                    {
                                        string nombre = propiedad.Name.ToLowerInvariant();
                                        if (nombre == "nombre" || nombre == "tienda" || nombre == "negocio" || nombre == "businessname")
                                        {
                                            string valor = propiedad.Value.GetString();
                                            if (!string.IsNullOrWhiteSpace(valor))
                                            {
                                                config.NombreNegocio = valor;
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    PosLogger.Warn("AppConfig.Load.FallbackNombre", ex.Message);
                                }
                            }
                            _cachedConfig = config;
                            return config;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An earlier cached object survives a read or parse error. With no cache and
                    // an existing but unreadable file, defaults are returned uncached, so the next
                    // call retries the file.
                    PosLogger.Error("AppConfig.Load", ex, null);
                    if (_cachedConfig != null)
                    {
                        return _cachedConfig;
                    }
                    if (File.Exists(ConfigPath))
                    {
                        return new AppConfig();
                    }
                }

                _cachedConfig = new AppConfig();
                return _cachedConfig;
            }
        }

        /// <summary>
        /// Creates the folder, serializes this instance and passes the JSON to SafeFileStore as a
        /// single line. The cache is replaced only after the write succeeds; errors are logged, not
        /// thrown.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                string json = JsonSerializer.Serialize(this, JsonOptions);
                SafeFileStore.WriteAllLinesAtomic(ConfigPath, new[] { json }, null);
                lock (_configLock)
                {
                    _cachedConfig = this;
                }
            }
            catch (Exception ex)
            {
                PosLogger.Error("AppConfig.Save", ex, null);
            }
        }

        /// <summary>
        /// Accepts two stored formats: strings with the PBKDF2 prefix are checked with their own
        /// salt and count, and anything else is treated as a hex SHA-256 hash.
        /// </summary>
        public bool ValidarPin(string pinIngresado)
        {
            if (string.IsNullOrEmpty(pinIngresado))
            {
                return false;
            }

            // A blank stored hash means no PIN has been set, so nothing matches it.
            if (string.IsNullOrWhiteSpace(PinAdminHash))
            {
                return false;
            }
            string hashGuardado = PinAdminHash.Trim();
            if (hashGuardado.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
            {
                return VerificarPinPbkdf2(pinIngresado, hashGuardado);
            }

            // Both sides are lowercased, so a stored uppercase hex hash still matches, and they
            // are compared in constant time.
            string hashIngresado = CalcularSha256(pinIngresado);
            byte[] bytesGuardado = Encoding.UTF8.GetBytes(hashGuardado.ToLowerInvariant());
            byte[] bytesIngresado = Encoding.UTF8.GetBytes(hashIngresado.ToLowerInvariant());
            if (bytesGuardado.Length == bytesIngresado.Length && CryptographicOperations.FixedTimeEquals(bytesGuardado, bytesIngresado))
            {
                // A correct PIN against the old format is rehashed with PBKDF2 and saved. If that
                // step fails, the PIN is still accepted and the old hash stays.
                try
                {
                    PinAdminHash = GenerarHashPinPbkdf2(pinIngresado);
                    Save();
                }
                catch
                {
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null PIN makes Encoding.GetBytes throw before anything changes.
        /// </summary>
        public void EstablecerNuevoPin(string nuevoPin)
        {
            PinAdminHash = GenerarHashPinPbkdf2(nuevoPin);
            Save();
        }

        /// <summary>
        /// Yields "PBKDF2$100000$salt$hash" with a new 16-byte salt (24 Base64 characters) and a
        /// 32-byte derived key (44 characters). Base64 never contains '$', so the fields split
        /// cleanly, and the same PIN hashes differently each time.
        /// </summary>
        public static string GenerarHashPinPbkdf2(string pin)
        {
            byte[] sal = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), sal, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
            return $"{Pbkdf2Prefix}{Pbkdf2Iterations}${Convert.ToBase64String(sal)}${Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// Splitting that format gives exactly four parts, the first being the prefix word. Counts
        /// below 10,000, salts under 8 bytes and hashes under 16 bytes are rejected, and any parse
        /// error returns false.
        /// </summary>
        private static bool VerificarPinPbkdf2(string pinIngresado, string hashFormateado)
        {
            try
            {
                string[] partes = hashFormateado.Split('$', StringSplitOptions.None);
                if (partes.Length != 4)
                {
                    return false;
                }
                if (!int.TryParse(partes[1], out int iteraciones) || iteraciones < 10000)
                {
                    return false;
                }
                byte[] sal = Convert.FromBase64String(partes[2]);
                byte[] hashEsperado = Convert.FromBase64String(partes[3]);
                if (sal.Length < 8 || hashEsperado.Length < 16)
                {
                    return false;
                }
                // The derived length follows the stored hash, so hashes of other lengths still
                // verify.
                byte[] hashCalculado = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pinIngresado), sal, iteraciones, HashAlgorithmName.SHA256, hashEsperado.Length);
                return CryptographicOperations.FixedTimeEquals(hashEsperado, hashCalculado);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per byte of the digest.
        /// </summary>
        public static string CalcularSha256(string texto)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(texto));
            var sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
