/*
 * Stores a license key on this machine and checks it against a remote license server.
 * LicenciaLocalService writes the normalized key, a device hash and a UTC save time as JSON,
 * encrypted with DPAPI for the current Windows user, into the local application data folder. Every
 * read decrypts and re-validates that file, and any failure reads as no license. LicenciaService
 * builds the device hash from the Windows MachineGuid, or from a fallback. ActivarAsync and
 * ValidarAsync post the normalized key and hash as JSON, and turn replies and exceptions into
 * RespuestaLicencia values with a code and message. Both classes normalize keys through
 * NormalizarClave, so stored and sent keys compare alike.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CalbeVio.Services
{
    public static class LicenciaLocalService
    {
        /// <summary>
        /// Shape of the JSON that is encrypted into the license file. A field missing from an older
        /// file keeps its default, so a blank Clave or DispositivoHash makes the readers report no
        /// license.
        /// </summary>
        private sealed class DatosLicenciaLocal
        {
            public string Clave { get; set; } = "";
            public string DispositivoHash { get; set; } = "";
            public DateTime FechaGuardado { get; set; }
        }

        /// <summary>
        /// The folder sits under the per-user local application data path and is created only when
        /// a license is saved.
        /// </summary>
        private static readonly string CarpetaDatos =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalbeVio");

        private static readonly string ArchivoLicencia =
            Path.Combine(CarpetaDatos, "licencia.dat");

        /// <summary>
        /// Returns false for a blank key or on any exception from creating the folder, encrypting
        /// or writing, so callers see failure only as false.
        /// </summary>
        public static bool GuardarLicencia(string clave)
        {
            try
            {
                string claveNormalizada = LicenciaService.NormalizarClave(clave);

                if (string.IsNullOrWhiteSpace(claveNormalizada))
                    return false;

                Directory.CreateDirectory(CarpetaDatos);

                var datos = new DatosLicenciaLocal
                {
                    Clave = claveNormalizada,
                    DispositivoHash = LicenciaService.ObtenerDispositivoHash(),
                    FechaGuardado = DateTime.UtcNow
                };

                string json = JsonSerializer.Serialize(datos);

                // With CurrentUser scope, only the same Windows user can decrypt the file; a read
                // by another account throws during Unprotect and ends up as null in
                // ObtenerDatosLicencia.
                byte[] contenido =
                    ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(json),
                        null,
                        DataProtectionScope.CurrentUser);

                // Overwrites any earlier license file, so only the last saved key is kept.
                File.WriteAllBytes(ArchivoLicencia, contenido);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the stored normalized key, or null when the file is absent, unreadable or holds a
        /// blank key.
        /// </summary>
        public static string? ObtenerLicencia()
        {
            var datos = ObtenerDatosLicencia();

            if (datos == null)
                return null;

            if (string.IsNullOrWhiteSpace(datos.Clave))
                return null;

            return datos.Clave;
        }

        /// <summary>
        /// A file counts only when it decrypts and parses with a non-blank device hash; whether
        /// that hash matches this device is left to PerteneceAEsteEquipo.
        /// </summary>
        public static bool ExisteLicenciaGuardada()
        {
            return ObtenerDatosLicencia() != null;
        }

        public static bool PerteneceAEsteEquipo()
        {
            var datos = ObtenerDatosLicencia();

            if (datos == null)
                return false;

            string hashActual = LicenciaService.ObtenerDispositivoHash();

            // Case is ignored in the comparison, although CalcularSha256 always produces lowercase
            // hex.
            return string.Equals(
                datos.DispositivoHash,
                hashActual,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Delete errors are swallowed, so a file that cannot be removed stays and is still found
        /// by later reads.
        /// </summary>
        public static void EliminarLicencia()
        {
            try
            {
                if (File.Exists(ArchivoLicencia))
                    File.Delete(ArchivoLicencia);
            }
            catch
            {
                // No bloqueamos la salida de la app si no se puede borrar.
            }
        }

        /// <summary>
        /// Shared reader behind all the public checks: a missing or empty file, a decryption
        /// failure, bad JSON or a blank device hash all give null.
        /// </summary>
        private static DatosLicenciaLocal? ObtenerDatosLicencia()
        {
            try
            {
                if (!File.Exists(ArchivoLicencia))
                    return null;

                byte[] contenidoCifrado = File.ReadAllBytes(ArchivoLicencia);

                if (contenidoCifrado.Length == 0)
                    return null;

                byte[] contenido =
                    ProtectedData.Unprotect(
                        contenidoCifrado,
                        null,
                        DataProtectionScope.CurrentUser);

                string json = Encoding.UTF8.GetString(contenido);

                var datos = JsonSerializer.Deserialize<DatosLicenciaLocal>(json);

                if (datos == null)
                    return null;

                // Rejecting a blank hash here means PerteneceAEsteEquipo never compares the
                // current hash against an empty stored value.
                if (string.IsNullOrWhiteSpace(datos.DispositivoHash))
                    return null;

                return datos;
            }
            catch
            {
                return null;
            }
        }
    }
    public static class LicenciaService
    {
        /// <summary>
        /// Endpoint names are appended by plain concatenation in EnviarAsync, so this base address
        /// must keep its trailing slash.
        /// </summary>
        internal static string UrlBase = "https://licencias.example/api/";

        /// <summary>
        /// One client is shared by every request. A request that exceeds the 15-second timeout
        /// throws, and the public callers report it as SIN_CONEXION.
        /// </summary>
        private static readonly HttpClient ClienteHttp = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Server reply shape; EnviarAsync matches names case-insensitively, so "ok", "codigo" and
        /// "mensaje" keys bind.
        /// </summary>
        private sealed class RespuestaApi
        {
            public bool Ok { get; set; }
            public string? Codigo { get; set; }
            public string? Mensaje { get; set; }
        }

        public static string ObtenerNombreEquipo()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// The hash is SHA-256 of the MachineGuid plus a fixed suffix, giving 64 lowercase hex
        /// characters. If the MachineGuid changes or the fallback is used, the hash changes and a
        /// stored license stops matching this device.
        /// </summary>
        public static string ObtenerDispositivoHash()
        {
            string baseDispositivo =
                ObtenerMachineGuid() + "|CALBEVIO";

            return CalcularSha256(baseDispositivo);
        }

        /// <summary>
        /// Reads MachineGuid from the Cryptography key under HKLM. A missing key, a null or blank
        /// value, or an exception while reading all lead to the fallback.
        /// </summary>
        private static string ObtenerMachineGuid()
        {
            try
            {
                using var key =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

                object? valor = key?.GetValue("MachineGuid");

                if (valor != null)
                {
                    string guid = valor.ToString()?.Trim() ?? "";

                    if (!string.IsNullOrWhiteSpace(guid))
                        return guid;
                }
            }
            catch
            {
                // Si no podemos leer el Registro, usamos un respaldo.
            }

            // The fallback joins machine name, domain and OS version with "|", so the device hash
            // changes whenever any of those three values changes.
            return Environment.MachineName + "|" +
                   Environment.UserDomainName + "|" +
                   Environment.OSVersion;
        }

        private static string CalcularSha256(string texto)
        {
            byte[] datos = Encoding.UTF8.GetBytes(texto);
            byte[] hash = SHA256.HashData(datos);

            // ToHexString yields uppercase, so the result is lowered; for example, "AB01" becomes
            // "ab01".
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// A blank key returns CLAVE_VACIA without any network call. Otherwise the key, device
        /// hash, machine name and app version are sent, and any exception is returned as
        /// SIN_CONEXION rather than thrown.
        /// </summary>
        public static async Task<RespuestaLicencia> ActivarAsync(string clave, string versionApp)
        {
            try
            {
                string claveNormalizada = NormalizarClave(clave);

                if (string.IsNullOrWhiteSpace(claveNormalizada))
                {
                    return new RespuestaLicencia
                    {
                        Ok = false,
                        Codigo = "CLAVE_VACIA",
                        Mensaje = "Escribe una licencia."
                    };
                }

                // The anonymous object's property names become the JSON field names as written, in
                // snake_case, because the serializer runs with default options.
                var datos = new
                {
                    licencia = claveNormalizada,
                    dispositivo_hash = ObtenerDispositivoHash(),
                    nombre_equipo = ObtenerNombreEquipo(),
                    version_app = versionApp
                };

                return await EnviarAsync("activar.php", datos);
            }
            catch (Exception ex)
            {
                return CrearErrorConexion(ex);
            }
        }

        /// <summary>
        /// Sends only the key and device hash. A null key, such as ObtenerLicencia returns when
        /// nothing is stored, yields CLAVE_VACIA with the no-saved-license message.
        /// </summary>
        public static async Task<RespuestaLicencia> ValidarAsync(string clave)
        {
            try
            {
                string claveNormalizada = NormalizarClave(clave);

                if (string.IsNullOrWhiteSpace(claveNormalizada))
                {
                    return new RespuestaLicencia
                    {
                        Ok = false,
                        Codigo = "CLAVE_VACIA",
                        Mensaje = "No existe una licencia guardada."
                    };
                }

                var datos = new
                {
                    licencia = claveNormalizada,
                    dispositivo_hash = ObtenerDispositivoHash()
                };

                return await EnviarAsync("validar.php", datos);
            }
            catch (Exception ex)
            {
                return CrearErrorConexion(ex);
            }
        }

        /// <summary>
        /// The HTTP status code is not checked; the body alone decides the result, so an error
        /// status carrying a valid JSON body is reported with that body's Ok value.
        /// </summary>
        private static async Task<RespuestaLicencia> EnviarAsync(
            string endpoint,
            object datos)
        {
            string json = JsonSerializer.Serialize(datos);

            using var contenido =
                new StringContent(json, Encoding.UTF8, "application/json");

            using var respuesta =
                await ClienteHttp.PostAsync(UrlBase + endpoint, contenido);

            string contenidoRespuesta =
                await respuesta.Content.ReadAsStringAsync();

            if (string.IsNullOrWhiteSpace(contenidoRespuesta))
            {
                return new RespuestaLicencia
                {
                    Ok = false,
                    Codigo = "RESPUESTA_VACIA",
                    Mensaje = "El servidor de licencias no respondió correctamente."
                };
            }

            // Only JsonException is caught here; failures from PostAsync or ReadAsStringAsync
            // reach the caller's catch and become SIN_CONEXION.
            try
            {
                var opciones = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var resultado =
                    JsonSerializer.Deserialize<RespuestaApi>(contenidoRespuesta, opciones);

                // A body that is literally null deserializes to null and is reported as
                // RESPUESTA_INVALIDA.
                if (resultado == null)
                {
                    return new RespuestaLicencia
                    {
                        Ok = false,
                        Codigo = "RESPUESTA_INVALIDA",
                        Mensaje = "La respuesta del servidor no es válida."
                    };
                }

                // An Ok field missing from the body stays false. A missing Codigo becomes "", and
                // a missing Mensaje gets a generic text.
                return new RespuestaLicencia
                {
                    Ok = resultado.Ok,
                    Codigo = resultado.Codigo ?? "",
                    Mensaje = resultado.Mensaje ?? "Respuesta recibida del servidor."
                };
            }
            catch (JsonException)
            {
                return new RespuestaLicencia
                {
                    Ok = false,
                    Codigo = "JSON_INVALIDO",
                    Mensaje = "El servidor devolvió una respuesta no válida."
                };
            }
        }

        /// <summary>
        /// For example, " abcd-12 " becomes "ABCD-12", and null or whitespace becomes "".
        /// </summary>
        public static string NormalizarClave(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave))
                return "";

            return clave.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The exception message goes into ErrorTecnico, kept apart from the user-facing Mensaje.
        /// </summary>
        private static RespuestaLicencia CrearErrorConexion(Exception ex)
        {
            return new RespuestaLicencia
            {
                Ok = false,
                Codigo = "SIN_CONEXION",
                Mensaje = "No fue posible comunicarse con el servidor de licencias.",
                ErrorTecnico = ex.Message
            };
        }
    }
}
