/*
 * Packs the live database, its -wal and -shm companion files, the workshop configuration and a
 * copy of the logo into a flat zip with a JSON manifest, and restores such a zip into the per-user
 * data folder. Restoring and validating both unpack into a new temporary folder through
 * ExtraerRespaldoSeguro, which accepts only a short list of root-level names within size limits,
 * and then check the manifest's product and format version. Before overwriting anything,
 * RestaurarRespaldo saves the current data with CrearRespaldo as an emergency copy. Every
 * operation removes its temporary folder in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using CalbeVio.Views;

namespace CalbeVio.Services
{
    /// <summary>
    /// Servicio responsable de crear y restaurar respaldos completos de CALBEVIO.
    /// </summary>
    public static class RespaldoService
    {
        /// <summary>
        /// Fixed entry name under which the manifest is written and then looked up on restore and
        /// validation; it is also on the allowed-names list.
        /// </summary>
        private const string NombreManifiesto = "respaldo_manifest.json";
        /// <summary>
        /// Format version written into each manifest; restore and validation refuse any backup
        /// whose VersionFormato differs, compared ignoring case.
        /// </summary>
        private const string VersionRespaldo = "1";

        /// <summary>
        /// Per-user local application data folder holding the live database, the configuration and
        /// any restored logo; its path is fixed when the class is initialized.
        /// </summary>
        private static readonly string CarpetaDatos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalbeVio");

        private static readonly string RutaBaseDatos = Path.Combine(CarpetaDatos, "calbevio.db");

        private static readonly string RutaConfiguracion = Path.Combine(CarpetaDatos, "configuracion_taller.json");

        //* ============================================
        //* CREAR RESPALDO
        //* ============================================
        /// <summary>
        /// Crea un respaldo de la base de datos, configuración y logo del taller en un archivo comprimido.
        /// </summary>
        /// <param name="rutaDestino">Ruta completa del archivo de respaldo a crear.</param>
        /// <returns>La ruta final del respaldo creado.</returns>
        public static string CrearRespaldo(string rutaDestino)
        {
            if (string.IsNullOrWhiteSpace(rutaDestino))
            {
                throw new ArgumentException("La ruta de destino no es válida.");
            }

            Directory.CreateDirectory(CarpetaDatos);

            // RestaurarRespaldo rejects a backup without the main database, so creation stops here
            // rather than producing one.
            if (!File.Exists(RutaBaseDatos))
            {
                throw new FileNotFoundException("No se encontró la base de datos de CALBEVIO.", RutaBaseDatos);
            }

            // GetDirectoryName returns null or empty for a bare file name such as
            // "copia.ourtbackup"; no folder is created then, and the zip is written relative to
            // the current directory.
            string carpetaDestino = Path.GetDirectoryName(rutaDestino);
            if (!string.IsNullOrWhiteSpace(carpetaDestino))
            {
                Directory.CreateDirectory(carpetaDestino);
            }

            // ZipFile.CreateFromDirectory throws when the destination file already exists, so an
            // existing file with the same name is removed first.
            if (File.Exists(rutaDestino))
            {
                File.Delete(rutaDestino);
            }

            // A new GUID in "N" form gives each call its own staging folder, so the nested call
            // from RestaurarRespaldo or parallel calls never share files.
            string carpetaTemporal = Path.Combine(
                Path.GetTempPath(),
                "CalbeVio_Backup_" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(carpetaTemporal);

            try
            {
                // Only the main database is required; the companions and configuration are skipped
                // when absent, and RestaurarRespaldo mirrors this by deleting live companions that
                // the backup lacks.
                File.Copy(RutaBaseDatos, Path.Combine(carpetaTemporal, "calbevio.db"), true);

                CopiarSiExiste(
                    RutaBaseDatos + "-wal",
                    Path.Combine(carpetaTemporal, "calbevio.db-wal"));

                CopiarSiExiste(
                    RutaBaseDatos + "-shm",
                    Path.Combine(carpetaTemporal, "calbevio.db-shm"));

                CopiarSiExiste(
                    RutaConfiguracion,
                    Path.Combine(carpetaTemporal, "configuracion_taller.json"));

                // The logo's location comes from the current configuration rather than a fixed
                // path; an empty RutaLogo or one pointing to a missing file leaves ArchivoLogo
                // empty.
                ConfiguracionTaller configuracion = ConfiguracionService.ObtenerConfiguracion();
                string archivoLogoRelativo = "";

                if (!string.IsNullOrWhiteSpace(configuracion.RutaLogo) &&
                    File.Exists(configuracion.RutaLogo))
                {
                    string extension = Path.GetExtension(configuracion.RutaLogo);

                    if (string.IsNullOrWhiteSpace(extension))
                    {
                        extension = ".png";
                    }

                    // The logo is stored under the fixed name logo_taller plus its lowercased
                    // extension. A logo with no extension is saved as ".png". An extension that
                    // ExtraerRespaldoSeguro would refuse leaves the logo out, so the backup can
                    // still be restored.
                    archivoLogoRelativo = "logo_taller" + extension.ToLowerInvariant();

                    // For example "C:\img\Logo.JPG" becomes "logo_taller.jpg" and is copied, while
                    // "marca.tiff" becomes "logo_taller.tiff", fails the check and is dropped.
                    if (EsArchivoPermitidoRespaldo(archivoLogoRelativo))
                    {
                        File.Copy(
                            configuracion.RutaLogo,
                            Path.Combine(carpetaTemporal, archivoLogoRelativo),
                            true);
                    }
                    else
                    {
                        archivoLogoRelativo = "";
                    }
                }

                // IncluyeLogo and ArchivoLogo tell RestaurarRespaldo which staged file is the
                // logo; IncluyeConfiguracion records whether the live configuration file existed
                // at this moment.
                RespaldoManifest manifiesto = new RespaldoManifest
                {
                    Producto = "CALBEVIO",
                    VersionFormato = VersionRespaldo,
                    FechaCreacionUtc = DateTime.UtcNow,
                    NombreTaller = ConfiguracionService.ObtenerNombreTaller(),
                    IncluyeConfiguracion = File.Exists(RutaConfiguracion),
                    IncluyeLogo = !string.IsNullOrWhiteSpace(archivoLogoRelativo),
                    ArchivoLogo = archivoLogoRelativo
                };

                JsonSerializerOptions opciones = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                File.WriteAllText(
                    Path.Combine(carpetaTemporal, NombreManifiesto),
                    JsonSerializer.Serialize(manifiesto, opciones));

                // includeBaseDirectory is false, so every file lands at the zip's root, the only
                // layout ExtraerRespaldoSeguro accepts.
                ZipFile.CreateFromDirectory(
                    carpetaTemporal,
                    rutaDestino,
                    CompressionLevel.Optimal,
                    false);

                return rutaDestino;
            }
            finally
            {
                // Cleanup errors are swallowed so they neither replace an exception from the try
                // block nor turn a finished backup into a failure.
                try
                {
                    if (Directory.Exists(carpetaTemporal))
                    {
                        Directory.Delete(carpetaTemporal, true);
                    }
                }
                catch
                {
                }
            }
        }

        //* ============================================
        //* RESTAURAR RESPALDO
        //* ============================================
        /// <summary>
        /// Restaura un respaldo previamente creado por CALBEVIO.
        /// </summary>
        /// <param name="rutaRespaldo">Ruta del archivo de respaldo seleccionado por el usuario.</param>
        /// <returns>Resultado de la restauración con la ruta del respaldo de emergencia.</returns>
        public static ResultadoRestauracion RestaurarRespaldo(string rutaRespaldo)
        {
            // These checks run before the try block, so a missing file surfaces as
            // FileNotFoundException instead of being wrapped below.
            if (string.IsNullOrWhiteSpace(rutaRespaldo) || !File.Exists(rutaRespaldo))
            {
                throw new FileNotFoundException("No se encontró el archivo de respaldo.", rutaRespaldo);
            }

            Directory.CreateDirectory(CarpetaDatos);

            string carpetaTemporal = Path.Combine(
                Path.GetTempPath(),
                "CalbeVio_Restore_" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(carpetaTemporal);

            try
            {
                // Every step up to the emergency backup only reads the staged copy, so a rejection
                // at any of them leaves the live data untouched.
                ExtraerRespaldoSeguro(rutaRespaldo, carpetaTemporal);

                string rutaManifiesto = Path.Combine(carpetaTemporal, NombreManifiesto);
                if (!File.Exists(rutaManifiesto))
                {
                    throw new InvalidDataException("El archivo seleccionado no contiene un respaldo válido de CALBEVIO.");
                }

                string textoManifiesto = File.ReadAllText(rutaManifiesto);
                // Malformed JSON makes Deserialize throw JsonException, which the general catch
                // wraps; a literal null document yields null and is rejected as not belonging to
                // the product.
                RespaldoManifest manifiesto = JsonSerializer.Deserialize<RespaldoManifest>(textoManifiesto);

                if (manifiesto == null ||
                    !string.Equals(manifiesto.Producto, "CALBEVIO", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("El archivo seleccionado no pertenece a CALBEVIO.");
                }

                if (!string.Equals(manifiesto.VersionFormato, VersionRespaldo, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("La versión del respaldo no es compatible con esta versión del programa.");
                }

                // The database must be present even when the manifest passes; EsRespaldoValido
                // applies the same rule.
                string baseRespaldo = Path.Combine(carpetaTemporal, "calbevio.db");
                if (!File.Exists(baseRespaldo))
                {
                    throw new InvalidDataException("El respaldo no contiene la base de datos.");
                }

                string carpetaEmergencia = Path.Combine(CarpetaDatos, "RespaldosEmergencia");
                Directory.CreateDirectory(carpetaEmergencia);

                // The emergency file name carries the local date and time down to the second, in
                // year-month-day_hourminutesecond form.
                string respaldoEmergencia = Path.Combine(
                    carpetaEmergencia,
                    $"AntesRestaurar_{DateTime.Now:yyyy-MM-dd_HHmmss}.ourtbackup");

                // CrearRespaldo throws when there is no live database, so on a restore into an
                // empty data folder no emergency copy is made and the result reports an empty
                // path.
                if (File.Exists(RutaBaseDatos))
                {
                    CrearRespaldo(respaldoEmergencia);
                }
                else
                {
                    respaldoEmergencia = "";
                }

                // The live -wal and -shm files belong to the database about to be replaced;
                // deleting them before the copy keeps them from being paired with the restored
                // file.
                EliminarSiExiste(RutaBaseDatos + "-wal");
                EliminarSiExiste(RutaBaseDatos + "-shm");

                File.Copy(baseRespaldo, RutaBaseDatos, true);

                // Each companion then comes from the backup when it has one, and any live copy is
                // removed otherwise, so the database and its companions all come from the same
                // backup.
                CopiarOEliminar(
                    Path.Combine(carpetaTemporal, "calbevio.db-wal"),
                    RutaBaseDatos + "-wal");

                CopiarOEliminar(
                    Path.Combine(carpetaTemporal, "calbevio.db-shm"),
                    RutaBaseDatos + "-shm");

                string configuracionRespaldo = Path.Combine(carpetaTemporal, "configuracion_taller.json");
                // A backup without configuration leaves the current configuration file in place
                // rather than deleting it.
                if (File.Exists(configuracionRespaldo))
                {
                    File.Copy(configuracionRespaldo, RutaConfiguracion, true);
                }

                if (manifiesto.IncluyeLogo && !string.IsNullOrWhiteSpace(manifiesto.ArchivoLogo))
                {
                    // GetFileName keeps only the last path segment of the manifest's ArchivoLogo,
                    // so the lookup stays inside the staging folder.
                    string logoRespaldo = Path.Combine(
                        carpetaTemporal,
                        Path.GetFileName(manifiesto.ArchivoLogo));

                    if (File.Exists(logoRespaldo))
                    {
                        string extensionLogo = Path.GetExtension(logoRespaldo);
                        if (string.IsNullOrWhiteSpace(extensionLogo))
                        {
                            extensionLogo = ".png";
                        }

                        // The logo goes into the data folder under a fixed name rather than back
                        // to its original location, e.g. a staged logo_taller.jpg becomes
                        // logo_taller_restaurado.jpg.
                        string logoDestino = Path.Combine(
                            CarpetaDatos,
                            "logo_taller_restaurado" + extensionLogo.ToLowerInvariant());

                        File.Copy(logoRespaldo, logoDestino, true);

                        // The configuration is read through ConfiguracionService only after the
                        // restored configuration file was copied in, then saved back with RutaLogo
                        // pointing to the restored logo.
                        ConfiguracionTaller configuracionActual = ConfiguracionService.ObtenerConfiguracion();
                        configuracionActual.RutaLogo = logoDestino;

                        JsonSerializerOptions opciones = new JsonSerializerOptions
                        {
                            WriteIndented = true
                        };

                        File.WriteAllText(
                            RutaConfiguracion,
                            JsonSerializer.Serialize(configuracionActual, opciones));
                    }
                }

                return new ResultadoRestauracion
                {
                    Correcto = true,
                    RutaRespaldoEmergencia = respaldoEmergencia,
                    NombreTaller = manifiesto.NombreTaller
                };
            }
            catch (InvalidDataException)
            {
                // Validation errors, including those raised by ExtraerRespaldoSeguro, pass through
                // unchanged so their messages reach the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure may come after the live database was overwritten, so it is
                // wrapped with the original kept as the inner exception.
                throw new InvalidOperationException(
                    "No fue posible restaurar el respaldo. Los datos actuales deben verificarse antes de continuar.",
                    ex);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(carpetaTemporal))
                    {
                        Directory.Delete(carpetaTemporal, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Verifica que un archivo de respaldo tenga la estructura mínima de CALBEVIO.
        /// </summary>
        /// <param name="rutaRespaldo">Ruta del archivo de respaldo.</param>
        /// <returns>True si el archivo parece válido.</returns>
        public static bool EsRespaldoValido(string rutaRespaldo)
        {
            // Unlike RestaurarRespaldo, this check reports every problem, including extraction and
            // JSON errors, as false instead of throwing.
            if (string.IsNullOrWhiteSpace(rutaRespaldo) || !File.Exists(rutaRespaldo))
            {
                return false;
            }

            string carpetaTemporal = Path.Combine(
                Path.GetTempPath(),
                "CalbeVio_Check_" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(carpetaTemporal);

            try
            {
                // Validation performs a full extraction into its own temporary folder, so checking
                // a large backup costs as much disk work as restoring it.
                ExtraerRespaldoSeguro(rutaRespaldo, carpetaTemporal);

                string rutaManifiesto = Path.Combine(carpetaTemporal, NombreManifiesto);
                string rutaBase = Path.Combine(carpetaTemporal, "calbevio.db");

                if (!File.Exists(rutaManifiesto) || !File.Exists(rutaBase))
                {
                    return false;
                }

                string textoManifiesto = File.ReadAllText(rutaManifiesto);
                RespaldoManifest manifiesto = JsonSerializer.Deserialize<RespaldoManifest>(textoManifiesto);

                // Same acceptance rule as RestaurarRespaldo: a non-null manifest, product CALBEVIO
                // and a matching format version, both compared ignoring case.
                return manifiesto != null &&
                       string.Equals(manifiesto.Producto, "CALBEVIO", StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(manifiesto.VersionFormato, VersionRespaldo, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(carpetaTemporal))
                    {
                        Directory.Delete(carpetaTemporal, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unpacks a backup zip into carpetaDestino, checking each entry before writing it and
        /// throwing InvalidDataException at the first entry that breaks a rule; files already
        /// written stay for the caller's cleanup.
        /// </summary>
        private static void ExtraerRespaldoSeguro(string rutaRespaldo, string carpetaDestino)
        {
            if (string.IsNullOrWhiteSpace(rutaRespaldo) || !File.Exists(rutaRespaldo))
            {
                throw new FileNotFoundException("No se encontró el archivo de respaldo.", rutaRespaldo);
            }

            Directory.CreateDirectory(carpetaDestino);

            // The size limits are checked against the uncompressed lengths declared in the entry
            // headers, before any entry data is read.
            const long tamanoMaximoTotalBytes = 1024L * 1024L * 1024L; // 1 GiB
            const long tamanoMaximoArchivoBytes = 512L * 1024L * 1024L; // 512 MiB
            const int cantidadMaximaArchivos = 10;

            long tamanoTotalDeclarado = 0;
            int cantidadArchivos = 0;

            using (ZipArchive archivo = ZipFile.OpenRead(rutaRespaldo))
            {
                foreach (ZipArchiveEntry entrada in archivo.Entries)
                {
                    // Counting comes before every other check, so an eleventh entry fails even if
                    // it would otherwise be valid.
                    cantidadArchivos++;

                    if (cantidadArchivos > cantidadMaximaArchivos)
                    {
                        throw new InvalidDataException("El respaldo contiene demasiados archivos y no es válido.");
                    }

                    // An empty Name marks a folder entry, which the flat backup layout never
                    // contains.
                    if (string.IsNullOrWhiteSpace(entrada.Name))
                    {
                        throw new InvalidDataException("El respaldo contiene una estructura de carpetas no permitida.");
                    }

                    // Backslashes become '/' so one test covers both separators; together with the
                    // FullName-equals-Name test only bare root-level names pass, e.g.
                    // "datos/calbevio.db" and "..\calbevio.db" are rejected.
                    string nombreRelativo = entrada.FullName.Replace('\\', '/');

                    if (nombreRelativo.Contains('/') ||
                        nombreRelativo.Contains("..", StringComparison.Ordinal) ||
                        Path.IsPathRooted(nombreRelativo) ||
                        !string.Equals(nombreRelativo, entrada.Name, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("El respaldo contiene una ruta de archivo no permitida.");
                    }

                    if (!EsArchivoPermitidoRespaldo(nombreRelativo))
                    {
                        throw new InvalidDataException("El respaldo contiene un archivo no permitido: " + nombreRelativo);
                    }

                    if (entrada.Length < 0 || entrada.Length > tamanoMaximoArchivoBytes)
                    {
                        throw new InvalidDataException("El archivo " + nombreRelativo + " supera el tamaño permitido.");
                    }

                    tamanoTotalDeclarado += entrada.Length;

                    // Example: three entries of 400 MiB each pass the per-file limit, but the
                    // third raises the total to 1200 MiB, above 1024 MiB, and is rejected.
                    if (tamanoTotalDeclarado > tamanoMaximoTotalBytes)
                    {
                        throw new InvalidDataException("El respaldo supera el tamaño máximo permitido.");
                    }

                    // Resolving the full path and requiring the destination folder plus a
                    // separator as its prefix is a second containment check; the separator keeps a
                    // sibling such as "...Restore_x2" from matching "...Restore_x".
                    string rutaDestinoCompleta = Path.GetFullPath(Path.Combine(carpetaDestino, nombreRelativo));
                    string carpetaDestinoCompleta = Path.GetFullPath(carpetaDestino)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    if (!rutaDestinoCompleta.StartsWith(carpetaDestinoCompleta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("El respaldo contiene una ruta insegura.");
                    }

                    // Each name may appear once, since a repeated entry finds the file written by
                    // its first occurrence; FileMode.CreateNew below would likewise refuse to
                    // overwrite.
                    if (File.Exists(rutaDestinoCompleta))
                    {
                        throw new InvalidDataException("El respaldo contiene archivos duplicados: " + nombreRelativo);
                    }

                    using System.IO.Stream origen = entrada.Open();
                    using FileStream destino = new FileStream(rutaDestinoCompleta, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    origen.CopyTo(destino);
                }
            }
        }

        /// <summary>
        /// Accepts exactly the root-level names CrearRespaldo produces, ignoring case; logo names
        /// must start with "logo_taller." and end in one of six image extensions, so
        /// "logo_taller.PNG" passes but "logo_taller.svg" and "logo_taller." do not.
        /// </summary>
        private static bool EsArchivoPermitidoRespaldo(string nombreArchivo)
        {
            if (string.Equals(nombreArchivo, NombreManifiesto, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(nombreArchivo, "calbevio.db", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nombreArchivo, "calbevio.db-wal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nombreArchivo, "calbevio.db-shm", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nombreArchivo, "configuracion_taller.json", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (nombreArchivo.StartsWith("logo_taller.", StringComparison.OrdinalIgnoreCase))
            {
                string extension = Path.GetExtension(nombreArchivo).ToLowerInvariant();
                return extension == ".png" || extension == ".jpg" || extension == ".jpeg" ||
                       extension == ".bmp" || extension == ".gif" || extension == ".webp";
            }

            return false;
        }

        private static void EliminarSiExiste(string ruta)
        {
            if (File.Exists(ruta))
            {
                File.Delete(ruta);
            }
        }

        /// <summary>
        /// Makes the destination match the source: copies over it when the source exists and
        /// deletes it otherwise, so no stale destination survives.
        /// </summary>
        private static void CopiarOEliminar(string origen, string destino)
        {
            if (File.Exists(origen))
            {
                File.Copy(origen, destino, true);
                return;
            }

            EliminarSiExiste(destino);
        }

        //* ============================================
        //* UTILIDADES
        //* ============================================
        /// <summary>
        /// Genera un nombre sugerido para el archivo de respaldo.
        /// </summary>
        /// <returns>Nombre de archivo con fecha y hora.</returns>
        public static string ObtenerNombreArchivoSugerido()
        {
            // On Windows a name like "Taller: Norte" becomes "Taller_ Norte", giving "Taller_
            // Norte_Respaldo_" plus date, hour and minute and the .ourtbackup extension; an empty
            // or whitespace-only name falls back to the fixed default.
            string nombreTaller = LimpiarNombreArchivo(ConfiguracionService.ObtenerNombreTaller());

            if (string.IsNullOrWhiteSpace(nombreTaller))
            {
                nombreTaller = "GarteriaTaller";
            }

            return $"{nombreTaller}_Respaldo_{DateTime.Now:yyyy-MM-dd_HHmm}.ourtbackup";
        }

        /// <summary>
        /// Optional files are skipped when absent; when present they overwrite any file at the
        /// destination.
        /// </summary>
        private static void CopiarSiExiste(string origen, string destino)
        {
            if (File.Exists(origen))
            {
                File.Copy(origen, destino, true);
            }
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with '_' and trims the ends;
        /// null, empty or whitespace-only input returns an empty string.
        /// </summary>
        private static string LimpiarNombreArchivo(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return "";
            }

            foreach (char invalido in Path.GetInvalidFileNameChars())
            {
                texto = texto.Replace(invalido, '_');
            }

            return texto.Trim();
        }

        /// <summary>
        /// Shape of the JSON manifest written by CrearRespaldo and read by RestaurarRespaldo and
        /// EsRespaldoValido; with default serializer options property names must match exactly, so
        /// renaming one stops existing backups from reading back.
        /// </summary>
        private sealed class RespaldoManifest
        {
            public string Producto { get; set; } = "";
            public string VersionFormato { get; set; } = "";
            public DateTime FechaCreacionUtc { get; set; }
            public string NombreTaller { get; set; } = "";
            public bool IncluyeConfiguracion { get; set; }
            public bool IncluyeLogo { get; set; }
            public string ArchivoLogo { get; set; } = "";
        }
    }

    /// <summary>
    /// Resultado de una restauración de respaldo.
    /// </summary>
    public sealed class ResultadoRestauracion
    {
        /// <summary>
        /// Instances are returned only on success, so Correcto is true in every returned value;
        /// RutaRespaldoEmergencia is empty when no live database existed to copy.
        /// </summary>
        public bool Correcto { get; set; }
        public string RutaRespaldoEmergencia { get; set; } = "";
        public string NombreTaller { get; set; } = "";
    }
}
