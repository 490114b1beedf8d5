/*
 * Keeps all of the shop's data in one SQLite file in a per-user local application data folder.
 * That data covers users with salted PBKDF2 password hashes, cash register sessions and their cash
 * movements, repair orders with payments, history and photo evidence, clients, products with an
 * inventory ledger, and sales with their lines. Nearly every public method first calls
 * Inicializar, which creates or migrates tables idempotently and relinks unlinked repairs to
 * clients, then opens its own short-lived connection. Sales, payments, repairs, stock changes and
 * cash operations each run inside one transaction that rolls back as a whole on any exception.
 * Cash sessions cache their totals, and every path that records a cash sale or cash movement
 * rebuilds them with RecalcularSesionCaja inside that same transaction, reading the logged-in user
 * and role from SesionUsuarioService.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;

namespace CalbeVio.Services;

/// <summary>
/// Static and stateless apart from the readonly paths below; no connection is shared between calls,
/// so each method opens, uses and disposes its own SqliteConnection.
/// </summary>
public static class DatabaseService
{
    /// <summary>
    /// Root folder for the database file and for the Evidencias subfolder where repair photos are
    /// copied; resolved once when the type is first used.
    /// </summary>
    private static readonly string CarpetaDatos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeVio");

    /// <summary>
    /// The single database file that holds every table this class creates.
    /// </summary>
    private static readonly string RutaBaseDatos = Path.Combine(CarpetaDatos, "calbevio.db");

    /// <summary>
    /// Returns the path without calling Inicializar, so the file may not exist yet when this is
    /// read.
    /// </summary>
    public static string ObtenerRutaBaseDatos() => RutaBaseDatos;
    /// <summary>
    /// Only the data source is set, so every connection uses the provider's default options.
    /// </summary>
    private static readonly string ConnectionString = $"Data Source={RutaBaseDatos}";

    /// <summary>
    /// Idempotent setup run at the start of almost every public method: every CREATE uses IF NOT
    /// EXISTS and every migration checks before altering, so repeated calls leave an up-to-date
    /// database unchanged apart from the repair-to-client relinking at the end.
    /// </summary>
    public static void Inicializar()
    {
        // SQLite creates a missing database file but not missing parent folders, so the folder has
        // to exist before Open.
        if (!Directory.Exists(CarpetaDatos))
        {
            Directory.CreateDirectory(CarpetaDatos);
        }

        using SqliteConnection conexion = new(ConnectionString);
        // Opening with the default mode creates the database file on first run.
        conexion.Open();

        // Users and cash tables come first; later tables declare foreign keys to them.
        CrearTablaUsuarios(conexion);
        CrearTablaSesionesCaja(conexion);
        CrearTablaMovimientosCaja(conexion);

        // PagosReparaciones is created before Reparaciones; SQLite accepts a foreign key that
        // names a table created later, because it resolves the target only when the key is used.
        CrearTablaPagosReparaciones(conexion);
        CrearTablaReparaciones(conexion);
        CrearTablaHistorial(conexion);
        CrearTablaClientes(conexion);
        CrearTablaProductos(conexion);
        CrearTablaMovimientosInventario(conexion);
        CrearTablaEvidenciasReparaciones(conexion);

        // Create, then migrate: on a new database the migration finds every column already
        // present; on an older one the create is a no-op and the migration adds the missing
        // columns and their indexes.
        CrearTablaVentas(conexion);
        MigrarTablaVentas(conexion);
        CrearTablaDetalleVentas(conexion);

        // The ClienteId column must exist before the relinking step below writes to it.
        MigrarClienteIdEnReparaciones(conexion);
        // Runs on every Inicializar call, so repairs saved with a phone or email that later
        // matches a client are picked up the next time any method runs.
        VincularReparacionesAntiguasAClientes(conexion);
    }

    /// <summary>
    /// Usuario is unique case-insensitively, so "Ana" and "ana" cannot both exist; Activo is stored
    /// as 0 or 1 and dates as text.
    /// </summary>
    private static void CrearTablaUsuarios(SqliteConnection conexion)
    {
        string sql = @"
                CREATE TABLE IF NOT EXISTS Usuarios
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Nombre TEXT NOT NULL,
                    Usuario TEXT NOT NULL COLLATE NOCASE UNIQUE,
                    PasswordHash TEXT NOT NULL,
                    PasswordSalt TEXT NOT NULL,
                    Iteraciones INTEGER NOT NULL DEFAULT 210000,
                    Rol TEXT NOT NULL DEFAULT 'Empleado',
                    Activo INTEGER NOT NULL DEFAULT 1,
                    FechaCreacion TEXT NOT NULL,
                    UltimoAcceso TEXT
                );

                CREATE UNIQUE INDEX IF NOT EXISTS
                IX_Usuarios_Usuario
                ON Usuarios(Usuario COLLATE NOCASE);

                CREATE INDEX IF NOT EXISTS
                IX_Usuarios_Activo
                ON Usuarios(Activo);

                CREATE INDEX IF NOT EXISTS
                IX_Usuarios_Rol
                ON Usuarios(Rol);
            ";

        using SqliteCommand comando = new(sql, conexion);
        // One ExecuteNonQuery runs the table and all three index statements in the command text.
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts users of any state, so a database that has only inactive users still reports true.
    /// </summary>
    public static bool ExisteAlgunUsuario()
    {
        Inicializar();

        using SqliteConnection conexion = new(ConnectionString);
        conexion.Open();

        using SqliteCommand comando = new("SELECT EXISTS(SELECT 1 FROM Usuarios LIMIT 1);", conexion);
        // EXISTS yields 0 or 1, which the provider returns as a long.
        long resultado = Convert.ToInt64(comando.ExecuteScalar());
        return resultado == 1;
    }

    /// <summary>
    /// Validates, hashes the password with a fresh salt, inserts the row and returns the new Id.
    /// The passed object is updated in place: Id, the final Rol, FechaCreacion and Iteraciones are
    /// set, and the hash and salt fields are blanked.
    /// </summary>
    public static long GuardarUsuario(UsuarioRegistro usuario, string password)
    {
        Inicializar();

        // ValidarDatosUsuario below reads and rewrites usuario.Rol, so the null check must come
        // first.
        if (usuario == null)
        {
            throw new ArgumentNullException(nameof(usuario));
        }

        // Throws ArgumentException with a user-facing message for a blank name, a username shorter
        // than 3 characters after trimming, or a password shorter than 8.
        ValidarDatosUsuario(usuario, password, validarPassword: true);

        using SqliteConnection conexion = new(ConnectionString);
        conexion.Open();

        bool esPrimerUsuario;

        // Counts inactive users too, so the administrator bootstrap below happens only while the
        // table is completely empty.
        using (SqliteCommand contador = new("SELECT COUNT(*) FROM Usuarios;", conexion))
        {
            long total = Convert.ToInt64(contador.ExecuteScalar());
            esPrimerUsuario = total == 0;
        }

        // The first user ever saved becomes Administrador whatever role was requested; later users
        // get the normalized requested role, e.g. " encargado" becomes "Encargado" and an unknown
        // role becomes "Empleado".
        string rol = esPrimerUsuario
            ? "Administrador"
            : NormalizarRol(usuario.Rol);

        // A new 32-byte random salt per user, so two users with the same password store different
        // hashes.
        byte[] salt = RandomNumberGenerator.GetBytes(32);

        // The same iteration count is written to the Iteraciones column so verification can repeat
        // the exact derivation.
        byte[] hash = CrearHashPassword(password, salt, 210000);

        // A fixed, sortable text format written with invariant culture so digits and separators do
        // not depend on the machine's regional settings.
        string fechaCreacion = DateTime.Now.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);

        const string sql = @"
                INSERT INTO Usuarios
                (
                    Nombre,
                    Usuario,
                    PasswordHash,
                    PasswordSalt,
                    Iteraciones,
                    Rol,
                    Activo,
                    FechaCreacion,
                    UltimoAcceso
                )
                VALUES
                (
                    @Nombre,
                    @Usuario,
                    @PasswordHash,
                    @PasswordSalt,
                    @Iteraciones,
                    @Rol,
                    @Activo,
                    @FechaCreacion,
                    NULL
                );
            ";

        // Only the insert and the Id lookup are inside the try, so only a failure there can turn
        // into the duplicate-username message.
        try
        {
            using SqliteCommand comando = new(sql, conexion);

            // Name and username are stored trimmed; validation already guaranteed neither is
            // blank.
            comando.Parameters.AddWithValue(
                "@Nombre",
                usuario.Nombre.Trim());

            comando.Parameters.AddWithValue(
                "@Usuario",
                usuario.Usuario.Trim());

            // Hash and salt are stored as Base64 text; 32 bytes become 44 characters each.
            comando.Parameters.AddWithValue(
                "@PasswordHash",
                Convert.ToBase64String(hash));

            comando.Parameters.AddWithValue(
                "@PasswordSalt",
                Convert.ToBase64String(salt));

            comando.Parameters.AddWithValue(
                "@Iteraciones",
                210000);

            comando.Parameters.AddWithValue(
                "@Rol",
                rol);

            // The caller decides whether the new account starts active; readers treat only 1 as
            // active.
            comando.Parameters.AddWithValue(
                "@Activo",
                usuario.Activo ? 1 : 0);

            comando.Parameters.AddWithValue(
                "@FechaCreacion",
                fechaCreacion);

            // last_insert_rowid must run on this same connection, because the value is tracked per
            // connection.
            comando.ExecuteNonQuery();

            using SqliteCommand obtenerId =
                new("SELECT last_insert_rowid();", conexion);

            usuario.Id = Convert.ToInt64(
                obtenerId.ExecuteScalar());

            usuario.Rol = rol;
            usuario.FechaCreacion = fechaCreacion;

            // The returned object carries no hash or salt, only the row's identity and metadata.
            usuario.PasswordHash = "";
            usuario.PasswordSalt = "";
            usuario.Iteraciones = 210000;

            return usuario.Id;
        }
        catch (SqliteException ex)
            when (ex.SqliteErrorCode == 19)
        {
            // A SqliteException with code 19 from the insert is rethrown with the
            // duplicate-username message, keeping the original as the inner exception.
            throw new InvalidOperationException(
                "Ese nombre de usuario ya está registrado.",
                ex);
        }
    }

    /// <summary>
    /// Returns the user only when the name exists, the account is active, the stored hash and salt
    /// decode and the password derives the same hash. Every other outcome, including blank input,
    /// returns null, so callers cannot tell why a login failed. On success it also stamps
    /// UltimoAcceso.
    /// </summary>
    public static UsuarioRegistro? ValidarUsuario(
        string nombreUsuario,
        string password)
    {
        Inicializar();

        // A blank username or empty password fails without touching the table; a password made
        // only of spaces still goes on to hashing.
        if (string.IsNullOrWhiteSpace(nombreUsuario) ||
            string.IsNullOrEmpty(password))
        {
            return null;
        }

        using SqliteConnection conexion = new(ConnectionString);
        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Usuario,
                    PasswordHash,
                    PasswordSalt,
                    Iteraciones,
                    Rol,
                    Activo,
                    FechaCreacion,
                    UltimoAcceso
                FROM Usuarios
                WHERE Usuario = @Usuario COLLATE NOCASE
                LIMIT 1;
            ";

        using SqliteCommand comando = new(sql, conexion);

        // The lookup trims the input and compares with NOCASE, so " ANA " finds the row stored as
        // "ana".
        comando.Parameters.AddWithValue(
            "@Usuario",
            nombreUsuario.Trim());

        using SqliteDataReader reader = comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        // Passing true keeps the hash and salt in the object, since both are needed for the
        // comparison below.
        UsuarioRegistro usuario =
            CrearUsuarioDesdeReader(reader, true);

        // The reader is closed so the UPDATE later in this method can run on the same connection.
        reader.Close();

        // Inactive accounts are refused before any hashing, even with the correct password.
        if (!usuario.Activo)
        {
            return null;
        }

        byte[] salt;

        byte[] hashGuardado;

        // Convert.FromBase64String throws on malformed text; the catch turns a corrupted row into
        // an ordinary failed login.
        try
        {
            salt = Convert.FromBase64String(
                usuario.PasswordSalt);

            hashGuardado = Convert.FromBase64String(
                usuario.PasswordHash);
        }
        catch
        {
            return null;
        }

        // Uses the iteration count stored with the row, so users hashed with a different count
        // still verify.
        byte[] hashIntento = CrearHashPassword(
            password,
            salt,
            usuario.Iteraciones);

        // FixedTimeEquals takes the same time wherever the arrays differ and returns false if
        // their lengths differ.
        bool correcto = CryptographicOperations
            .FixedTimeEquals(
                hashGuardado,
                hashIntento);

        if (!correcto)
        {
            return null;
        }

        // The last-access timestamp is written only after a successful check.
        string ultimoAcceso = DateTime.Now.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);

        const string actualizarSql = @"
                    UPDATE Usuarios
                    SET UltimoAcceso = @UltimoAcceso
                    WHERE Id = @Id;";

        using SqliteCommand actualizar =
            new(actualizarSql, conexion);

        actualizar.Parameters.AddWithValue(
            "@UltimoAcceso",
            ultimoAcceso);

        actualizar.Parameters.AddWithValue(
            "@Id",
            usuario.Id);

        actualizar.ExecuteNonQuery();

        // The returned object reflects the value just stored.
        usuario.UltimoAcceso = ultimoAcceso;

        // As in GuardarUsuario, the hash and salt are blanked before the object leaves this
        // method.
        usuario.PasswordHash = "";
        usuario.PasswordSalt = "";

        return usuario;
    }

    /// <summary>
    /// Lists every user, active ones first (Activo DESC puts 1 before 0), then by name
    /// case-insensitively, then by Id; hash and salt are left empty.
    /// </summary>
    public static List<UsuarioRegistro> ObtenerUsuarios()
    {
        Inicializar();

        List<UsuarioRegistro> usuarios = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Usuario,
                    PasswordHash,
                    PasswordSalt,
                    Iteraciones,
                    Rol,
                    Activo,
                    FechaCreacion,
                    UltimoAcceso
                FROM Usuarios
                ORDER BY Activo DESC,
                         Nombre COLLATE NOCASE ASC,
                         Id ASC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        // Each row maps by column position, so the SELECT above must keep the column order
        // CrearUsuarioDesdeReader expects.
        while (reader.Read())
        {
            usuarios.Add(
                CrearUsuarioDesdeReader(reader, false));
        }

        return usuarios;
    }

    /// <summary>
    /// Returns the user whether active or not, without hash or salt; null when no row has that Id.
    /// </summary>
    public static UsuarioRegistro? ObtenerUsuarioPorId(long id)
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Usuario,
                    PasswordHash,
                    PasswordSalt,
                    Iteraciones,
                    Rol,
                    Activo,
                    FechaCreacion,
                    UltimoAcceso
                FROM Usuarios
                WHERE Id = @Id
                LIMIT 1;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Id",
            id);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearUsuarioDesdeReader(
            reader,
            false);
    }

    /// <summary>
    /// Updates only Nombre, Usuario and Rol; Activo and the password change through
    /// CambiarEstadoUsuario and CambiarPasswordUsuario. Returns false when no row has the Id and
    /// throws on invalid data, a duplicate username, or a demotion of the last active
    /// administrator.
    /// </summary>
    public static bool ActualizarUsuario(
        UsuarioRegistro usuario)
    {
        Inicializar();

        if (usuario == null)
        {
            throw new ArgumentNullException(nameof(usuario));
        }

        // Ids start at 1, so zero or negative means the object was never saved.
        if (usuario.Id <= 0)
        {
            throw new ArgumentException(
                "El usuario no tiene un ID válido.");
        }

        // Passing null with validarPassword false checks only the name fields, and normalizes
        // usuario.Rol in place.
        ValidarDatosUsuario(
            usuario,
            null,
            validarPassword: false);

        using SqliteConnection conexion =
            new(ConnectionString);

        // The connection is opened before the administrator check so the count and the update see
        // the same database state.
        conexion.Open();

        // As in CambiarEstadoUsuario, the only active Administrador cannot lose that role.
        if (NormalizarRol(usuario.Rol) != "Administrador")
        {
            // Yields 1 only when this user is currently an active Administrador and no other
            // active Administrador exists. Example: A active admin, B inactive admin; demoting A
            // counts 1 and throws. With B active it counts 0 and the demotion proceeds.
            const string contarSql = @"
                    SELECT COUNT(*)
                    FROM Usuarios
                    WHERE Id = @Id
                      AND Activo = 1
                      AND Rol = 'Administrador' COLLATE NOCASE
                      AND NOT EXISTS (
                          SELECT 1
                          FROM Usuarios
                          WHERE Id <> @Id
                            AND Activo = 1
                            AND Rol = 'Administrador' COLLATE NOCASE);";

            using SqliteCommand contar =
                new(contarSql, conexion);

            contar.Parameters.AddWithValue(
                "@Id",
                usuario.Id);

            // Any count above zero means the demotion would leave no active administrator.
            if (Convert.ToInt64(contar.ExecuteScalar()) > 0)
            {
                throw new InvalidOperationException(
                    "No puedes quitar el rol al último administrador activo.");
            }
        }

        // The role written is normalized again below, so any casing of a role name is stored
        // canonically.
        const string sql = @"
                UPDATE Usuarios
                SET
                    Nombre = @Nombre,
                    Usuario = @Usuario,
                    Rol = @Rol
                WHERE Id = @Id;
            ";

        try
        {
            using SqliteCommand comando =
                new(sql, conexion);

            comando.Parameters.AddWithValue(
                "@Nombre",
                usuario.Nombre.Trim());

            comando.Parameters.AddWithValue(
                "@Usuario",
                usuario.Usuario.Trim());

            comando.Parameters.AddWithValue(
                "@Rol",
                NormalizarRol(usuario.Rol));

            comando.Parameters.AddWithValue(
                "@Id",
                usuario.Id);

            // True when a row with that Id was found and updated.
            return comando.ExecuteNonQuery() > 0;
        }
        catch (SqliteException ex)
            when (ex.SqliteErrorCode == 19)
        {
            throw new InvalidOperationException(
                "Ese nombre de usuario ya está registrado.",
                ex);
        }
    }

    /// <summary>
    /// Sets Activo for a user. Returns false for an invalid Id or a missing user; throws when the
    /// change would deactivate the last active administrator. Reactivation is never checked.
    /// </summary>
    public static bool CambiarEstadoUsuario(
        long usuarioId,
        bool activo)
    {
        Inicializar();

        if (usuarioId <= 0)
        {
            return false;
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        // Only deactivation needs the administrator guard; turning an account on cannot remove the
        // last admin.
        if (!activo)
        {
            // Reads the current role and state so the guard applies only to a user who is an
            // active admin right now.
            const string revisarSql = @"
                        SELECT Rol, Activo
                        FROM Usuarios
                        WHERE Id = @Id
                        LIMIT 1;";

            using SqliteCommand revisar =
                new(revisarSql, conexion);

            revisar.Parameters.AddWithValue(
                "@Id",
                usuarioId);

            using SqliteDataReader reader =
                revisar.ExecuteReader();

            // A missing user returns false before any update is attempted.
            if (!reader.Read())
            {
                return false;
            }

            string rol =
                reader["Rol"]?.ToString() ?? "";

            // If the user is already inactive, the count below is skipped and the update just
            // writes 0 again.
            bool activoActual =
                Convert.ToInt32(reader["Activo"]) == 1;

            // Closed so the count and the update can run on this connection.
            reader.Close();

            // Compared case-insensitively, matching the NOCASE comparison used in the SQL counts.
            if (activoActual &&
                string.Equals(
                    rol,
                    "Administrador",
                    StringComparison.OrdinalIgnoreCase))
            {
                const string contarSql = @"
                            SELECT COUNT(*)
                            FROM Usuarios
                            WHERE Activo = 1
                              AND Rol = 'Administrador' COLLATE NOCASE;";

                using SqliteCommand contar =
                    new(contarSql, conexion);

                // The count includes the user being deactivated, so a result of 1 or less means
                // they are the only active administrator.
                long totalAdmins =
                    Convert.ToInt64(
                        contar.ExecuteScalar());

                if (totalAdmins <= 1)
                {
                    throw new InvalidOperationException(
                        "No puedes desactivar al último administrador activo.");
                }
            }
        }

        const string sql = @"
                    UPDATE Usuarios
                    SET Activo = @Activo
                    WHERE Id = @Id;";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Activo",
            activo ? 1 : 0);

        comando.Parameters.AddWithValue(
            "@Id",
            usuarioId);

        // True when the row existed and was updated.
        return comando.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Replaces the hash, salt and iteration count for any user Id without asking for the current
    /// password. Returns false for an Id of 0 or below or when no row matches; throws when the new
    /// password is shorter than 8 characters.
    /// </summary>
    public static bool CambiarPasswordUsuario(
        long usuarioId,
        string nuevaPassword)
    {
        Inicializar();

        if (usuarioId <= 0)
        {
            return false;
        }

        // Validation runs before any hashing or database work, so a short password never opens a
        // connection.
        ValidarPassword(nuevaPassword);

        // A fresh salt on every change, so reusing an old password still produces a new stored
        // hash.
        byte[] salt =
            RandomNumberGenerator.GetBytes(32);

        byte[] hash =
            CrearHashPassword(
                nuevaPassword,
                salt,
                210000);

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                    UPDATE Usuarios
                    SET
                        PasswordHash = @PasswordHash,
                        PasswordSalt = @PasswordSalt,
                        Iteraciones = @Iteraciones
                    WHERE Id = @Id;";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@PasswordHash",
            Convert.ToBase64String(hash));

        comando.Parameters.AddWithValue(
            "@PasswordSalt",
            Convert.ToBase64String(salt));

        comando.Parameters.AddWithValue(
            "@Iteraciones",
            210000);

        comando.Parameters.AddWithValue(
            "@Id",
            usuarioId);

        // False when no row had that Id; the password is left unchanged in that case.
        return comando.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Self-service change: the current password is verified through ValidarUsuario first, which
    /// also refuses inactive accounts and updates UltimoAcceso on success. A wrong current password
    /// returns false; a too-short new password throws.
    /// </summary>
    public static bool CambiarMiPassword(
        string nombreUsuario,
        string passwordActual,
        string nuevaPassword)
    {
        UsuarioRegistro? usuario =
            ValidarUsuario(
                nombreUsuario,
                passwordActual);

        if (usuario == null)
        {
            return false;
        }

        return CambiarPasswordUsuario(
            usuario.Id,
            nuevaPassword);
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 producing 32 bytes; the same password, salt and count always give
    /// the same bytes, which is what verification relies on.
    /// </summary>
    private static byte[] CrearHashPassword(
        string password,
        byte[] salt,
        int iteraciones)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iteraciones,
            HashAlgorithmName.SHA256,
            32);
    }

    /// <summary>
    /// Throws ArgumentException with a user-facing message on the first failed rule, and rewrites
    /// usuario.Rol to its canonical form as a side effect.
    /// </summary>
    private static void ValidarDatosUsuario(
        UsuarioRegistro usuario,
        string? password,
        bool validarPassword)
    {
        if (string.IsNullOrWhiteSpace(usuario.Nombre))
        {
            throw new ArgumentException(
                "El nombre del empleado es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(usuario.Usuario))
        {
            throw new ArgumentException(
                "El nombre de usuario es obligatorio.");
        }

        // The length is measured after trimming, so " ab " fails while "abc" passes.
        if (usuario.Usuario.Trim().Length < 3)
        {
            throw new ArgumentException(
                "El usuario debe tener al menos 3 caracteres.");
        }

        // Normalized in place so the caller and the later SQL both see one of the three canonical
        // role names.
        usuario.Rol = NormalizarRol(usuario.Rol);

        if (validarPassword)
        {
            // A null password becomes empty so it fails the length rule instead of throwing a null
            // reference.
            ValidarPassword(password ?? "");
        }
    }

    /// <summary>
    /// Rejects null, blank or whitespace-only text, and anything under 8 characters; spaces inside
    /// a longer password count toward the length.
    /// </summary>
    private static void ValidarPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password) ||
            password.Length < 8)
        {
            throw new ArgumentException(
                "La contraseña debe tener al menos 8 caracteres.");
        }
    }

    /// <summary>
    /// Maps a role case-insensitively after trimming to one of three canonical names; null, blank
    /// or any other text becomes "Empleado", e.g. "ADMINISTRADOR " → "Administrador", "Jefe" →
    /// "Empleado".
    /// </summary>
    private static string NormalizarRol(string rol)
    {
        string rolLimpio = rol?.Trim() ?? "";

        if (string.Equals(
                rolLimpio,
                "Administrador",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Administrador";
        }

        if (string.Equals(
                rolLimpio,
                "Encargado",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Encargado";
        }

        return "Empleado";
    }

    /// <summary>
    /// Maps a row by column position (Id, Nombre, Usuario, PasswordHash, PasswordSalt, Iteraciones,
    /// Rol, Activo, FechaCreacion, UltimoAcceso); with incluirSeguridad false the hash and salt
    /// stay empty. A NULL iteration count falls back to 210000 and a NULL Activo reads as inactive.
    /// </summary>
    private static UsuarioRegistro CrearUsuarioDesdeReader(
        SqliteDataReader reader,
        bool incluirSeguridad)
    {
        return new UsuarioRegistro
        {
            Id = ObtenerLong(reader, 0),
            Nombre = ObtenerTexto(reader, 1),
            Usuario = ObtenerTexto(reader, 2),
            PasswordHash =
                incluirSeguridad ? ObtenerTexto(reader, 3) : "",
            PasswordSalt =
                incluirSeguridad ? ObtenerTexto(reader, 4) : "",
            Iteraciones = reader.IsDBNull(5)
                ? 210000
                : Convert.ToInt32(reader.GetValue(5)),
            Rol = ObtenerTexto(reader, 6),
            Activo = !reader.IsDBNull(7) &&
                     Convert.ToInt32(reader.GetValue(7)) == 1,
            FechaCreacion = ObtenerTexto(reader, 8),
            UltimoAcceso = ObtenerTexto(reader, 9)
        };
    }

    /// <summary>
    /// One row per register shift. VentasEfectivo, Entradas, Salidas and EfectivoEsperado are
    /// cached totals rebuilt by RecalcularSesionCaja; EfectivoContado and Diferencia stay NULL
    /// until CerrarCaja; Estado moves from 'Abierta' to 'Cerrada'.
    /// </summary>
    private static void CrearTablaSesionesCaja(
        SqliteConnection conexion)
    {
        const string sql = @"
                CREATE TABLE IF NOT EXISTS SesionesCaja
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    UsuarioAperturaId INTEGER NOT NULL,
                    UsuarioCierreId INTEGER,
                    FechaApertura TEXT NOT NULL,
                    FechaCierre TEXT,
                    FondoInicial REAL NOT NULL DEFAULT 0,
                    VentasEfectivo REAL NOT NULL DEFAULT 0,
                    Entradas REAL NOT NULL DEFAULT 0,
                    Salidas REAL NOT NULL DEFAULT 0,
                    EfectivoEsperado REAL NOT NULL DEFAULT 0,
                    EfectivoContado REAL,
                    Diferencia REAL,
                    Estado TEXT NOT NULL DEFAULT 'Abierta',
                    Notas TEXT,
                    FOREIGN KEY (UsuarioAperturaId)
                        REFERENCES Usuarios(Id),
                    FOREIGN KEY (UsuarioCierreId)
                        REFERENCES Usuarios(Id)
                );

                CREATE INDEX IF NOT EXISTS
                IX_SesionesCaja_Estado
                ON SesionesCaja(Estado);

                CREATE INDEX IF NOT EXISTS
                IX_SesionesCaja_FechaApertura
                ON SesionesCaja(FechaApertura);

                CREATE INDEX IF NOT EXISTS
                IX_SesionesCaja_UsuarioAperturaId
                ON SesionesCaja(UsuarioAperturaId);
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        // Runs the table and index statements together.
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Manual and payment-linked cash movements per session; Tipo holds 'Entrada' or 'Salida',
    /// which RecalcularSesionCaja sums separately.
    /// </summary>
    private static void CrearTablaMovimientosCaja(
        SqliteConnection conexion)
    {
        const string sql = @"
                CREATE TABLE IF NOT EXISTS MovimientosCaja
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SesionCajaId INTEGER NOT NULL,
                    UsuarioId INTEGER NOT NULL,
                    Tipo TEXT NOT NULL,
                    Concepto TEXT NOT NULL,
                    Monto REAL NOT NULL DEFAULT 0,
                    Fecha TEXT NOT NULL,
                    Notas TEXT,
                    FOREIGN KEY (SesionCajaId)
                        REFERENCES SesionesCaja(Id),
                    FOREIGN KEY (UsuarioId)
                        REFERENCES Usuarios(Id)
                );

                CREATE INDEX IF NOT EXISTS
                IX_MovimientosCaja_SesionCajaId
                ON MovimientosCaja(SesionCajaId);

                CREATE INDEX IF NOT EXISTS
                IX_MovimientosCaja_UsuarioId
                ON MovimientosCaja(UsuarioId);

                CREATE INDEX IF NOT EXISTS
                IX_MovimientosCaja_Fecha
                ON MovimientosCaja(Fecha);
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.ExecuteNonQuery();
    }
    /// <summary>
    /// All sessions, newest first; the LEFT JOIN keeps a session even when its opening user row is
    /// missing, with an empty name.
    /// </summary>
    public static List<SesionCajaRegistro>
        ObtenerHistorialSesionesCaja()
    {
        Inicializar();

        List<SesionCajaRegistro> sesiones = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    S.Id,
                    S.UsuarioAperturaId,
                    S.UsuarioCierreId,
                    S.FechaApertura,
                    S.FechaCierre,
                    S.FondoInicial,
                    S.VentasEfectivo,
                    S.Entradas,
                    S.Salidas,
                    S.EfectivoEsperado,
                    S.EfectivoContado,
                    S.Diferencia,
                    S.Estado,
                    S.Notas,
                    COALESCE(U.Nombre, '') AS NombreUsuarioApertura
                FROM SesionesCaja S
                LEFT JOIN Usuarios U
                    ON U.Id = S.UsuarioAperturaId
                ORDER BY S.Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        // Mapping is by column name, so the SELECT must keep the NombreUsuarioApertura alias.
        while (reader.Read())
        {
            SesionCajaRegistro sesion =
                CrearSesionCajaDesdeReader(reader);

            sesiones.Add(sesion);
        }

        return sesiones;
    }

    /// <summary>
    /// The newest session whose Estado is 'Abierta' in any casing, or null when none is open.
    /// AbrirCaja refuses to open a second one, and LIMIT 1 picks the latest if more ever exist.
    /// </summary>
    public static SesionCajaRegistro?
        ObtenerSesionCajaAbierta()
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    S.Id,
                    S.UsuarioAperturaId,
                    S.UsuarioCierreId,
                    S.FechaApertura,
                    S.FechaCierre,
                    S.FondoInicial,
                    S.VentasEfectivo,
                    S.Entradas,
                    S.Salidas,
                    S.EfectivoEsperado,
                    S.EfectivoContado,
                    S.Diferencia,
                    S.Estado,
                    S.Notas,
                    COALESCE(U.Nombre, '') AS NombreUsuarioApertura
                FROM SesionesCaja S
                LEFT JOIN Usuarios U
                    ON U.Id = S.UsuarioAperturaId
                WHERE S.Estado = 'Abierta' COLLATE NOCASE
                ORDER BY S.Id DESC
                LIMIT 1;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearSesionCajaDesdeReader(reader);
    }

    /// <summary>
    /// Opens a new shift with the given starting cash and returns its Id; throws when no user is
    /// given, the fund is negative, or any session is already open, whoever opened it.
    /// </summary>
    public static long AbrirCaja(
        long usuarioId,
        decimal fondoInicial,
        string notas = "")
    {
        Inicializar();

        // An Id of 0 or below means no logged-in user, reported as an operation error rather than
        // a bad argument.
        if (usuarioId <= 0)
        {
            throw new InvalidOperationException(
                "Debes iniciar sesión para abrir la caja.");
        }

        // Zero is allowed, so a shift may start with an empty drawer.
        if (fondoInicial < 0)
        {
            throw new ArgumentException(
                "El fondo inicial no puede ser negativo.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            // The open-session check runs inside the transaction, so the check and the insert
            // commit together.
            using (SqliteCommand revisar = new(
                @"
                        SELECT COUNT(*)
                        FROM SesionesCaja
                        WHERE Estado = 'Abierta' COLLATE NOCASE;",
                conexion,
                transaccion))
            {
                long abiertas =
                    Convert.ToInt64(
                        revisar.ExecuteScalar());

                if (abiertas > 0)
                {
                    throw new InvalidOperationException(
                        "Ya existe una sesión de caja abierta.");
                }
            }

            string fechaApertura =
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture);

            // The three running totals start at zero and the expected cash starts equal to the
            // fund; e.g. a fund of 500 gives EfectivoEsperado 500 until sales or movements are
            // recorded.
            const string sql = @"
                        INSERT INTO SesionesCaja
                        (
                            UsuarioAperturaId,
                            FechaApertura,
                            FondoInicial,
                            VentasEfectivo,
                            Entradas,
                            Salidas,
                            EfectivoEsperado,
                            Estado,
                            Notas
                        )
                        VALUES
                        (
                            @UsuarioAperturaId,
                            @FechaApertura,
                            @FondoInicial,
                            0,
                            0,
                            0,
                            @EfectivoEsperado,
                            'Abierta',
                            @Notas
                        );";

            using (SqliteCommand comando =
                new(sql, conexion, transaccion))
            {
                comando.Parameters.AddWithValue(
                    "@UsuarioAperturaId",
                    usuarioId);

                comando.Parameters.AddWithValue(
                    "@FechaApertura",
                    fechaApertura);

                comando.Parameters.AddWithValue(
                    "@FondoInicial",
                    fondoInicial);

                // The same value is bound twice because, with no sales or movements yet, the
                // expected cash is exactly the fund.
                comando.Parameters.AddWithValue(
                    "@EfectivoEsperado",
                    fondoInicial);

                // A null note is stored as an empty string.
                comando.Parameters.AddWithValue(
                    "@Notas",
                    notas ?? "");

                comando.ExecuteNonQuery();
            }

            long sesionId;

            using (SqliteCommand obtenerId =
                new("SELECT last_insert_rowid();",
                    conexion,
                    transaccion))
            {
                sesionId = Convert.ToInt64(
                    obtenerId.ExecuteScalar());
            }

            // Committed only after the Id is read, so a failure there leaves no session behind.
            transaccion.Commit();

            return sesionId;
        }
        catch
        {
            // Any exception, including the already-open refusal, undoes the transaction, and the
            // bare throw keeps the original stack trace.
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Records a manual cash in or out on an open session and returns the movement Id. The insert
    /// and the recalculation of the session totals commit together.
    /// </summary>
    public static long RegistrarMovimientoCaja(
        long sesionCajaId,
        long usuarioId,
        string tipo,
        string concepto,
        decimal monto,
        string notas = "")
    {
        Inicializar();

        // Both Ids must be positive; the session's opener is not compared with usuarioId here.
        if (sesionCajaId <= 0 ||
            usuarioId <= 0)
        {
            throw new ArgumentException(
                "La sesión y el usuario son obligatorios.");
        }

        // Accepts "Entrada" or "Salida" in any casing and with surrounding spaces, e.g. " salida"
        // is stored as "Salida"; anything else throws.
        string tipoNormalizado =
            tipo?.Trim() ?? "";

        if (!string.Equals(
                tipoNormalizado,
                "Entrada",
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(
                tipoNormalizado,
                "Salida",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "El movimiento debe ser Entrada o Salida.");
        }

        tipoNormalizado = string.Equals(
            tipoNormalizado,
            "Entrada",
            StringComparison.OrdinalIgnoreCase)
            ? "Entrada"
            : "Salida";

        if (string.IsNullOrWhiteSpace(concepto))
        {
            throw new ArgumentException(
                "El concepto es obligatorio.");
        }

        // Amounts are always positive; the direction comes from Tipo, so a refund is a Salida of a
        // positive amount.
        if (monto <= 0)
        {
            throw new ArgumentException(
                "El monto debe ser mayor que cero.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            // Rechecked inside the transaction, so a session closed after the caller last looked
            // is refused.
            using (SqliteCommand revisar = new(
                @"
                        SELECT COUNT(*)
                        FROM SesionesCaja
                        WHERE Id = @Id
                          AND Estado = 'Abierta' COLLATE NOCASE;",
                conexion,
                transaccion))
            {
                revisar.Parameters.AddWithValue(
                    "@Id",
                    sesionCajaId);

                long abierta =
                    Convert.ToInt64(
                        revisar.ExecuteScalar());

                // Zero means the Id is unknown or the session is already closed.
                if (abierta == 0)
                {
                    throw new InvalidOperationException(
                        "La sesión de caja ya no está abierta.");
                }
            }

            string fecha =
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture);

            const string sql = @"
                        INSERT INTO MovimientosCaja
                        (
                            SesionCajaId,
                            UsuarioId,
                            Tipo,
                            Concepto,
                            Monto,
                            Fecha,
                            Notas
                        )
                        VALUES
                        (
                            @SesionCajaId,
                            @UsuarioId,
                            @Tipo,
                            @Concepto,
                            @Monto,
                            @Fecha,
                            @Notas
                        );";

            using (SqliteCommand comando =
                new(sql, conexion, transaccion))
            {
                comando.Parameters.AddWithValue(
                    "@SesionCajaId",
                    sesionCajaId);

                comando.Parameters.AddWithValue(
                    "@UsuarioId",
                    usuarioId);

                comando.Parameters.AddWithValue(
                    "@Tipo",
                    tipoNormalizado);

                // The concept is stored trimmed; it was checked as non-blank above.
                comando.Parameters.AddWithValue(
                    "@Concepto",
                    concepto.Trim());

                comando.Parameters.AddWithValue(
                    "@Monto",
                    monto);

                comando.Parameters.AddWithValue(
                    "@Fecha",
                    fecha);

                comando.Parameters.AddWithValue(
                    "@Notas",
                    notas ?? "");

                comando.ExecuteNonQuery();
            }

            long movimientoId;

            using (SqliteCommand obtenerId =
                new("SELECT last_insert_rowid();",
                    conexion,
                    transaccion))
            {
                movimientoId = Convert.ToInt64(
                    obtenerId.ExecuteScalar());
            }

            // Recalculated inside the same transaction, so the session totals and the new movement
            // commit or roll back together.
            RecalcularSesionCaja(
                conexion,
                transaccion,
                sesionCajaId);

            transaccion.Commit();

            return movimientoId;
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Movements of one session, newest first; the LEFT JOIN keeps movements whose user row is
    /// missing, with an empty name. An unknown session Id gives an empty list.
    /// </summary>
    public static List<MovimientoCajaRegistro>
        ObtenerMovimientosCaja(
            long sesionCajaId)
    {
        Inicializar();

        List<MovimientoCajaRegistro> movimientos =
            new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                    SELECT
                        M.Id,
                        M.SesionCajaId,
                        M.UsuarioId,
                        M.Tipo,
                        M.Concepto,
                        M.Monto,
                        M.Fecha,
                        M.Notas,
                        COALESCE(U.Nombre, '') AS NombreUsuario
                    FROM MovimientosCaja M
                    LEFT JOIN Usuarios U
                        ON U.Id = M.UsuarioId
                    WHERE M.SesionCajaId = @SesionCajaId
                    ORDER BY M.Id DESC;";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@SesionCajaId",
            sesionCajaId);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            // Monto goes through Convert.ToDecimal with invariant culture, turning the REAL stored
            // value into a decimal.
            movimientos.Add(
                new MovimientoCajaRegistro
                {
                    Id = Convert.ToInt64(
                        reader["Id"]),

                    SesionCajaId = Convert.ToInt64(
                        reader["SesionCajaId"]),

                    UsuarioId = Convert.ToInt64(
                        reader["UsuarioId"]),

                    Tipo =
                        reader["Tipo"]?.ToString() ?? "",

                    Concepto =
                        reader["Concepto"]?.ToString() ?? "",

                    Monto = Convert.ToDecimal(
                        reader["Monto"],
                        CultureInfo.InvariantCulture),

                    Fecha =
                        reader["Fecha"]?.ToString() ?? "",

                    Notas =
                        reader["Notas"]?.ToString() ?? "",

                    NombreUsuario =
                        reader["NombreUsuario"]?.ToString() ?? ""
                });
        }

        return movimientos;
    }

    /// <summary>
    /// Closes an open shift. It recalculates the totals, reads the expected cash, stores the
    /// counted cash and the difference, marks the row 'Cerrada' and appends any notes. Throws for
    /// bad arguments or a session that is not open; any positive user Id may close it.
    /// </summary>
    public static bool CerrarCaja(
        long sesionCajaId,
        long usuarioCierreId,
        decimal efectivoContado,
        string notas = "")
    {
        Inicializar();

        if (sesionCajaId <= 0 ||
            usuarioCierreId <= 0)
        {
            throw new ArgumentException(
                "La sesión y el usuario son obligatorios.");
        }

        // Zero is allowed, for a drawer counted as empty.
        if (efectivoContado < 0)
        {
            throw new ArgumentException(
                "El efectivo contado no puede ser negativo.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            // Totals are rebuilt first so the expected cash includes every sale and movement; if
            // the session turns out not to be open, the throw below rolls this back too.
            RecalcularSesionCaja(
                conexion,
                transaccion,
                sesionCajaId);

            decimal efectivoEsperado;

            const string consultarSql = @"
                        SELECT EfectivoEsperado
                        FROM SesionesCaja
                        WHERE Id = @Id
                          AND Estado = 'Abierta' COLLATE NOCASE
                        LIMIT 1;";

            using (SqliteCommand consultar =
                new(consultarSql, conexion, transaccion))
            {
                consultar.Parameters.AddWithValue(
                    "@Id",
                    sesionCajaId);

                object? valor =
                    consultar.ExecuteScalar();

                // No value means no open session with this Id, whether it never existed or is
                // already closed.
                if (valor == null ||
                    valor == DBNull.Value)
                {
                    throw new InvalidOperationException(
                        "La sesión de caja ya no está abierta.");
                }

                efectivoEsperado = Convert.ToDecimal(
                    valor,
                    CultureInfo.InvariantCulture);
            }

            // Counted minus expected: esperado 1250.00 and contado 1200.00 give -50.00 (short); a
            // positive value means extra cash.
            decimal diferencia =
                efectivoContado - efectivoEsperado;

            string fechaCierre =
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture);

            // The SQL merges notes: a blank new note keeps the old notes, blank old notes take the
            // new note, otherwise the two are joined with a line feed. E.g. "Fondo revisado" +
            // "Cierre normal" → "Fondo revisado\nCierre normal".
            const string actualizarSql = @"
                        UPDATE SesionesCaja
                        SET
                            UsuarioCierreId = @UsuarioCierreId,
                            FechaCierre = @FechaCierre,
                            EfectivoContado = @EfectivoContado,
                            Diferencia = @Diferencia,
                            Estado = 'Cerrada',
                            Notas =
                                CASE
                                    WHEN TRIM(COALESCE(@Notas, '')) = ''
                                        THEN Notas
                                    WHEN TRIM(COALESCE(Notas, '')) = ''
                                        THEN @Notas
                                    ELSE Notas || CHAR(10) || @Notas
                                END
                        WHERE Id = @Id
                          AND Estado = 'Abierta' COLLATE NOCASE;";

            using SqliteCommand comando =
                new(actualizarSql, conexion, transaccion);

            comando.Parameters.AddWithValue(
                "@UsuarioCierreId",
                usuarioCierreId);

            comando.Parameters.AddWithValue(
                "@FechaCierre",
                fechaCierre);

            comando.Parameters.AddWithValue(
                "@EfectivoContado",
                efectivoContado);

            comando.Parameters.AddWithValue(
                "@Diferencia",
                diferencia);

            comando.Parameters.AddWithValue(
                "@Notas",
                notas ?? "");

            comando.Parameters.AddWithValue(
                "@Id",
                sesionCajaId);

            // The Estado filter in the UPDATE means a session already closed changes no row.
            bool cerrada =
                comando.ExecuteNonQuery() > 0;

            transaccion.Commit();

            return cerrada;
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Rebuilds a session's cached totals from the source tables. The first UPDATE sums the
    /// session's cash sales and its Entrada and Salida movements. The second then sets
    /// EfectivoEsperado = FondoInicial + VentasEfectivo + Entradas − Salidas. Two statements are
    /// needed because, within one UPDATE, every SET expression sees the row's old values. Example:
    /// fund 500, cash sales 300, entradas 100, salidas 50 → 850. Only sales whose MetodoPago is
    /// Efectivo count, and each adds its Total, not ImporteRecibido.
    /// </summary>
    private static void RecalcularSesionCaja(
        SqliteConnection conexion,
        SqliteTransaction transaccion,
        long sesionCajaId)
    {
        const string sql = @"
                    UPDATE SesionesCaja
                    SET
                        VentasEfectivo =
                        (
                            SELECT COALESCE(SUM(V.Total), 0)
                            FROM Ventas V
                            WHERE V.SesionCajaId = SesionesCaja.Id
                              AND V.MetodoPago = 'Efectivo' COLLATE NOCASE
                        ),
                        Entradas =
                        (
                            SELECT COALESCE(SUM(M.Monto), 0)
                            FROM MovimientosCaja M
                            WHERE M.SesionCajaId = SesionesCaja.Id
                              AND M.Tipo = 'Entrada' COLLATE NOCASE
                        ),
                        Salidas =
                        (
                            SELECT COALESCE(SUM(M.Monto), 0)
                            FROM MovimientosCaja M
                            WHERE M.SesionCajaId = SesionesCaja.Id
                              AND M.Tipo = 'Salida' COLLATE NOCASE
                        )
                    WHERE Id = @Id;

                    UPDATE SesionesCaja
                    SET EfectivoEsperado =
                        FondoInicial +
                        VentasEfectivo +
                        Entradas -
                        Salidas
                    WHERE Id = @Id;";

        using SqliteCommand comando =
            new(sql, conexion, transaccion);

        // Both statements share the one @Id parameter.
        comando.Parameters.AddWithValue(
            "@Id",
            sesionCajaId);

        // Must be called with the caller's transaction, so the totals commit together with the
        // change that triggered them.
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps by column name, so every session SELECT must return these exact names including the
    /// NombreUsuarioApertura alias. A NULL closing user becomes 0, while a NULL counted cash and
    /// difference stay null, which is how an open session reads.
    /// </summary>
    private static SesionCajaRegistro
        CrearSesionCajaDesdeReader(
            SqliteDataReader reader)
    {
        return new SesionCajaRegistro
        {
            Id = Convert.ToInt64(
                reader["Id"]),

            UsuarioAperturaId = Convert.ToInt64(
                reader["UsuarioAperturaId"]),

            UsuarioCierreId =
                reader["UsuarioCierreId"] == DBNull.Value
                    ? 0
                    : Convert.ToInt64(
                        reader["UsuarioCierreId"]),

            FechaApertura =
                reader["FechaApertura"]?.ToString() ?? "",

            FechaCierre =
                reader["FechaCierre"]?.ToString() ?? "",

            FondoInicial = Convert.ToDecimal(
                reader["FondoInicial"],
                CultureInfo.InvariantCulture),

            VentasEfectivo = Convert.ToDecimal(
                reader["VentasEfectivo"],
                CultureInfo.InvariantCulture),

            Entradas = Convert.ToDecimal(
                reader["Entradas"],
                CultureInfo.InvariantCulture),

            Salidas = Convert.ToDecimal(
                reader["Salidas"],
                CultureInfo.InvariantCulture),

            EfectivoEsperado = Convert.ToDecimal(
                reader["EfectivoEsperado"],
                CultureInfo.InvariantCulture),

            EfectivoContado =
                reader["EfectivoContado"] == DBNull.Value
                    ? null
                    : Convert.ToDecimal(
                        reader["EfectivoContado"],
                        CultureInfo.InvariantCulture),

            Diferencia =
                reader["Diferencia"] == DBNull.Value
                    ? null
                    : Convert.ToDecimal(
                        reader["Diferencia"],
                        CultureInfo.InvariantCulture),

            Estado =
                reader["Estado"]?.ToString() ?? "",

            Notas =
                reader["Notas"]?.ToString() ?? "",

            NombreUsuarioApertura =
                reader["NombreUsuarioApertura"]?.ToString() ?? ""
        };
    }

    /// <summary>
    /// Repair orders keyed by a unique Folio. Money is stored as REAL, with Saldo kept as Total
    /// minus Anticipo by the save, payment and edit methods. ClienteId is nullable and filled by
    /// links or by the relinking pass.
    /// </summary>
    private static void CrearTablaReparaciones(
        SqliteConnection conexion)
    {
        string sql = @"
                CREATE TABLE IF NOT EXISTS Reparaciones
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,

                    Folio TEXT NOT NULL UNIQUE,

                    FechaRecepcion TEXT NOT NULL,

                    Cliente TEXT NOT NULL,
                    Telefono TEXT,
                    Correo TEXT,
                    ClienteId INTEGER,

                    Marca TEXT,
                    Modelo TEXT,
                    Color TEXT,
                    IMEI TEXT,
                    Serial TEXT,
                    PinPassword TEXT,

                    Problema TEXT,
                    Diagnostico TEXT,

                    Estado TEXT NOT NULL DEFAULT 'Recibido',

                    FechaPrometida TEXT,
                    Garantia TEXT,

                    Total REAL NOT NULL DEFAULT 0,
                    Anticipo REAL NOT NULL DEFAULT 0,
                    Saldo REAL NOT NULL DEFAULT 0,

                    Notas TEXT,

                    FechaCreacion TEXT NOT NULL
                );
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        // On an older database this is a no-op, and MigrarClienteIdEnReparaciones adds ClienteId
        // if it is missing.
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Sale headers. UsuarioId and SesionCajaId are nullable: a sale stored with no open register
    /// keeps SesionCajaId NULL.
    /// </summary>
    private static void CrearTablaVentas(
        SqliteConnection conexion)
    {
        const string sql = @"
                CREATE TABLE IF NOT EXISTS Ventas
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,

                    Folio TEXT NOT NULL UNIQUE,

                    Fecha TEXT NOT NULL,

                    Cliente TEXT NOT NULL DEFAULT 'Público general',

                    MetodoPago TEXT NOT NULL DEFAULT 'Efectivo',

                    Total REAL NOT NULL DEFAULT 0,

                    ImporteRecibido REAL NOT NULL DEFAULT 0,

                    UsuarioId INTEGER,
                    SesionCajaId INTEGER,

                    FechaCreacion TEXT NOT NULL,

                    FOREIGN KEY (UsuarioId)
                        REFERENCES Usuarios(Id),

                    FOREIGN KEY (SesionCajaId)
                        REFERENCES SesionesCaja(Id)
                );
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        // The table and its indexes are created by two separate commands.
        comando.ExecuteNonQuery();

        const string sqlIndices = @"
                CREATE INDEX IF NOT EXISTS
                IX_Ventas_Fecha
                ON Ventas(Fecha);

                CREATE INDEX IF NOT EXISTS
                IX_Ventas_Folio
                ON Ventas(Folio);
            ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    /// <summary>
    /// Brings an existing Ventas table up to the current columns by adding each one that is
    /// missing, then creates the user and session indexes.
    /// </summary>
    private static void MigrarTablaVentas(
        SqliteConnection conexion)
    {
        // sqlite_master lists every table; a count of 0 means Ventas has not been created yet.
        const string existeTablaSql = @"
        SELECT COUNT(*)
        FROM sqlite_master
        WHERE type = 'table'
          AND name = 'Ventas';
    ";

        using (SqliteCommand existencia =
            new(existeTablaSql, conexion))
        {
            bool existe =
                Convert.ToInt64(
                    existencia.ExecuteScalar()) > 0;

            // Inicializar already created the table before this runs, so this branch only applies
            // when the table is absent at this point.
            if (!existe)
            {
                CrearTablaVentas(conexion);
                return;
            }
        }

        // SQLite accepts ADD COLUMN with NOT NULL only when a non-NULL default is given, so every
        // NOT NULL column here has one, and existing rows receive it, e.g. Folio ''.
        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "Folio",
            "TEXT NOT NULL DEFAULT ''");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "Fecha",
            "TEXT NOT NULL DEFAULT ''");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "Cliente",
            "TEXT NOT NULL DEFAULT 'Público general'");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "MetodoPago",
            "TEXT NOT NULL DEFAULT 'Efectivo'");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "Total",
            "REAL NOT NULL DEFAULT 0");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "ImporteRecibido",
            "REAL NOT NULL DEFAULT 0");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "FechaCreacion",
            "TEXT NOT NULL DEFAULT ''");
        // Nullable, so older sales keep NULL and are left out by any filter on a specific user.
        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "UsuarioId",
            "INTEGER");

        AgregarColumnaSiNoExiste(
            conexion,
            "Ventas",
            "SesionCajaId",
            "INTEGER");

        // These indexes are created here rather than in CrearTablaVentas, after the columns are
        // known to exist.
        const string sqlIndices = @"
                CREATE INDEX IF NOT EXISTS
                IX_Ventas_UsuarioId
                ON Ventas(UsuarioId);

                CREATE INDEX IF NOT EXISTS
                IX_Ventas_SesionCajaId
                ON Ventas(SesionCajaId);
            ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    private static void AgregarColumnaSiNoExiste(
        SqliteConnection conexion,
        string tabla,
        string columna,
        string definicion)
    {
        bool existe = false;

        string sql =
            $"PRAGMA table_info([{tabla}]);";

        using (SqliteCommand comando =
            new(sql, conexion))
        using (SqliteDataReader reader =
            comando.ExecuteReader())
        {
            // table_info returns one row per column, with the column name in the "name" field.
            while (reader.Read())
            {
                string nombre =
                    reader["name"]?.ToString() ?? "";

                if (string.Equals(
                        nombre,
                        columna,
                        StringComparison.OrdinalIgnoreCase))
                {
                    existe = true;
                    break;
                }
            }
        }

        // An existing column is never altered, so a changed definition does not reach databases
        // that already have that column.
        if (existe)
        {
            return;
        }

        string alter =
            $"ALTER TABLE [{tabla}] " +
            $"ADD COLUMN [{columna}] {definicion};";

        using SqliteCommand alterCommand =
            new(alter, conexion);

        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Sale lines. Each line stores its own code, name and unit price as passed at sale time, so
    /// later product edits do not change past sales.
    /// </summary>
    private static void CrearTablaDetalleVentas(
        SqliteConnection conexion)
    {
        const string sql = @"
                CREATE TABLE IF NOT EXISTS DetalleVentas
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,

                    VentaId INTEGER NOT NULL,

                    ProductoId INTEGER NOT NULL,

                    Codigo TEXT,

                    Producto TEXT NOT NULL,

                    Cantidad INTEGER NOT NULL DEFAULT 1,

                    PrecioUnitario REAL NOT NULL DEFAULT 0,

                    Importe REAL NOT NULL DEFAULT 0,

                    FOREIGN KEY (VentaId)
                        REFERENCES Ventas(Id),

                    FOREIGN KEY (ProductoId)
                        REFERENCES Productos(Id)
                );
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.ExecuteNonQuery();

        const string sqlIndices = @"
                CREATE INDEX IF NOT EXISTS
                IX_DetalleVentas_VentaId
                ON DetalleVentas(VentaId);

                CREATE INDEX IF NOT EXISTS
                IX_DetalleVentas_ProductoId
                ON DetalleVentas(ProductoId);
            ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    /// <summary>
    /// An audit trail per repair. Folio is copied into each entry, and EstadoAnterior and
    /// EstadoNuevo record state transitions.
    /// </summary>
    private static void CrearTablaHistorial(
        SqliteConnection conexion)
    {
        string sql = @"
                CREATE TABLE IF NOT EXISTS HistorialReparaciones
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,

                    ReparacionId INTEGER NOT NULL,

                    Folio TEXT NOT NULL,

                    Fecha TEXT NOT NULL,

                    TipoCambio TEXT,

                    EstadoAnterior TEXT,

                    EstadoNuevo TEXT,

                    Detalle TEXT
                );
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.ExecuteNonQuery();

        // Entries are read per repair, so they are indexed by ReparacionId.
        const string sqlIndices = @"
                CREATE INDEX IF NOT EXISTS
                IX_HistorialReparaciones_ReparacionId

                ON HistorialReparaciones(ReparacionId);
            ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    /// <summary>
    /// Clients. Phone, WhatsApp and email are not unique, so duplicates are possible; the relinking
    /// and the phone lookup pick the highest Id among matches.
    /// </summary>
    private static void CrearTablaClientes(
        SqliteConnection conexion)
    {
        const string sql = @"
                CREATE TABLE IF NOT EXISTS Clientes
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,

                    Nombre TEXT NOT NULL,

                    Telefono TEXT,
                    WhatsApp TEXT,
                    Correo TEXT,
                    Direccion TEXT,
                    RfcIdentificacion TEXT,
                    Notas TEXT,

                    FechaRegistro TEXT NOT NULL,
                    FechaActualizacion TEXT
                );
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.ExecuteNonQuery();

        const string sqlIndices = @"
                CREATE INDEX IF NOT EXISTS IX_Clientes_Nombre
                ON Clientes(Nombre);

                CREATE INDEX IF NOT EXISTS IX_Clientes_Telefono
                ON Clientes(Telefono);

                CREATE INDEX IF NOT EXISTS IX_Clientes_Correo
                ON Clientes(Correo);
            ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    /// <summary>
    /// Codigo is unique. Activo is a soft-delete flag: listings and sales only see products with
    /// Activo = 1, while lookups by Id see all of them.
    /// </summary>
    private static void CrearTablaProductos(
    SqliteConnection conexion)
    {
        const string sql = @"
        CREATE TABLE IF NOT EXISTS Productos
        (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,

            Codigo TEXT NOT NULL UNIQUE,

            Nombre TEXT NOT NULL,

            Categoria TEXT,

            Marca TEXT,

            Costo REAL NOT NULL DEFAULT 0,

            Precio REAL NOT NULL DEFAULT 0,

            Stock INTEGER NOT NULL DEFAULT 0,

            StockMinimo INTEGER NOT NULL DEFAULT 0,

            Ubicacion TEXT,

            Notas TEXT,

            Activo INTEGER NOT NULL DEFAULT 1,

            FechaRegistro TEXT NOT NULL,

            FechaActualizacion TEXT
        );
    ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.ExecuteNonQuery();

        const string sqlIndices = @"
        CREATE INDEX IF NOT EXISTS
        IX_Productos_Codigo
        ON Productos(Codigo);

        CREATE INDEX IF NOT EXISTS
        IX_Productos_Nombre
        ON Productos(Nombre);

        CREATE INDEX IF NOT EXISTS
        IX_Productos_Categoria
        ON Productos(Categoria);

        CREATE INDEX IF NOT EXISTS
        IX_Productos_Marca
        ON Productos(Marca);
    ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    /// <summary>
    /// Inventory ledger. Each row keeps the quantity plus stock before and after, so the history
    /// can be read without replaying it.
    /// </summary>
    private static void CrearTablaMovimientosInventario(
        SqliteConnection conexion)
    {
        const string sql = @"
        CREATE TABLE IF NOT EXISTS MovimientosInventario
        (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,

            ProductoId INTEGER NOT NULL,

            Tipo TEXT NOT NULL,

            Cantidad INTEGER NOT NULL,

            StockAnterior INTEGER NOT NULL,

            StockNuevo INTEGER NOT NULL,

            Motivo TEXT,

            Referencia TEXT,

            CostoUnitario REAL NOT NULL DEFAULT 0,

            Fecha TEXT NOT NULL,

            FOREIGN KEY (ProductoId)
                REFERENCES Productos(Id)
        );
    ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.ExecuteNonQuery();

        const string sqlIndices = @"
        CREATE INDEX IF NOT EXISTS
        IX_MovimientosInventario_ProductoId
        ON MovimientosInventario(ProductoId);

        CREATE INDEX IF NOT EXISTS
        IX_MovimientosInventario_Fecha
        ON MovimientosInventario(Fecha);

        CREATE INDEX IF NOT EXISTS
        IX_MovimientosInventario_Tipo
        ON MovimientosInventario(Tipo);
    ";

        using SqliteCommand indices =
            new(sqlIndices, conexion);

        indices.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds Reparaciones.ClienteId on databases created before that column, then creates its index
    /// either way.
    /// </summary>
    private static void MigrarClienteIdEnReparaciones(
        SqliteConnection conexion)
    {
        bool existeColumna = false;

        const string pragmaSql = @"
                PRAGMA table_info(Reparaciones);
            ";

        using (SqliteCommand pragma =
            new(pragmaSql, conexion))
        using (SqliteDataReader reader =
            pragma.ExecuteReader())
        {
            while (reader.Read())
            {
                string nombreColumna =
                    reader["name"]?.ToString() ?? "";

                if (string.Equals(
                    nombreColumna,
                    "ClienteId",
                    StringComparison.OrdinalIgnoreCase))
                {
                    existeColumna = true;
                    break;
                }
            }
        }

        // The new column is NULL for every existing repair, which the relinking step treats as
        // unlinked.
        if (!existeColumna)
        {
            const string alterSql = @"
                    ALTER TABLE Reparaciones
                    ADD COLUMN ClienteId INTEGER;
                ";

            using SqliteCommand comando =
                new(alterSql, conexion);

            comando.ExecuteNonQuery();
        }

        const string indiceSql = @"
                CREATE INDEX IF NOT EXISTS
                IX_Reparaciones_ClienteId
                ON Reparaciones(ClienteId);
            ";

        using SqliteCommand indiceComando =
            new(indiceSql, conexion);

        indiceComando.ExecuteNonQuery();
    }

    /// <summary>
    /// Links repairs with no client (ClienteId NULL or 0) to a client, first by phone, then by
    /// email; repairs already linked are never changed.
    /// </summary>
    private static void VincularReparacionesAntiguasAClientes(
        SqliteConnection conexion)
    {
        // Phones are compared after removing spaces, hyphens, parentheses, plus signs and dots
        // from both sides. For example "+52 (55) 1234-5678" and "52 55 1234 5678" both become
        // "525512345678". A repair phone matches either the client's Telefono or WhatsApp, and the
        // highest client Id wins. The EXISTS clause restricts the update to rows that have a
        // match. The TRIM check keeps repairs with a blank phone out, since '' would otherwise
        // equal every client without a phone.
        const string vincularPorTelefonoSql = @"
                UPDATE Reparaciones
                SET ClienteId =
                (
                    SELECT C.Id
                    FROM Clientes C
                    WHERE
                        REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                            COALESCE(C.Telefono, ''),
                            ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')
                        =
                        REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                            COALESCE(Reparaciones.Telefono, ''),
                            ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')

                        OR

                        REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                            COALESCE(C.WhatsApp, ''),
                            ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')
                        =
                        REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                            COALESCE(Reparaciones.Telefono, ''),
                            ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')

                    ORDER BY C.Id DESC
                    LIMIT 1
                )
                WHERE IFNULL(ClienteId, 0) = 0
                  AND TRIM(COALESCE(Telefono, '')) <> ''
                  AND EXISTS
                  (
                      SELECT 1
                      FROM Clientes C
                      WHERE
                          REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                              COALESCE(C.Telefono, ''),
                              ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')
                          =
                          REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                              COALESCE(Reparaciones.Telefono, ''),
                              ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')

                          OR

                          REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                              COALESCE(C.WhatsApp, ''),
                              ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')
                          =
                          REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                              COALESCE(Reparaciones.Telefono, ''),
                              ' ', ''), '-', ''), '(', ''), ')', ''), '+', ''), '.', '')
                  );
            ";

        using (SqliteCommand comando =
            new(vincularPorTelefonoSql, conexion))
        {
            comando.ExecuteNonQuery();
        }

        // The email pass compares trimmed, lowercased addresses. It only sees repairs the phone
        // pass left unlinked, and it also skips blank emails so empty values do not match each
        // other.
        const string vincularPorCorreoSql = @"
                UPDATE Reparaciones
                SET ClienteId =
                (
                    SELECT C.Id
                    FROM Clientes C
                    WHERE LOWER(TRIM(COALESCE(C.Correo, ''))) =
                          LOWER(TRIM(COALESCE(Reparaciones.Correo, '')))
                    ORDER BY C.Id DESC
                    LIMIT 1
                )
                WHERE IFNULL(ClienteId, 0) = 0
                  AND TRIM(COALESCE(Correo, '')) <> ''
                  AND EXISTS
                  (
                      SELECT 1
                      FROM Clientes C
                      WHERE LOWER(TRIM(COALESCE(C.Correo, ''))) =
                            LOWER(TRIM(COALESCE(Reparaciones.Correo, '')))
                  );
            ";

        using SqliteCommand vincularCorreo =
            new(vincularPorCorreoSql, conexion);

        vincularCorreo.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts a client and returns the new Id, then relinks unlinked repairs so past orders with
    /// the same phone or email attach to the new client. A FechaRegistro already set on the object
    /// is kept; FechaActualizacion is always now.
    /// </summary>
    public static long GuardarCliente(ClienteRegistro cliente)
    {
        Inicializar();

        if (cliente == null)
        {
            throw new ArgumentNullException(
                nameof(cliente));
        }

        if (string.IsNullOrWhiteSpace(cliente.Nombre))
        {
            throw new ArgumentException(
                "El nombre del cliente es obligatorio.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        string fecha =
            DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);

        // A caller-supplied registration date is kept, e.g. when importing existing clients.
        if (string.IsNullOrWhiteSpace(
            cliente.FechaRegistro))
        {
            cliente.FechaRegistro = fecha;
        }

        cliente.FechaActualizacion = fecha;

        const string sql = @"
                INSERT INTO Clientes
                (
                    Nombre,
                    Telefono,
                    WhatsApp,
                    Correo,
                    Direccion,
                    RfcIdentificacion,
                    Notas,
                    FechaRegistro,
                    FechaActualizacion
                )
                VALUES
                (
                    @Nombre,
                    @Telefono,
                    @WhatsApp,
                    @Correo,
                    @Direccion,
                    @RfcIdentificacion,
                    @Notas,
                    @FechaRegistro,
                    @FechaActualizacion
                );
            ";

        using (SqliteCommand comando =
            new(sql, conexion))
        {
            AgregarParametrosCliente(
                comando,
                cliente);

            comando.ExecuteNonQuery();

            const string ultimoIdSql = @"
                        SELECT last_insert_rowid();
                    ";

            using SqliteCommand ultimoId =
                new(ultimoIdSql, conexion);

            object? resultado =
                ultimoId.ExecuteScalar();

            // The Id is written back to the object; 0 only if no rowid came back.
            cliente.Id =
                resultado == null ||
                resultado == DBNull.Value
                    ? 0
                    : Convert.ToInt64(resultado);

            // Runs on the same connection after the insert, so the new client is visible to the
            // link queries.
            VincularReparacionesAntiguasAClientes(
                conexion);

            return cliente.Id;
        }
    }

    /// <summary>
    /// Updates every client field except FechaRegistro and returns false when no row has the Id.
    /// Relinking runs only after a real update, and it can only fill repairs that are still
    /// unlinked, never move existing links.
    /// </summary>
    public static bool ActualizarCliente(
        ClienteRegistro cliente)
    {
        Inicializar();

        if (cliente == null)
        {
            throw new ArgumentNullException(
                nameof(cliente));
        }

        if (cliente.Id <= 0)
        {
            throw new ArgumentException(
                "El cliente no tiene un ID válido.");
        }

        if (string.IsNullOrWhiteSpace(cliente.Nombre))
        {
            throw new ArgumentException(
                "El nombre del cliente es obligatorio.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        // The update time is also written back to the object.
        cliente.FechaActualizacion =
            DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);

        const string sql = @"
                UPDATE Clientes

                SET
                    Nombre = @Nombre,
                    Telefono = @Telefono,
                    WhatsApp = @WhatsApp,
                    Correo = @Correo,
                    Direccion = @Direccion,
                    RfcIdentificacion = @RfcIdentificacion,
                    Notas = @Notas,
                    FechaActualizacion = @FechaActualizacion

                WHERE Id = @Id;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        // The shared helper also binds @FechaRegistro, which this UPDATE does not reference, so
        // the registration date never changes on edit.
        AgregarParametrosCliente(
            comando,
            cliente);

        comando.Parameters.AddWithValue(
            "@Id",
            cliente.Id);

        int filas =
            comando.ExecuteNonQuery();

        if (filas > 0)
        {
            VincularReparacionesAntiguasAClientes(
                conexion);
        }

        return filas > 0;
    }

    /// <summary>
    /// All clients ordered by name case-insensitively, and among equal names the newest Id first.
    /// </summary>
    public static List<ClienteRegistro> ObtenerClientes()
    {
        Inicializar();

        List<ClienteRegistro> lista = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Telefono,
                    WhatsApp,
                    Correo,
                    Direccion,
                    RfcIdentificacion,
                    Notas,
                    FechaRegistro,
                    FechaActualizacion

                FROM Clientes

                ORDER BY Nombre COLLATE NOCASE ASC,
                         Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            // Each row maps by column position through CrearClienteDesdeReader.
            lista.Add(
                CrearClienteDesdeReader(reader));
        }

        return lista;
    }

    /// <summary>
    /// Returns null when no client has the Id.
    /// </summary>
    public static ClienteRegistro? ObtenerClientePorId(long id)
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Telefono,
                    WhatsApp,
                    Correo,
                    Direccion,
                    RfcIdentificacion,
                    Notas,
                    FechaRegistro,
                    FechaActualizacion

                FROM Clientes

                WHERE Id = @Id

                LIMIT 1;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Id",
            id);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearClienteDesdeReader(reader);
    }

    /// <summary>
    /// A blank search returns every client. Otherwise the trimmed text is matched anywhere in name,
    /// phone, WhatsApp, email or RFC, case-insensitively; address and notes are not searched.
    /// </summary>
    public static List<ClienteRegistro> BuscarClientes(
        string busqueda)
    {
        Inicializar();

        if (string.IsNullOrWhiteSpace(busqueda))
        {
            return ObtenerClientes();
        }

        List<ClienteRegistro> lista = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Telefono,
                    WhatsApp,
                    Correo,
                    Direccion,
                    RfcIdentificacion,
                    Notas,
                    FechaRegistro,
                    FechaActualizacion

                FROM Clientes

                WHERE
                    Nombre LIKE @Busqueda COLLATE NOCASE
                    OR Telefono LIKE @Busqueda COLLATE NOCASE
                    OR WhatsApp LIKE @Busqueda COLLATE NOCASE
                    OR Correo LIKE @Busqueda COLLATE NOCASE
                    OR RfcIdentificacion LIKE @Busqueda COLLATE NOCASE

                ORDER BY Nombre COLLATE NOCASE ASC,
                         Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        // The text is wrapped as %text%; a % or _ typed by the user also acts as a LIKE wildcard.
        comando.Parameters.AddWithValue(
            "@Busqueda",
            $"%{busqueda.Trim()}%");

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(
                CrearClienteDesdeReader(reader));
        }

        return lista;
    }

    /// <summary>
    /// Exact match of the trimmed input against Telefono or WhatsApp. Unlike the relinking pass,
    /// punctuation is not removed, so "555-1234" does not find "5551234". The newest matching
    /// client wins.
    /// </summary>
    public static ClienteRegistro? ObtenerClientePorTelefono(
        string telefono)
    {
        Inicializar();

        if (string.IsNullOrWhiteSpace(telefono))
        {
            return null;
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Nombre,
                    Telefono,
                    WhatsApp,
                    Correo,
                    Direccion,
                    RfcIdentificacion,
                    Notas,
                    FechaRegistro,
                    FechaActualizacion

                FROM Clientes

                WHERE Telefono = @Telefono
                   OR WhatsApp = @Telefono

                ORDER BY Id DESC

                LIMIT 1;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Telefono",
            telefono.Trim());

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearClienteDesdeReader(reader);
    }

    /// <summary>
    /// Binds the client fields shared by insert and update; null fields are stored as empty strings
    /// rather than NULL.
    /// </summary>
    private static void AgregarParametrosCliente(
        SqliteCommand comando,
        ClienteRegistro cliente)
    {
        comando.Parameters.AddWithValue(
            "@Nombre",
            cliente.Nombre ?? "");

        comando.Parameters.AddWithValue(
            "@Telefono",
            cliente.Telefono ?? "");

        comando.Parameters.AddWithValue(
            "@WhatsApp",
            cliente.WhatsApp ?? "");

        comando.Parameters.AddWithValue(
            "@Correo",
            cliente.Correo ?? "");

        comando.Parameters.AddWithValue(
            "@Direccion",
            cliente.Direccion ?? "");

        comando.Parameters.AddWithValue(
            "@RfcIdentificacion",
            cliente.RfcIdentificacion ?? "");

        comando.Parameters.AddWithValue(
            "@Notas",
            cliente.Notas ?? "");

        comando.Parameters.AddWithValue(
            "@FechaRegistro",
            cliente.FechaRegistro ?? "");

        comando.Parameters.AddWithValue(
            "@FechaActualizacion",
            cliente.FechaActualizacion ?? "");
    }

    /// <summary>
    /// Maps by column position, so each client SELECT must list the ten columns in this exact
    /// order.
    /// </summary>
    private static ClienteRegistro CrearClienteDesdeReader(
        SqliteDataReader reader)
    {
        return new ClienteRegistro
        {
            Id =
                ObtenerLong(reader, 0),

            Nombre =
                ObtenerTexto(reader, 1),

            Telefono =
                ObtenerTexto(reader, 2),

            WhatsApp =
                ObtenerTexto(reader, 3),

            Correo =
                ObtenerTexto(reader, 4),

            Direccion =
                ObtenerTexto(reader, 5),

            RfcIdentificacion =
                ObtenerTexto(reader, 6),

            Notas =
                ObtenerTexto(reader, 7),

            FechaRegistro =
                ObtenerTexto(reader, 8),

            FechaActualizacion =
                ObtenerTexto(reader, 9)
        };
    }



    /// <summary>
    /// Proposes the next repair folio from the highest Id, formatted to six digits: a highest Id of
    /// 41 gives "OT-000042", an empty table gives "OT-000001". Nothing is reserved; the UNIQUE
    /// constraint on Folio makes a second insert with the same folio fail.
    /// </summary>
    public static string ObtenerSiguienteFolio()
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT IFNULL(MAX(Id), 0) + 1
                FROM Reparaciones;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        object? resultado =
            comando.ExecuteScalar();

        long siguiente =
            resultado == null ||
            resultado == DBNull.Value
                ? 1
                : Convert.ToInt64(resultado);

        // Numbers above 999999 simply print with more digits.
        return $"OT-{siguiente:000000}";
    }

    /// <summary>
    /// Inserts a repair exactly as given, without computing Saldo or recording any payment, and
    /// writes its creation history entry in the same transaction; sets reparacion.Id.
    /// </summary>
    public static void GuardarReparacion(
        ReparacionRegistro reparacion)
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            const string insertarSql = @"
                    INSERT INTO Reparaciones
                    (
                        Folio,
                        FechaRecepcion,

                        Cliente,
                        Telefono,
                        Correo,
                        ClienteId,

                        Marca,
                        Modelo,
                        Color,
                        IMEI,
                        Serial,
                        PinPassword,

                        Problema,
                        Diagnostico,

                        Estado,

                        FechaPrometida,
                        Garantia,

                        Total,
                        Anticipo,
                        Saldo,

                        Notas,

                        FechaCreacion
                    )
                    VALUES
                    (
                        @Folio,
                        @FechaRecepcion,

                        @Cliente,
                        @Telefono,
                        @Correo,
                        @ClienteId,

                        @Marca,
                        @Modelo,
                        @Color,
                        @IMEI,
                        @Serial,
                        @PinPassword,

                        @Problema,
                        @Diagnostico,

                        @Estado,

                        @FechaPrometida,
                        @Garantia,

                        @Total,
                        @Anticipo,
                        @Saldo,

                        @Notas,

                        @FechaCreacion
                    );
                ";

            // Every column comes from AgregarParametrosReparacion, so the placeholder names here
            // must match that helper.
            using (SqliteCommand comando =
                new(insertarSql, conexion, transaccion))
            {
                AgregarParametrosReparacion(
                    comando,
                    reparacion);

                comando.ExecuteNonQuery();

                const string obtenerIdSql = @"
                        SELECT last_insert_rowid();
                    ";

                using SqliteCommand obtenerId =
                    new(obtenerIdSql, conexion, transaccion);

                object? resultado =
                    obtenerId.ExecuteScalar();

                reparacion.Id =
                    resultado == null ||
                    resultado == DBNull.Value
                        ? 0
                        : Convert.ToInt64(resultado);

                // The history entry records the initial state as EstadoNuevo with an empty
                // EstadoAnterior.
                InsertarHistorial(
                    conexion,
                    transaccion,
                    new HistorialReparacionRegistro
                    {
                        ReparacionId = reparacion.Id,
                        Folio = reparacion.Folio,
                        Fecha = DateTime.Now.ToString(
                            "yyyy-MM-dd HH:mm:ss"),
                        TipoCambio = "Creación",
                        EstadoAnterior = "",
                        EstadoNuevo = reparacion.Estado,
                        Detalle = "Reparación registrada."
                    });

                // Committed only after both the repair and its history row are written.
                transaccion.Commit();
            }
        }
        catch
        {
            // Any failure, including a duplicate folio, leaves neither row behind.
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Payments against repairs. Monto must be positive by CHECK. The partial unique index lets
    /// each cash movement back at most one payment, while payments without a movement (NULL) are
    /// excluded from it, so any number of card or transfer payments can exist.
    /// </summary>
    private static void CrearTablaPagosReparaciones(SqliteConnection conexion)
    {
        const string sql = @"
                CREATE TABLE IF NOT EXISTS PagosReparaciones
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ReparacionId INTEGER NOT NULL,
                    UsuarioId INTEGER NOT NULL,
                    SesionCajaId INTEGER,
                    MovimientoCajaId INTEGER,
                    Monto REAL NOT NULL CHECK (Monto > 0),
                    MetodoPago TEXT NOT NULL,
                    Fecha TEXT NOT NULL,
                    Tipo TEXT NOT NULL DEFAULT 'Abono',
                    FOREIGN KEY (ReparacionId) REFERENCES Reparaciones(Id),
                    FOREIGN KEY (UsuarioId) REFERENCES Usuarios(Id),
                    FOREIGN KEY (SesionCajaId) REFERENCES SesionesCaja(Id),
                    FOREIGN KEY (MovimientoCajaId) REFERENCES MovimientosCaja(Id)
                );
                CREATE INDEX IF NOT EXISTS IX_PagosReparaciones_ReparacionId
                    ON PagosReparaciones(ReparacionId);
                CREATE UNIQUE INDEX IF NOT EXISTS IX_PagosReparaciones_MovimientoCajaId
                    ON PagosReparaciones(MovimientoCajaId)
                    WHERE MovimientoCajaId IS NOT NULL;";

        using var comando = new SqliteCommand(sql, conexion);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the newest open session only if the paying user opened it; throws when no session is
    /// open or when another user's session is open.
    /// </summary>
    private static long ObtenerCajaPropiaParaCobro(
        SqliteConnection conexion,
        SqliteTransaction transaccion,
        long usuarioId)
    {
        const string sql = @"
                SELECT Id, UsuarioAperturaId FROM SesionesCaja
                WHERE Estado = 'Abierta' COLLATE NOCASE
                ORDER BY Id DESC LIMIT 1;";

        using var comando = new SqliteCommand(sql, conexion, transaccion);
        using var reader = comando.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("Abre tu caja antes de recibir un pago en efectivo.");

        long cajaId = Convert.ToInt64(reader["Id"]);
        long aperturaId = Convert.ToInt64(reader["UsuarioAperturaId"]);
        // The cash must go to the payer's own drawer, so a session opened by someone else blocks
        // the payment entirely.
        if (aperturaId != usuarioId)
            throw new InvalidOperationException("La caja está abierta por otro usuario. No puedes cobrar en esa caja.");

        return cajaId;
    }

    /// <summary>
    /// Writes the Entrada movement for a cash repair payment and returns its Id so the payment row
    /// can point to it. It does not recalculate the session totals; the caller does that before
    /// committing.
    /// </summary>
    private static long InsertarEntradaPagoCaja(
        SqliteConnection conexion,
        SqliteTransaction transaccion,
        long cajaId,
        long usuarioId,
        string folio,
        decimal monto)
    {
        const string sql = @"
                INSERT INTO MovimientosCaja
                    (SesionCajaId, UsuarioId, Tipo, Concepto, Monto, Fecha, Notas)
                VALUES (@Caja, @Usuario, 'Entrada', @Concepto, @Monto, @Fecha, @Notas);";

        using var comando = new SqliteCommand(sql, conexion, transaccion);
        comando.Parameters.AddWithValue("@Caja", cajaId);
        comando.Parameters.AddWithValue("@Usuario", usuarioId);
        comando.Parameters.AddWithValue("@Concepto", "Pago reparación " + folio);
        comando.Parameters.AddWithValue("@Monto", monto);
        comando.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@Notas", "Cobro vinculado a reparación " + folio);
        comando.ExecuteNonQuery();

        // Read on the same connection and transaction right after the insert.
        using var obtenerId = new SqliteCommand("SELECT last_insert_rowid();", conexion, transaccion);
        return Convert.ToInt64(obtenerId.ExecuteScalar());
    }

    /// <summary>
    /// Writes one payment row. A cajaId or movimientoId of 0 is stored as NULL, which is how card
    /// and transfer payments are recorded.
    /// </summary>
    private static void InsertarPagoReparacion(
        SqliteConnection conexion,
        SqliteTransaction transaccion,
        long reparacionId,
        long usuarioId,
        long cajaId,
        long movimientoId,
        decimal monto,
        string metodo,
        string tipo)
    {
        const string sql = @"
                INSERT INTO PagosReparaciones
                    (ReparacionId, UsuarioId, SesionCajaId, MovimientoCajaId,
                     Monto, MetodoPago, Fecha, Tipo)
                VALUES (@Reparacion, @Usuario, @Caja, @Movimiento,
                        @Monto, @Metodo, @Fecha, @Tipo);";

        using var comando = new SqliteCommand(sql, conexion, transaccion);
        comando.Parameters.AddWithValue("@Reparacion", reparacionId);
        comando.Parameters.AddWithValue("@Usuario", usuarioId);
        // The cast to object lets the two branches, a long and DBNull, share one expression.
        comando.Parameters.AddWithValue("@Caja", cajaId > 0 ? cajaId : (object)DBNull.Value);
        comando.Parameters.AddWithValue("@Movimiento", movimientoId > 0 ? movimientoId : (object)DBNull.Value);
        comando.Parameters.AddWithValue("@Monto", monto);
        comando.Parameters.AddWithValue("@Metodo", metodo);
        comando.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@Tipo", tipo);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Records a later payment toward a repair. It checks the logged-in user, the amount and the
    /// method. Inside one transaction it checks the balance and state, and for cash it writes a
    /// movement in the user's own open session. It then moves the amount from Saldo to Anticipo,
    /// adds the payment and history rows, and recalculates the session.
    /// </summary>
    public static void RegistrarPagoReparacion(
        long reparacionId,
        decimal monto,
        string metodoPago)
    {
        Inicializar();

        // The paying user is always the logged-in user, never a parameter.
        if (!SesionUsuarioService.HaySesionActiva || SesionUsuarioService.UsuarioId <= 0)
            throw new InvalidOperationException("Debes iniciar sesión para registrar un pago.");
        // Rejects more than two decimals by rounding: 10.005 rounds to 10.01, which differs, so it
        // throws; 10.50 passes.
        if (reparacionId <= 0 || monto <= 0 || decimal.Round(monto, 2) != monto)
            throw new ArgumentException("Introduce un importe válido, mayor a cero y con máximo dos decimales.");
        string metodo = (metodoPago ?? "").Trim();
        // An exact, case-sensitive match, so "efectivo" or "Tarjeta crédito" are rejected here.
        if (metodo != "Efectivo" && metodo != "Transferencia" && metodo != "Tarjeta")
            throw new ArgumentException("Selecciona un método de pago válido.");

        using var conexion = new SqliteConnection(ConnectionString);
        conexion.Open();
        using var transaccion = conexion.BeginTransaction();
        try
        {
            decimal saldoActual;
            string folio;
            string estado;
            // Read inside the transaction so the balance checked is the one the update will
            // change.
            using (var consulta = new SqliteCommand(@"
                    SELECT Folio, Saldo, Estado FROM Reparaciones WHERE Id = @Id LIMIT 1;",
                conexion, transaccion))
            {
                consulta.Parameters.AddWithValue("@Id", reparacionId);
                using var reader = consulta.ExecuteReader();
                if (!reader.Read())
                    throw new InvalidOperationException("No se encontró la reparación.");
                folio = reader["Folio"]?.ToString() ?? "";
                saldoActual = Convert.ToDecimal(reader["Saldo"], CultureInfo.InvariantCulture);
                estado = reader["Estado"]?.ToString() ?? "";
            }
            // Cancelled repairs are refused whatever the casing of Estado.
            if (string.Equals(estado, "Cancelado", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("No puedes cobrar una reparación cancelada.");
            // Example: saldo 300 and a payment of 350 throws; a saldo of 0 refuses any payment.
            if (saldoActual <= 0 || monto > saldoActual)
                throw new InvalidOperationException("El pago no puede superar el saldo pendiente.");

            long cajaId = 0, movimientoId = 0;
            long usuarioId = SesionUsuarioService.UsuarioId;
            // Only cash touches the register; for transfer and card, cajaId and movimientoId stay
            // 0.
            if (metodo == "Efectivo")
            {
                cajaId = ObtenerCajaPropiaParaCobro(conexion, transaccion, usuarioId);
                movimientoId = InsertarEntradaPagoCaja(conexion, transaccion, cajaId, usuarioId, folio, monto);
            }

            // Adds the payment to Anticipo and takes it off Saldo, so Anticipo holds the total
            // paid so far, not just the first deposit. Example: saldo 300 and a payment of 100
            // give Anticipo +100 and Saldo 200. The Saldo >= @Monto condition repeats the balance
            // check at write time.
            using (var actualizar = new SqliteCommand(@"
                    UPDATE Reparaciones SET Anticipo = Anticipo + @Monto,
                        Saldo = Saldo - @Monto
                    WHERE Id = @Id AND Saldo >= @Monto;",
                conexion, transaccion))
            {
                actualizar.Parameters.AddWithValue("@Monto", monto);
                actualizar.Parameters.AddWithValue("@Id", reparacionId);
                // Anything other than exactly one updated row aborts, and the rollback also
                // removes any cash movement written above.
                if (actualizar.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("El saldo cambió. Actualiza la reparación e inténtalo otra vez.");
            }

            InsertarPagoReparacion(conexion, transaccion, reparacionId, usuarioId, cajaId,
                movimientoId, monto, metodo, "Abono");
            // Estado is the same on both sides because a payment does not change it; the amount is
            // formatted with invariant culture, e.g. "Abono de 150.00 por Efectivo."
            InsertarHistorial(conexion, transaccion, new HistorialReparacionRegistro
            {
                ReparacionId = reparacionId,
                Folio = folio,
                Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                TipoCambio = "Pago",
                EstadoAnterior = estado,
                EstadoNuevo = estado,
                Detalle = "Abono de " + monto.ToString("0.00", CultureInfo.InvariantCulture) + " por " + metodo + "."
            });
            // Only cash payments change a session's totals.
            if (cajaId > 0) RecalcularSesionCaja(conexion, transaccion, cajaId);
            transaccion.Commit();
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Payments of one repair, newest first by stored date text and then by Id. Unlike most
    /// readers, an Id of 0 or below throws instead of returning an empty list.
    /// </summary>
    public static List<PagoReparacionRegistro> ObtenerPagosReparacion(
        long reparacionId)
    {
        Inicializar();
        if (reparacionId <= 0)
            throw new ArgumentException("La reparación no tiene un ID válido.");

        List<PagoReparacionRegistro> pagos = new();
        using var conexion = new SqliteConnection(ConnectionString);
        conexion.Open();
        // When the user row is missing, both joined columns are NULL and the COALESCE falls back
        // to the literal label.
        using var comando = new SqliteCommand(@"
                SELECT p.Id, p.ReparacionId, p.UsuarioId, p.SesionCajaId,
                       p.MovimientoCajaId, p.Monto, p.MetodoPago, p.Fecha, p.Tipo,
                       COALESCE(u.Nombre, u.Usuario, 'Usuario no disponible') AS NombreUsuario
                FROM PagosReparaciones p
                LEFT JOIN Usuarios u ON u.Id = p.UsuarioId
                WHERE p.ReparacionId = @ReparacionId
                ORDER BY p.Fecha DESC, p.Id DESC;", conexion);
        comando.Parameters.AddWithValue("@ReparacionId", reparacionId);
        using var reader = comando.ExecuteReader();
        while (reader.Read())
        {
            // IsDBNull(3) and IsDBNull(4) rely on SesionCajaId and MovimientoCajaId being the
            // fourth and fifth selected columns.
            pagos.Add(new PagoReparacionRegistro
            {
                Id = Convert.ToInt64(reader["Id"]),
                ReparacionId = Convert.ToInt64(reader["ReparacionId"]),
                UsuarioId = Convert.ToInt64(reader["UsuarioId"]),
                SesionCajaId = reader.IsDBNull(3) ? null : Convert.ToInt64(reader["SesionCajaId"]),
                MovimientoCajaId = reader.IsDBNull(4) ? null : Convert.ToInt64(reader["MovimientoCajaId"]),
                Monto = Convert.ToDecimal(reader["Monto"], CultureInfo.InvariantCulture),
                MetodoPago = reader["MetodoPago"]?.ToString() ?? "",
                Fecha = reader["Fecha"]?.ToString() ?? "",
                Tipo = reader["Tipo"]?.ToString() ?? "",
                NombreUsuario = reader["NombreUsuario"]?.ToString() ?? ""
            });
        }
        return pagos;
    }

    /// <summary>
    /// Saves a new repair together with an optional deposit. For a cash deposit it first checks
    /// that the logged-in user has their own open session. In one transaction it then writes the
    /// repair, its history entry and, for a deposit, a payment row, plus for cash a register
    /// movement and a session recalculation.
    /// </summary>
    public static void GuardarReparacionConAnticipo(ReparacionRegistro reparacion, string metodoPagoAnticipo)
    {
        Inicializar();
        if (reparacion == null)
            throw new ArgumentNullException(nameof(reparacion));
        if (!SesionUsuarioService.HaySesionActiva || SesionUsuarioService.UsuarioId <= 0)
            throw new InvalidOperationException("Debes iniciar sesión para registrar una reparación.");
        // The deposit must lie between 0 and the total; equal to the total is allowed, giving
        // Saldo 0.
        if (reparacion.Total < 0 || reparacion.Anticipo < 0 || reparacion.Anticipo > reparacion.Total)
            throw new ArgumentException("Verifica el total y el anticipo de la reparación.");
        string metodo = (metodoPagoAnticipo ?? "").Trim();
        // The form's card methods are stored as "Tarjeta", the method payments, the register and
        // the reports use.
        if (metodo == "Tarjeta débito" || metodo == "Tarjeta crédito") metodo = "Tarjeta";
        // The method is only validated when there is a deposit; with none, any text passes and
        // nothing is recorded for it.
        if (reparacion.Anticipo > 0 && metodo != "Efectivo" && metodo != "Transferencia" && metodo != "Tarjeta")
            throw new ArgumentException("Selecciona Efectivo, Transferencia o Tarjeta para el anticipo.");
        // Overwrites whatever Saldo the caller set; e.g. Total 1200 and Anticipo 400 give Saldo
        // 800.
        reparacion.Saldo = reparacion.Total - reparacion.Anticipo; // una reparación nunca nace cobrada

        using var conexion = new SqliteConnection(ConnectionString);
        conexion.Open();
        using var transaccion = conexion.BeginTransaction();
        try
        {
            // El anticipo en efectivo va a la caja propia del técnico; Administrador
            // jamás se usa como sustituto. Si no puede registrarse el efectivo, no
            // se guarda la reparación.
            long cajaId = 0, usuarioAperturaCaja = 0;
            // The session check runs before the insert, so a missing or foreign session stops the
            // save with nothing written.
            if (reparacion.Anticipo > 0 && metodo == "Efectivo")
            {
                using var comando = new SqliteCommand(@"
                        SELECT Id, UsuarioAperturaId
                        FROM SesionesCaja
                        WHERE Estado = 'Abierta' COLLATE NOCASE
                        ORDER BY Id DESC LIMIT 1;", conexion, transaccion);
                using var reader = comando.ExecuteReader();
                if (reader.Read())
                {
                    cajaId = Convert.ToInt64(reader["Id"]);
                    usuarioAperturaCaja = Convert.ToInt64(reader["UsuarioAperturaId"]);
                }
                // Closed before the later commands run on this connection.
                reader.Close();
                if (cajaId <= 0)
                    throw new InvalidOperationException("Abre tu caja antes de recibir un anticipo en efectivo.");
                if (usuarioAperturaCaja != SesionUsuarioService.UsuarioId)
                    throw new InvalidOperationException(
                        "La caja está abierta por otro usuario. No puedes registrar el anticipo en esa caja.");
            }

            // Same columns as GuardarReparacion; the values come from the shared helper, including
            // the Saldo computed above.
            const string insertarSql = @"
                    INSERT INTO Reparaciones
                    (Folio, FechaRecepcion, Cliente, Telefono, Correo, ClienteId,
                     Marca, Modelo, Color, IMEI, Serial, PinPassword,
                     Problema, Diagnostico, Estado, FechaPrometida, Garantia,
                     Total, Anticipo, Saldo, Notas, FechaCreacion)
                    VALUES
                    (@Folio, @FechaRecepcion, @Cliente, @Telefono, @Correo, @ClienteId,
                     @Marca, @Modelo, @Color, @IMEI, @Serial, @PinPassword,
                     @Problema, @Diagnostico, @Estado, @FechaPrometida, @Garantia,
                     @Total, @Anticipo, @Saldo, @Notas, @FechaCreacion);";
            using (var insertar = new SqliteCommand(insertarSql, conexion, transaccion))
            {
                AgregarParametrosReparacion(insertar, reparacion);
                insertar.ExecuteNonQuery();
            }

            // The new Id is needed for the history entry, the movement notes and the payment row.
            using (var idCmd = new SqliteCommand("SELECT last_insert_rowid();",
                conexion, transaccion))
                reparacion.Id = Convert.ToInt64(idCmd.ExecuteScalar());

            // With a deposit the detail notes the method, e.g. "Reparación registrada. Anticipo
            // recibido por Tarjeta."
            InsertarHistorial(conexion, transaccion, new HistorialReparacionRegistro
            {
                ReparacionId = reparacion.Id,
                Folio = reparacion.Folio,
                Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                TipoCambio = "Creación",
                EstadoAnterior = "",
                EstadoNuevo = reparacion.Estado,
                Detalle = "Reparación registrada." +
                    (reparacion.Anticipo > 0 ? " Anticipo recibido por " + metodo + "." : "")
            });

            // Un anticipo no es una venta: se registra como movimiento de entrada.
            if (reparacion.Anticipo > 0 && metodo == "Efectivo")
            {
                // The movement's concept carries the folio, which is how the lookup below finds it
                // again.
                const string movimientoSql = @"
                        INSERT INTO MovimientosCaja
                        (SesionCajaId, UsuarioId, Tipo, Concepto, Monto, Fecha, Notas)
                        VALUES
                        (@SesionCajaId, @UsuarioId, 'Entrada', @Concepto,
                         @Monto, @Fecha, @Notas);";
                using var movimiento = new SqliteCommand(movimientoSql, conexion, transaccion);
                movimiento.Parameters.AddWithValue("@SesionCajaId", cajaId);
                movimiento.Parameters.AddWithValue("@UsuarioId", SesionUsuarioService.UsuarioId);
                movimiento.Parameters.AddWithValue("@Concepto", "Anticipo reparación " + reparacion.Folio);
                movimiento.Parameters.AddWithValue("@Monto", reparacion.Anticipo);
                movimiento.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                movimiento.Parameters.AddWithValue("@Notas", "Reparación ID: " + reparacion.Id);
                movimiento.ExecuteNonQuery();
                // Recalculated in the same transaction so the deposit appears in the session's
                // Entradas.
                RecalcularSesionCaja(conexion, transaccion, cajaId);
            }
            // Every deposit, whatever the method, gets a payment row of type "Anticipo inicial".
            if (reparacion.Anticipo > 0)
            {
                long movimientoId = 0;
                // For cash, the movement just written is found again by session, user and concept,
                // newest first; since the folio is unique, the concept identifies this repair's
                // deposit.
                if (metodo == "Efectivo")
                    using (var movCmd = new SqliteCommand(@"
                            SELECT Id FROM MovimientosCaja
                            WHERE SesionCajaId = @Caja AND UsuarioId = @Usuario
                              AND Concepto = @Concepto
                            ORDER BY Id DESC LIMIT 1;", conexion, transaccion))
                    {
                        movCmd.Parameters.AddWithValue("@Caja", cajaId);
                        movCmd.Parameters.AddWithValue("@Usuario", SesionUsuarioService.UsuarioId);
                        movCmd.Parameters.AddWithValue("@Concepto", "Anticipo reparación " + reparacion.Folio);
                        movimientoId = Convert.ToInt64(movCmd.ExecuteScalar());
                    }
                // For transfer or card, cajaId and movimientoId are 0 and stored as NULL.
                InsertarPagoReparacion(conexion, transaccion, reparacion.Id,
                    SesionUsuarioService.UsuarioId, cajaId, movimientoId, reparacion.Anticipo,
                    metodo, "Anticipo inicial");
            }
            // The repair, history, movement and payment are all committed together or not at all.
            transaccion.Commit();
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Edits a repair. It loads the stored row, requires a logged-in user, refuses any change to
    /// payments, and refuses Empleado users changing amounts, warranty or promised date. It then
    /// updates every column except FechaCreacion and logs a history entry describing what changed.
    /// Returns false when the repair does not exist.
    /// </summary>
    public static bool ActualizarReparacion(
        ReparacionRegistro reparacion)
    {
        Inicializar();

        if (reparacion.Id <= 0)
        {
            throw new ArgumentException(
                "La reparación no tiene un ID válido.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        // The previous state is read before the transaction starts, on the same connection.
        ReparacionRegistro? anterior =
    ObtenerReparacionPorIdInterno(
        conexion,
        reparacion.Id);

        // A missing repair returns false before the session check, so this happens even with no
        // user logged in.
        if (anterior == null)
        {
            return false;
        }

        if (!SesionUsuarioService.HaySesionActiva ||
            SesionUsuarioService.UsuarioId <= 0)
        {
            throw new InvalidOperationException(
                "Debes iniciar sesión para editar una reparación.");
        }

        // Anticipo cannot change through an edit, for any role, and Saldo must stay Total minus
        // Anticipo (never below 0). Payments go only through RegistrarPagoReparacion.
        if (anterior.Anticipo != reparacion.Anticipo ||
            reparacion.Saldo != Math.Max(0m, reparacion.Total - reparacion.Anticipo))
        {
            // Example: Total 1000 and Anticipo 300 require Saldo 700; Total 200 with Anticipo 300
            // requires Saldo 0, since Math.Max keeps it from going negative.
            throw new InvalidOperationException(
                "Los pagos no se editan directamente. Usa Registrar pago.");
        }

        // For Empleado users, the total, balance, warranty or promised date must match the stored
        // values exactly. The text comparisons are ordinal, so even a change in spacing or casing
        // counts.
        if (SesionUsuarioService.EsEmpleado() &&
            (anterior.Total != reparacion.Total ||
             anterior.Anticipo != reparacion.Anticipo ||
             anterior.Saldo != reparacion.Saldo ||
             !string.Equals(
                 anterior.Garantia,
                 reparacion.Garantia,
                 StringComparison.Ordinal) ||
             !string.Equals(
                 anterior.FechaPrometida,
                 reparacion.FechaPrometida,
                 StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Tu rol no permite modificar importes, garantía ni fecha prometida de una reparación existente.");
        }

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            // Folio and every other field are overwritten from the object; FechaCreacion is not in
            // the SET list.
            string actualizarSql = @"
                    UPDATE Reparaciones

                    SET
                        Folio = @Folio,

                        FechaRecepcion = @FechaRecepcion,

                        Cliente = @Cliente,
                        Telefono = @Telefono,
                        Correo = @Correo,
                        ClienteId = @ClienteId,

                        Marca = @Marca,
                        Modelo = @Modelo,
                        Color = @Color,
                        IMEI = @IMEI,
                        Serial = @Serial,
                        PinPassword = @PinPassword,

                        Problema = @Problema,
                        Diagnostico = @Diagnostico,

                        Estado = @Estado,

                        FechaPrometida = @FechaPrometida,
                        Garantia = @Garantia,

                        Total = @Total,
                        Anticipo = @Anticipo,
                        Saldo = @Saldo,

                        Notas = @Notas

                    WHERE Id = @Id;
                ";

            using (SqliteCommand comando =
                new(actualizarSql, conexion, transaccion))
            {
                AgregarParametrosReparacion(
                    comando,
                    reparacion);

                comando.Parameters.AddWithValue(
                    "@Id",
                    reparacion.Id);

                int filas =
                    comando.ExecuteNonQuery();

                // No row updated means the repair disappeared after it was read; the explicit
                // rollback ends the transaction before returning false.
                if (filas <= 0)
                {
                    transaccion.Rollback();
                    return false;
                }

                // The detail text lists each changed field; an empty text means nothing visible
                // changed and no history row is written.
                string detalleCambios =
                    CrearDetalleCambios(
                        anterior,
                        reparacion);

                if (!string.IsNullOrWhiteSpace(detalleCambios))
                {
                    // State is compared trimmed and lowercased, so "Listo" → "listo" logs the
                    // casing change as "Edición" rather than as "Cambio de estado".
                    bool cambioEstado =
                        Normalizar(anterior.Estado)
                        != Normalizar(reparacion.Estado);

                    InsertarHistorial(
                        conexion,
                        transaccion,
                        new HistorialReparacionRegistro
                        {
                            ReparacionId =
                                reparacion.Id,

                            Folio =
                                reparacion.Folio,

                            Fecha =
                                DateTime.Now.ToString(
                                    "yyyy-MM-dd HH:mm:ss"),

                            TipoCambio =
                                cambioEstado
                                    ? "Cambio de estado"
                                    : "Edición",

                            EstadoAnterior =
                                anterior.Estado,

                            EstadoNuevo =
                                reparacion.Estado,

                            Detalle =
                                detalleCambios
                        });
                }

                // The update and its history row are committed together.
                transaccion.Commit();

                return true;
            }
        }
        catch
        {
            // Any exception, including a duplicate folio from the UNIQUE constraint, undoes both
            // the update and the history row.
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Every repair, newest first. ClienteId is selected last, at position 22, where
    /// CrearReparacionDesdeReader expects it.
    /// </summary>
    public static List<ReparacionRegistro> ObtenerReparaciones()
    {
        Inicializar();

        List<ReparacionRegistro> lista = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Folio,
                    FechaRecepcion,

                    Cliente,
                    Telefono,
                    Correo,

                    Marca,
                    Modelo,
                    Color,
                    IMEI,
                    Serial,
                    PinPassword,

                    Problema,
                    Diagnostico,

                    Estado,

                    FechaPrometida,
                    Garantia,

                    Total,
                    Anticipo,
                    Saldo,

                    Notas,

                    FechaCreacion,
                    ClienteId

                FROM Reparaciones

                ORDER BY Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(
                CrearReparacionDesdeReader(reader));
        }

        return lista;
    }

    /// <summary>
    /// Returns null when no repair has the Id.
    /// </summary>
    public static ReparacionRegistro? ObtenerReparacionPorId(
    long id)
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        return ObtenerReparacionPorIdInterno(
            conexion,
            id);
    }

    /// <summary>
    /// Takes an already open connection without a transaction, so ActualizarReparacion can read the
    /// previous state on its own connection before beginning its transaction.
    /// </summary>
    private static ReparacionRegistro?
        ObtenerReparacionPorIdInterno(
            SqliteConnection conexion,
            long id)
    {
        const string sql = @"
                SELECT
                    Id,
                    Folio,
                    FechaRecepcion,

                    Cliente,
                    Telefono,
                    Correo,

                    Marca,
                    Modelo,
                    Color,
                    IMEI,
                    Serial,
                    PinPassword,

                    Problema,
                    Diagnostico,

                    Estado,

                    FechaPrometida,
                    Garantia,

                    Total,
                    Anticipo,
                    Saldo,

                    Notas,

                    FechaCreacion,
                    ClienteId

                FROM Reparaciones

                WHERE Id = @Id

                LIMIT 1;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Id",
            id);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearReparacionDesdeReader(
            reader);
    }

    /// <summary>
    /// A blank folio returns null. Otherwise the trimmed folio must match exactly, and case matters
    /// because the column uses SQLite's default binary comparison.
    /// </summary>
    public static ReparacionRegistro? ObtenerReparacionPorFolio(
        string folio)
    {
        Inicializar();

        if (string.IsNullOrWhiteSpace(folio))
        {
            return null;
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Folio,
                    FechaRecepcion,

                    Cliente,
                    Telefono,
                    Correo,

                    Marca,
                    Modelo,
                    Color,
                    IMEI,
                    Serial,
                    PinPassword,

                    Problema,
                    Diagnostico,

                    Estado,

                    FechaPrometida,
                    Garantia,

                    Total,
                    Anticipo,
                    Saldo,

                    Notas,

                    FechaCreacion,
                    ClienteId

                FROM Reparaciones

                WHERE Folio = @Folio

                LIMIT 1;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Folio",
            folio.Trim());

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearReparacionDesdeReader(
            reader);
    }

    /// <summary>
    /// Repairs linked to one client, newest first. An Id of 0 or below returns an empty list
    /// without querying, since unlinked repairs have NULL there.
    /// </summary>
    public static List<ReparacionRegistro>
        ObtenerReparacionesPorCliente(long clienteId)
    {
        Inicializar();

        List<ReparacionRegistro> lista = new();

        if (clienteId <= 0)
        {
            return lista;
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    Folio,
                    FechaRecepcion,

                    Cliente,
                    Telefono,
                    Correo,

                    Marca,
                    Modelo,
                    Color,
                    IMEI,
                    Serial,
                    PinPassword,

                    Problema,
                    Diagnostico,

                    Estado,

                    FechaPrometida,
                    Garantia,

                    Total,
                    Anticipo,
                    Saldo,

                    Notas,

                    FechaCreacion,
                    ClienteId

                FROM Reparaciones

                WHERE ClienteId = @ClienteId

                ORDER BY Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@ClienteId",
            clienteId);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(
                CrearReparacionDesdeReader(reader));
        }

        return lista;
    }

    /// <summary>
    /// History entries of one repair, newest first; an unknown Id gives an empty list.
    /// </summary>
    public static List<HistorialReparacionRegistro>
        ObtenerHistorialReparacion(long reparacionId)
    {
        Inicializar();

        List<HistorialReparacionRegistro> historial =
            new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    Id,
                    ReparacionId,
                    Folio,
                    Fecha,
                    TipoCambio,
                    EstadoAnterior,
                    EstadoNuevo,
                    Detalle

                FROM HistorialReparaciones

                WHERE ReparacionId = @ReparacionId

                ORDER BY Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@ReparacionId",
            reparacionId);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            HistorialReparacionRegistro registro =
                new()
                {
                    Id =
                        ObtenerLong(reader, 0),

                    ReparacionId =
                        ObtenerLong(reader, 1),

                    Folio =
                        ObtenerTexto(reader, 2),

                    Fecha =
                        ObtenerTexto(reader, 3),

                    TipoCambio =
                        ObtenerTexto(reader, 4),

                    EstadoAnterior =
                        ObtenerTexto(reader, 5),

                    EstadoNuevo =
                        ObtenerTexto(reader, 6),

                    Detalle =
                        ObtenerTexto(reader, 7)
                };

            historial.Add(registro);
        }

        return historial;
    }

    /// <summary>
    /// Must run inside the caller's transaction so the entry commits with the change it describes;
    /// null fields are stored as empty strings.
    /// </summary>
    private static void InsertarHistorial(
        SqliteConnection conexion,
        SqliteTransaction transaccion,
        HistorialReparacionRegistro historial)
    {
        const string sql = @"
                INSERT INTO HistorialReparaciones
                (
                    ReparacionId,
                    Folio,
                    Fecha,
                    TipoCambio,
                    EstadoAnterior,
                    EstadoNuevo,
                    Detalle
                )
                VALUES
                (
                    @ReparacionId,
                    @Folio,
                    @Fecha,
                    @TipoCambio,
                    @EstadoAnterior,
                    @EstadoNuevo,
                    @Detalle
                );
            ";

        using SqliteCommand comando =
            new(sql, conexion, transaccion);

        comando.Parameters.AddWithValue(
            "@ReparacionId",
            historial.ReparacionId);

        comando.Parameters.AddWithValue(
            "@Folio",
            historial.Folio ?? "");

        comando.Parameters.AddWithValue(
            "@Fecha",
            historial.Fecha ?? "");

        comando.Parameters.AddWithValue(
            "@TipoCambio",
            historial.TipoCambio ?? "");

        comando.Parameters.AddWithValue(
            "@EstadoAnterior",
            historial.EstadoAnterior ?? "");

        comando.Parameters.AddWithValue(
            "@EstadoNuevo",
            historial.EstadoNuevo ?? "");

        comando.Parameters.AddWithValue(
            "@Detalle",
            historial.Detalle ?? "");

        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds one line per changed field as "Field: old → new", in a fixed field order. Folio,
    /// FechaRecepcion, PinPassword and ClienteId are not compared, so an edit touching only those
    /// produces an empty text.
    /// </summary>
    private static string CrearDetalleCambios(
        ReparacionRegistro anterior,
        ReparacionRegistro nueva)
    {
        System.Text.StringBuilder detalle =
            new();

        AgregarCambioTexto(
            detalle,
            "Cliente",
            anterior.Cliente,
            nueva.Cliente);

        AgregarCambioTexto(
            detalle,
            "Teléfono",
            anterior.Telefono,
            nueva.Telefono);

        AgregarCambioTexto(
            detalle,
            "Correo",
            anterior.Correo,
            nueva.Correo);

        AgregarCambioTexto(
            detalle,
            "Marca",
            anterior.Marca,
            nueva.Marca);

        AgregarCambioTexto(
            detalle,
            "Modelo",
            anterior.Modelo,
            nueva.Modelo);

        AgregarCambioTexto(
            detalle,
            "Color",
            anterior.Color,
            nueva.Color);

        AgregarCambioTexto(
            detalle,
            "IMEI",
            anterior.IMEI,
            nueva.IMEI);

        AgregarCambioTexto(
            detalle,
            "Serial",
            anterior.Serial,
            nueva.Serial);

        AgregarCambioTexto(
            detalle,
            "Problema",
            anterior.Problema,
            nueva.Problema);

        AgregarCambioTexto(
            detalle,
            "Diagnóstico",
            anterior.Diagnostico,
            nueva.Diagnostico);

        AgregarCambioTexto(
            detalle,
            "Estado",
            anterior.Estado,
            nueva.Estado);

        AgregarCambioTexto(
            detalle,
            "Fecha prometida",
            anterior.FechaPrometida,
            nueva.FechaPrometida);

        AgregarCambioTexto(
            detalle,
            "Garantía",
            anterior.Garantia,
            nueva.Garantia);

        AgregarCambioDecimal(
            detalle,
            "Total",
            anterior.Total,
            nueva.Total);

        AgregarCambioDecimal(
            detalle,
            "Anticipo",
            anterior.Anticipo,
            nueva.Anticipo);

        AgregarCambioDecimal(
            detalle,
            "Saldo",
            anterior.Saldo,
            nueva.Saldo);

        AgregarCambioTexto(
            detalle,
            "Notas",
            anterior.Notas,
            nueva.Notas);

        // Empty when no field differs.
        return detalle.ToString().Trim();
    }

    /// <summary>
    /// Compares trimmed values, so "Moto " and "Moto" count as equal and null counts as empty. The
    /// comparison is case-sensitive, so "moto" → "Moto" is logged as a change. Example: Marca
    /// "Moto" → "Motorola" appends: Marca: "Moto" → "Motorola".
    /// </summary>
    private static void AgregarCambioTexto(
    System.Text.StringBuilder detalle,
    string campo,
    string anterior,
    string nuevo)
    {
        string valorAnterior =
            anterior?.Trim() ?? "";

        string valorNuevo =
            nuevo?.Trim() ?? "";

        if (valorAnterior == valorNuevo)
        {
            return;
        }

        // A line break goes before every entry except the first, so the text never starts or ends
        // with one.
        if (detalle.Length > 0)
        {
            detalle.AppendLine();
        }

        detalle.Append(
            $"{campo}: " +
            $"\"{valorAnterior}\" → " +
            $"\"{valorNuevo}\"");
    }

    /// <summary>
    /// Compares decimal values numerically, so 100 and 100.00 count as equal. Values print with two
    /// decimals using the current culture, e.g. "Total: 1200.00 → 1350.50".
    /// </summary>
    private static void AgregarCambioDecimal(
        System.Text.StringBuilder detalle,
        string campo,
        decimal anterior,
        decimal nuevo)
    {
        if (anterior == nuevo)
        {
            return;
        }

        if (detalle.Length > 0)
        {
            detalle.AppendLine();
        }

        detalle.Append(
            $"{campo}: " +
            $"{anterior:0.00} → {nuevo:0.00}");
    }

    private static void AgregarParametrosReparacion(
        SqliteCommand comando,
        ReparacionRegistro reparacion)
    {
        comando.Parameters.AddWithValue(
            "@Folio",
            reparacion.Folio ?? "");

        comando.Parameters.AddWithValue(
            "@FechaRecepcion",
            reparacion.FechaRecepcion ?? "");

        comando.Parameters.AddWithValue(
            "@Cliente",
            reparacion.Cliente ?? "");

        comando.Parameters.AddWithValue(
            "@Telefono",
            reparacion.Telefono ?? "");

        comando.Parameters.AddWithValue(
            "@Correo",
            reparacion.Correo ?? "");

        comando.Parameters.AddWithValue(
            "@ClienteId",
            reparacion.ClienteId <= 0
                ? DBNull.Value
                : reparacion.ClienteId);

        comando.Parameters.AddWithValue(
            "@Marca",
            reparacion.Marca ?? "");

        comando.Parameters.AddWithValue(
            "@Modelo",
            reparacion.Modelo ?? "");

        comando.Parameters.AddWithValue(
            "@Color",
            reparacion.Color ?? "");

        comando.Parameters.AddWithValue(
            "@IMEI",
            reparacion.IMEI ?? "");

        comando.Parameters.AddWithValue(
            "@Serial",
            reparacion.Serial ?? "");

        comando.Parameters.AddWithValue(
            "@PinPassword",
            reparacion.PinPassword ?? "");

        comando.Parameters.AddWithValue(
            "@Problema",
            reparacion.Problema ?? "");

        comando.Parameters.AddWithValue(
            "@Diagnostico",
            reparacion.Diagnostico ?? "");

        comando.Parameters.AddWithValue(
            "@Estado",
            reparacion.Estado ?? "Recibido");

        comando.Parameters.AddWithValue(
            "@FechaPrometida",
            reparacion.FechaPrometida ?? "");

        comando.Parameters.AddWithValue(
            "@Garantia",
            reparacion.Garantia ?? "");

        comando.Parameters.AddWithValue(
            "@Total",
            reparacion.Total);

        comando.Parameters.AddWithValue(
            "@Anticipo",
            reparacion.Anticipo);

        comando.Parameters.AddWithValue(
            "@Saldo",
            reparacion.Saldo);

        comando.Parameters.AddWithValue(
            "@Notas",
            reparacion.Notas ?? "");

        comando.Parameters.AddWithValue(
            "@FechaCreacion",
            reparacion.FechaCreacion ?? "");
    }

    /// <summary>
    /// Maps by position in the order the repair SELECTs list their columns. ClienteId is read only
    /// when the reader has a 23rd column and it is not NULL; otherwise it is 0.
    /// </summary>
    private static ReparacionRegistro
        CrearReparacionDesdeReader(
            SqliteDataReader reader)
    {
        return new ReparacionRegistro
        {
            Id = ObtenerLong(reader, 0),

            Folio = ObtenerTexto(reader, 1),

            FechaRecepcion = ObtenerTexto(reader, 2),

            Cliente = ObtenerTexto(reader, 3),

            Telefono = ObtenerTexto(reader, 4),

            Correo = ObtenerTexto(reader, 5),

            Marca = ObtenerTexto(reader, 6),

            Modelo = ObtenerTexto(reader, 7),

            Color = ObtenerTexto(reader, 8),

            IMEI = ObtenerTexto(reader, 9),

            Serial = ObtenerTexto(reader, 10),

            PinPassword =
                ObtenerTexto(reader, 11),

            Problema =
                ObtenerTexto(reader, 12),

            Diagnostico =
                ObtenerTexto(reader, 13),

            Estado =
                ObtenerTexto(reader, 14),

            FechaPrometida =
                ObtenerTexto(reader, 15),

            Garantia =
                ObtenerTexto(reader, 16),

            Total =
                ObtenerDecimal(reader, 17),

            Anticipo =
                ObtenerDecimal(reader, 18),

            Saldo =
                ObtenerDecimal(reader, 19),

            Notas =
                ObtenerTexto(reader, 20),

            FechaCreacion =
                ObtenerTexto(reader, 21),

            ClienteId =
                reader.FieldCount > 22 && !reader.IsDBNull(22)
                    ? Convert.ToInt64(reader.GetValue(22))
                    : 0
        };
    }

    /// <summary>
    /// Validates and inserts a product, then records any opening stock as an inventory Entrada in
    /// the same transaction. Returns the new Id; a duplicate Codigo surfaces as the provider's
    /// constraint exception.
    /// </summary>
    public static long GuardarProducto(
        ProductoRegistro producto)
    {
        Inicializar();

        if (producto == null)
        {
            throw new ArgumentNullException(nameof(producto));
        }

        if (string.IsNullOrWhiteSpace(producto.Codigo))
        {
            throw new ArgumentException(
                "El código del producto es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(producto.Nombre))
        {
            throw new ArgumentException(
                "El nombre del producto es obligatorio.");
        }

        if (producto.Costo < 0)
        {
            throw new ArgumentException(
                "El costo no puede ser negativo.");
        }

        if (producto.Precio < 0)
        {
            throw new ArgumentException(
                "El precio no puede ser negativo.");
        }

        if (producto.Stock < 0)
        {
            throw new ArgumentException(
                "El stock no puede ser negativo.");
        }

        if (producto.StockMinimo < 0)
        {
            throw new ArgumentException(
                "El stock mínimo no puede ser negativo.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            string fecha = DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);

            // Both dates are overwritten with the insert time whatever the object held.
            producto.FechaRegistro = fecha;
            producto.FechaActualizacion = fecha;

            const string insertarSql = @"
            INSERT INTO Productos
            (
                Codigo,
                Nombre,
                Categoria,
                Marca,
                Costo,
                Precio,
                Stock,
                StockMinimo,
                Ubicacion,
                Notas,
                Activo,
                FechaRegistro,
                FechaActualizacion
            )
            VALUES
            (
                @Codigo,
                @Nombre,
                @Categoria,
                @Marca,
                @Costo,
                @Precio,
                @Stock,
                @StockMinimo,
                @Ubicacion,
                @Notas,
                @Activo,
                @FechaRegistro,
                @FechaActualizacion
            );
        ";

            using (SqliteCommand comando =
                new(insertarSql, conexion, transaccion))
            {
                AgregarParametrosProducto(
                    comando,
                    producto);

                comando.ExecuteNonQuery();

                const string ultimoIdSql = @"
                SELECT last_insert_rowid();
            ";

                using SqliteCommand ultimoId =
                    new(ultimoIdSql,
                        conexion,
                        transaccion);

                object? resultado =
                    ultimoId.ExecuteScalar();

                // The Id is written back to the object before it is used as the ledger's
                // ProductoId.
                producto.Id =
                    resultado == null ||
                    resultado == DBNull.Value
                        ? 0
                        : Convert.ToInt64(
                            resultado);

                // Example: Stock 12 and Costo 35 record an Entrada of 12 from 0 to 12 at unit cost
                // 35. A product created with 0 stock gets no ledger row.
                if (producto.Stock > 0)
                {
                    InsertarMovimientoInventario(
                        conexion,
                        transaccion,
                        new MovimientoInventarioRegistro
                        {
                            ProductoId = producto.Id,
                            Tipo = "Entrada",
                            Cantidad = producto.Stock,
                            StockAnterior = 0,
                            StockNuevo = producto.Stock,
                            Motivo = "Stock inicial",
                            Referencia = "ALTA PRODUCTO",
                            CostoUnitario = producto.Costo,
                            Fecha = fecha
                        });
                }

                // The product and its opening ledger row commit together.
                transaccion.Commit();

                return producto.Id;
            }
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Updates every field except Stock and FechaRegistro, so stock only changes through movements
    /// and sales. Setting Activo false hides the product from listings and sales. Returns false
    /// when no row has the Id.
    /// </summary>
    public static bool ActualizarProducto(
        ProductoRegistro producto)
    {
        Inicializar();

        if (producto == null)
        {
            throw new ArgumentNullException(nameof(producto));
        }

        if (producto.Id <= 0)
        {
            throw new ArgumentException(
                "El producto no tiene un ID válido.");
        }

        if (string.IsNullOrWhiteSpace(producto.Codigo))
        {
            throw new ArgumentException(
                "El código del producto es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(producto.Nombre))
        {
            throw new ArgumentException(
                "El nombre del producto es obligatorio.");
        }

        // Stock is not validated because this update never writes it.
        if (producto.Costo < 0 ||
            producto.Precio < 0 ||
            producto.StockMinimo < 0)
        {
            throw new ArgumentException(
                "Costo, precio y stock mínimo no pueden ser negativos.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        producto.FechaActualizacion = DateTime.Now.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);

        const string sql = @"
        UPDATE Productos

        SET
            Codigo = @Codigo,
            Nombre = @Nombre,
            Categoria = @Categoria,
            Marca = @Marca,
            Costo = @Costo,
            Precio = @Precio,
            StockMinimo = @StockMinimo,
            Ubicacion = @Ubicacion,
            Notas = @Notas,
            Activo = @Activo,
            FechaActualizacion = @FechaActualizacion

        WHERE Id = @Id;
    ";

        using SqliteCommand comando =
            new(sql, conexion);

        // Code and name are trimmed here; the other texts are stored as given, with null as empty.
        comando.Parameters.AddWithValue(
            "@Codigo",
            producto.Codigo.Trim());

        comando.Parameters.AddWithValue(
            "@Nombre",
            producto.Nombre.Trim());

        comando.Parameters.AddWithValue(
            "@Categoria",
            producto.Categoria ?? "");

        comando.Parameters.AddWithValue(
            "@Marca",
            producto.Marca ?? "");

        comando.Parameters.AddWithValue(
            "@Costo",
            producto.Costo);

        comando.Parameters.AddWithValue(
            "@Precio",
            producto.Precio);

        comando.Parameters.AddWithValue(
            "@StockMinimo",
            producto.StockMinimo);

        comando.Parameters.AddWithValue(
            "@Ubicacion",
            producto.Ubicacion ?? "");

        comando.Parameters.AddWithValue(
            "@Notas",
            producto.Notas ?? "");

        comando.Parameters.AddWithValue(
            "@Activo",
            producto.Activo ? 1 : 0);

        comando.Parameters.AddWithValue(
            "@FechaActualizacion",
            producto.FechaActualizacion);

        comando.Parameters.AddWithValue(
            "@Id",
            producto.Id);

        int filas =
            comando.ExecuteNonQuery();

        return filas > 0;
    }

    /// <summary>
    /// Active products only, by name case-insensitively and then newest Id first.
    /// </summary>
    public static List<ProductoRegistro>
    ObtenerProductos()
    {
        Inicializar();

        List<ProductoRegistro> lista =
            new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
        SELECT
            Id,
            Codigo,
            Nombre,
            Categoria,
            Marca,
            Costo,
            Precio,
            Stock,
            StockMinimo,
            Ubicacion,
            Notas,
            Activo,
            FechaRegistro,
            FechaActualizacion

        FROM Productos

        WHERE Activo = 1

        ORDER BY Nombre COLLATE NOCASE ASC,
                 Id DESC;
    ";

        using SqliteCommand comando =
            new(sql, conexion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(
                CrearProductoDesdeReader(reader));
        }

        return lista;
    }

    /// <summary>
    /// An Id of 0 or below returns null without querying. The lookup does not filter on Activo, so
    /// deactivated products are returned too.
    /// </summary>
    public static ProductoRegistro?
        ObtenerProductoPorId(long productoId)
    {
        Inicializar();

        if (productoId <= 0)
        {
            return null;
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        return ObtenerProductoPorIdInterno(
            conexion,
            productoId);
    }

    /// <summary>
    /// The optional transaction lets RegistrarMovimientoStock read the stock inside the same
    /// transaction that changes it.
    /// </summary>
    private static ProductoRegistro?
        ObtenerProductoPorIdInterno(
            SqliteConnection conexion,
            long productoId,
            SqliteTransaction? transaccion = null)
    {
        const string sql = @"
        SELECT
            Id,
            Codigo,
            Nombre,
            Categoria,
            Marca,
            Costo,
            Precio,
            Stock,
            StockMinimo,
            Ubicacion,
            Notas,
            Activo,
            FechaRegistro,
            FechaActualizacion

        FROM Productos

        WHERE Id = @Id

        LIMIT 1;
    ";

        using SqliteCommand comando =
            new(
                sql,
                conexion,
                transaccion);

        comando.Parameters.AddWithValue(
            "@Id",
            productoId);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return CrearProductoDesdeReader(reader);
    }

    /// <summary>
    /// A blank search returns every active product. Otherwise the trimmed text is matched anywhere
    /// in code, name, category, brand or location, and only among active products; % and _ in the
    /// text act as wildcards.
    /// </summary>
    public static List<ProductoRegistro>
        BuscarProductos(string busqueda)
    {
        Inicializar();

        if (string.IsNullOrWhiteSpace(busqueda))
        {
            return ObtenerProductos();
        }

        List<ProductoRegistro> lista =
            new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
        SELECT
            Id,
            Codigo,
            Nombre,
            Categoria,
            Marca,
            Costo,
            Precio,
            Stock,
            StockMinimo,
            Ubicacion,
            Notas,
            Activo,
            FechaRegistro,
            FechaActualizacion

        FROM Productos

        WHERE Activo = 1

          AND
          (
              Codigo LIKE @Busqueda COLLATE NOCASE
              OR Nombre LIKE @Busqueda COLLATE NOCASE
              OR Categoria LIKE @Busqueda COLLATE NOCASE
              OR Marca LIKE @Busqueda COLLATE NOCASE
              OR Ubicacion LIKE @Busqueda COLLATE NOCASE
          )

        ORDER BY Nombre COLLATE NOCASE ASC,
                 Id DESC;
    ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Busqueda",
            $"%{busqueda.Trim()}%");

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(
                CrearProductoDesdeReader(reader));
        }

        return lista;
    }

    /// <summary>
    /// Adds stock. The quantity is checked before any database work, and costoUnitario is recorded
    /// on the ledger row only; the product's Costo is not changed.
    /// </summary>
    public static void RegistrarEntradaInventario(
        long productoId,
        int cantidad,
        string motivo,
        string referencia = "",
        decimal costoUnitario = 0m)
    {
        if (cantidad <= 0)
        {
            throw new ArgumentException(
                "La cantidad de entrada debe ser mayor que cero.");
        }

        RegistrarMovimientoStock(
            productoId,
            "Entrada",
            cantidad,
            motivo,
            referencia,
            costoUnitario);
    }

    /// <summary>
    /// Removes stock, recording a unit cost of 0; refuses a quantity larger than the current stock.
    /// </summary>
    public static void RegistrarSalidaInventario(
        long productoId,
        int cantidad,
        string motivo,
        string referencia = "")
    {
        if (cantidad <= 0)
        {
            throw new ArgumentException(
                "La cantidad de salida debe ser mayor que cero.");
        }

        RegistrarMovimientoStock(
            productoId,
            "Salida",
            cantidad,
            motivo,
            referencia,
            0);
    }

    /// <summary>
    /// Reads the product inside the transaction, computes the new stock, then writes the new stock
    /// and a ledger row before committing. Any type other than "Entrada", compared
    /// case-insensitively, subtracts. Deactivated products can still be moved.
    /// </summary>
    private static void RegistrarMovimientoStock(
        long productoId,
        string tipo,
        int cantidad,
        string motivo,
        string referencia,
        decimal costoUnitario)
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            ProductoRegistro? producto =
                ObtenerProductoPorIdInterno(
                    conexion,
                    productoId,
                    transaccion);

            if (producto == null)
            {
                throw new InvalidOperationException(
                    "El producto no existe.");
            }

            // Example: stock 5 with Salida 3 gives 2 and a ledger row 5→2; Salida 6 throws and
            // nothing changes.
            int stockActual = producto.Stock;
            int stockNuevo;

            if (string.Equals(
                tipo,
                "Entrada",
                StringComparison.OrdinalIgnoreCase))
            {
                stockNuevo =
                    stockActual + cantidad;
            }
            else
            {
                // Stock can reach exactly zero but never go below it through this path.
                if (cantidad > stockActual)
                {
                    throw new InvalidOperationException(
                        "No existe stock suficiente para realizar la salida.");
                }

                stockNuevo =
                    stockActual - cantidad;
            }

            string fecha = DateTime.Now.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);

            const string actualizarSql = @"
            UPDATE Productos

            SET
                Stock = @Stock,
                FechaActualizacion = @Fecha

            WHERE Id = @Id;
        ";

            using SqliteCommand actualizar =
                new(actualizarSql,
                    conexion,
                    transaccion);

            actualizar.Parameters.AddWithValue(
                "@Stock",
                stockNuevo);

            actualizar.Parameters.AddWithValue(
                "@Fecha",
                fecha);

            actualizar.Parameters.AddWithValue(
                "@Id",
                productoId);

            int filas =
                actualizar.ExecuteNonQuery();

            // No updated row means the product vanished after being read; the throw rolls back.
            if (filas <= 0)
            {
                throw new InvalidOperationException(
                    "No fue posible actualizar el stock.");
            }

            // The ledger row stores the same before and after values used in the update.
            InsertarMovimientoInventario(
                conexion,
                transaccion,
                new MovimientoInventarioRegistro
                {
                    ProductoId = productoId,
                    Tipo = tipo,
                    Cantidad = cantidad,
                    StockAnterior = stockActual,
                    StockNuevo = stockNuevo,
                    Motivo = motivo ?? "",
                    Referencia = referencia ?? "",
                    CostoUnitario = costoUnitario,
                    Fecha = fecha
                });

            transaccion.Commit();
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Must share the caller's transaction so the ledger row and the stock change commit together;
    /// null texts become empty strings.
    /// </summary>
    private static void InsertarMovimientoInventario(
        SqliteConnection conexion,
        SqliteTransaction transaccion,
        MovimientoInventarioRegistro movimiento)
    {
        const string sql = @"
        INSERT INTO MovimientosInventario
        (
            ProductoId,
            Tipo,
            Cantidad,
            StockAnterior,
            StockNuevo,
            Motivo,
            Referencia,
            CostoUnitario,
            Fecha
        )
        VALUES
        (
            @ProductoId,
            @Tipo,
            @Cantidad,
            @StockAnterior,
            @StockNuevo,
            @Motivo,
            @Referencia,
            @CostoUnitario,
            @Fecha
        );
    ";

        using SqliteCommand comando =
            new(
                sql,
                conexion,
                transaccion);

        comando.Parameters.AddWithValue(
            "@ProductoId",
            movimiento.ProductoId);

        comando.Parameters.AddWithValue(
            "@Tipo",
            movimiento.Tipo ?? "");

        comando.Parameters.AddWithValue(
            "@Cantidad",
            movimiento.Cantidad);

        comando.Parameters.AddWithValue(
            "@StockAnterior",
            movimiento.StockAnterior);

        comando.Parameters.AddWithValue(
            "@StockNuevo",
            movimiento.StockNuevo);

        comando.Parameters.AddWithValue(
            "@Motivo",
            movimiento.Motivo ?? "");

        comando.Parameters.AddWithValue(
            "@Referencia",
            movimiento.Referencia ?? "");

        comando.Parameters.AddWithValue(
            "@CostoUnitario",
            movimiento.CostoUnitario);

        comando.Parameters.AddWithValue(
            "@Fecha",
            movimiento.Fecha ?? "");

        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Ledger rows of one product, newest first; an Id of 0 or below returns an empty list without
    /// querying.
    /// </summary>
    public static List<MovimientoInventarioRegistro>
        ObtenerMovimientosProducto(long productoId)
    {
        Inicializar();

        List<MovimientoInventarioRegistro> lista =
            new();

        if (productoId <= 0)
        {
            return lista;
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
        SELECT
            Id,
            ProductoId,
            Tipo,
            Cantidad,
            StockAnterior,
            StockNuevo,
            Motivo,
            Referencia,
            CostoUnitario,
            Fecha

        FROM MovimientosInventario

        WHERE ProductoId = @ProductoId

        ORDER BY Id DESC;
    ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@ProductoId",
            productoId);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            lista.Add(
                new MovimientoInventarioRegistro
                {
                    Id = ObtenerLong(
                        reader,
                        0),

                    ProductoId = ObtenerLong(
                        reader,
                        1),

                    Tipo =
                        ObtenerTexto(
                            reader,
                            2),

                    Cantidad =
                        Convert.ToInt32(
                            reader.GetValue(3)),

                    StockAnterior =
                        Convert.ToInt32(
                            reader.GetValue(4)),

                    StockNuevo =
                        Convert.ToInt32(
                            reader.GetValue(5)),

                    Motivo =
                        ObtenerTexto(
                            reader,
                            6),

                    Referencia =
                        ObtenerTexto(
                            reader,
                            7),

                    CostoUnitario =
                        ObtenerDecimal(
                            reader,
                            8),

                    Fecha =
                        ObtenerTexto(
                            reader,
                            9)
                });
        }

        return lista;
    }

    /// <summary>
    /// Binds every product column for the insert; texts are trimmed and null texts stored as empty.
    /// </summary>
    private static void AgregarParametrosProducto(
        SqliteCommand comando,
        ProductoRegistro producto)
    {
        comando.Parameters.AddWithValue(
            "@Codigo",
            producto.Codigo?.Trim() ?? "");

        comando.Parameters.AddWithValue(
            "@Nombre",
            producto.Nombre?.Trim() ?? "");

        comando.Parameters.AddWithValue(
            "@Categoria",
            producto.Categoria?.Trim() ?? "");

        comando.Parameters.AddWithValue(
            "@Marca",
            producto.Marca?.Trim() ?? "");

        comando.Parameters.AddWithValue(
            "@Costo",
            producto.Costo);

        comando.Parameters.AddWithValue(
            "@Precio",
            producto.Precio);

        comando.Parameters.AddWithValue(
            "@Stock",
            producto.Stock);

        comando.Parameters.AddWithValue(
            "@StockMinimo",
            producto.StockMinimo);

        comando.Parameters.AddWithValue(
            "@Ubicacion",
            producto.Ubicacion?.Trim() ?? "");

        comando.Parameters.AddWithValue(
            "@Notas",
            producto.Notas?.Trim() ?? "");

        comando.Parameters.AddWithValue(
            "@Activo",
            producto.Activo ? 1 : 0);

        comando.Parameters.AddWithValue(
            "@FechaRegistro",
            producto.FechaRegistro ?? "");

        comando.Parameters.AddWithValue(
            "@FechaActualizacion",
            producto.FechaActualizacion ?? "");
    }

    /// <summary>
    /// Maps by position in the order of the product SELECTs (Id through FechaActualizacion). A NULL
    /// stock reads as 0, and a NULL Activo reads as inactive.
    /// </summary>
    private static ProductoRegistro
        CrearProductoDesdeReader(
            SqliteDataReader reader)
    {
        return new ProductoRegistro
        {
            Id = ObtenerLong(reader, 0),

            Codigo = ObtenerTexto(reader, 1),

            Nombre = ObtenerTexto(reader, 2),

            Categoria =
                ObtenerTexto(reader, 3),

            Marca =
                ObtenerTexto(reader, 4),

            Costo =
                ObtenerDecimal(reader, 5),

            Precio =
                ObtenerDecimal(reader, 6),

            Stock =
                reader.IsDBNull(7)
                    ? 0
                    : Convert.ToInt32(
                        reader.GetValue(7)),

            StockMinimo =
                reader.IsDBNull(8)
                    ? 0
                    : Convert.ToInt32(
                        reader.GetValue(8)),

            Ubicacion =
                ObtenerTexto(reader, 9),

            Notas =
                ObtenerTexto(reader, 10),

            Activo =
                !reader.IsDBNull(11) &&
                Convert.ToInt32(
                    reader.GetValue(11)) == 1,

            FechaRegistro =
                ObtenerTexto(reader, 12),

            FechaActualizacion =
                ObtenerTexto(reader, 13)
        };
    }

    /// <summary>
    /// Trimmed and lowercased, with null as empty; used to decide whether a repair's state really
    /// changed.
    /// </summary>
    private static string Normalizar(string? valor)
    {
        return valor?.Trim().ToLowerInvariant()
               ?? "";
    }

    /// <summary>
    /// A NULL column gives an empty string; any other value gives its text form, so numbers come
    /// back as their digits.
    /// </summary>
    private static string ObtenerTexto(
        SqliteDataReader reader,
        int posicion)
    {
        if (reader.IsDBNull(posicion))
        {
            return "";
        }

        return reader.GetValue(posicion)?.ToString()
               ?? "";
    }

    /// <summary>
    /// A NULL column gives 0.
    /// </summary>
    private static long ObtenerLong(
        SqliteDataReader reader,
        int posicion)
    {
        if (reader.IsDBNull(posicion))
        {
            return 0;
        }

        return Convert.ToInt64(
            reader.GetValue(posicion));
    }

    /// <summary>
    /// Converts whatever SQLite returned to decimal. REAL columns arrive as double, and
    /// Convert.ToDecimal keeps at most 15 significant digits, so a stored 19.990000000000002 reads
    /// as 19.99. Text is parsed with invariant culture. NULL and unparsable values give 0.
    /// </summary>
    private static decimal ObtenerDecimal(
        SqliteDataReader reader,
        int posicion)
    {
        if (reader.IsDBNull(posicion))
        {
            return 0;
        }

        object? valor =
            reader.GetValue(posicion);

        if (valor is double doubleValue)
        {
            return Convert.ToDecimal(doubleValue);
        }

        if (valor is float floatValue)
        {
            return Convert.ToDecimal(floatValue);
        }

        if (valor is long longValue)
        {
            return Convert.ToDecimal(longValue);
        }

        if (valor is int intValue)
        {
            return Convert.ToDecimal(intValue);
        }

        if (valor is decimal decimalValue)
        {
            return decimalValue;
        }

        if (decimal.TryParse(
            valor?.ToString(),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out decimal resultado))
        {
            return resultado;
        }

        return 0;
    }
    /// <summary>
    /// Proposes the next sale folio for today as "V-yyyyMMdd-" plus four digits. It takes the
    /// highest numeric suffix among today's folios and adds 1; with today's folios ending 0001 and
    /// 0007 the next is 0008, and with none it is 0001. Nothing is reserved, and Folio is unique in
    /// Ventas.
    /// </summary>
    public static string ObtenerSiguienteFolioVenta()
    {
        Inicializar();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        string fecha = DateTime.Now.ToString(
            "yyyyMMdd",
            CultureInfo.InvariantCulture);

        string prefijo =
            $"V-{fecha}-";

        // SUBSTR starts just after the prefix, so only the trailing number is cast and compared
        // numerically.
        const string sql = @"
                SELECT IFNULL(
                    MAX(
                        CAST(
                            SUBSTR(Folio, LENGTH(@Prefijo) + 1)
                            AS INTEGER
                        )
                    ),
                    0
                ) + 1
                FROM Ventas
                WHERE Folio LIKE @Busqueda;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Prefijo",
            prefijo);

        comando.Parameters.AddWithValue(
            "@Busqueda",
            $"{prefijo}%");

        object? resultado =
            comando.ExecuteScalar();

        long siguiente =
            resultado == null ||
            resultado == DBNull.Value
                ? 1
                : Convert.ToInt64(resultado);

        // Numbers past 9999 simply print with more digits.
        return $"{prefijo}{siguiente:0000}";
    }

    /// <summary>
    /// Saves a sale with its lines in one transaction. It fills defaults, ties the sale to the
    /// logged-in user, and resolves the open register. Then for each line it checks stock, writes
    /// the line, lowers the stock and writes a ledger Salida. Finally it recalculates the session
    /// totals and returns the sale Id. Any failure leaves nothing written.
    /// </summary>
    public static long GuardarVenta(
        VentaRegistro venta)
    {
        Inicializar();

        if (venta == null)
        {
            throw new ArgumentNullException(
                nameof(venta));
        }

        if (string.IsNullOrWhiteSpace(
            venta.Folio))
        {
            throw new ArgumentException(
                "El folio de la venta es obligatorio.");
        }

        if (venta.Detalles == null ||
            venta.Detalles.Count == 0)
        {
            throw new ArgumentException(
                "La venta no contiene productos.");
        }

        if (venta.Total < 0)
        {
            throw new ArgumentException(
                "El total de la venta no puede ser negativo.");
        }

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        using SqliteTransaction transaccion =
            conexion.BeginTransaction();

        try
        {
            string fechaActual =
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture);

            // A caller-supplied sale date is kept; FechaCreacion always records when the row was
            // written.
            if (string.IsNullOrWhiteSpace(
                venta.Fecha))
            {
                venta.Fecha = fechaActual;
            }

            venta.FechaCreacion = fechaActual;

            // An empty client becomes the same "Público general" used as the column default.
            if (string.IsNullOrWhiteSpace(
                venta.Cliente))
            {
                venta.Cliente =
                    "Público general";
            }

            if (string.IsNullOrWhiteSpace(
                venta.MetodoPago))
            {
                venta.MetodoPago =
                    "Efectivo";
            }

            // Checked inside the try, before any write, so a missing login aborts with nothing to
            // undo.
            if (!SesionUsuarioService.HaySesionActiva ||
                SesionUsuarioService.UsuarioId <= 0)
            {
                throw new InvalidOperationException(
                    "Debes iniciar sesión para registrar una venta.");
            }

            // The sale always belongs to the logged-in user, whatever UsuarioId the object
            // carried.
            venta.UsuarioId =
                SesionUsuarioService.UsuarioId;

            const string buscarCajaSql = @"
                        SELECT
                            Id,
                            UsuarioAperturaId
                        FROM SesionesCaja
                        WHERE Estado = 'Abierta' COLLATE NOCASE
                        ORDER BY Id DESC
                        LIMIT 1;";

            long cajaAbiertaId = 0;
            long usuarioAperturaCaja = 0;

            using (SqliteCommand buscarCaja =
                new(buscarCajaSql, conexion, transaccion))
            using (SqliteDataReader reader =
                buscarCaja.ExecuteReader())
            {
                if (reader.Read())
                {
                    cajaAbiertaId =
                        Convert.ToInt64(
                            reader["Id"]);

                    usuarioAperturaCaja =
                        Convert.ToInt64(
                            reader["UsuarioAperturaId"]);
                }
            }

            // A register open by another user blocks every sale, cash or not, until that shift is
            // closed.
            if (cajaAbiertaId > 0 &&
                usuarioAperturaCaja != venta.UsuarioId)
            {
                throw new InvalidOperationException(
                    "La caja está abierta por otro usuario. " +
                    "Ese turno debe cerrarse antes de registrar una venta.");
            }

            // A session Id supplied by the caller must be the one currently open; otherwise the
            // sale is refused.
            if (venta.SesionCajaId > 0)
            {
                if (cajaAbiertaId <= 0)
                {
                    throw new InvalidOperationException(
                        "La sesión de caja indicada ya no está abierta.");
                }

                if (venta.SesionCajaId != cajaAbiertaId)
                {
                    throw new InvalidOperationException(
                        "La venta intenta utilizar una sesión " +
                        "de caja diferente a la sesión abierta.");
                }
            }

            // The sale is attached to the open register whatever its payment method; the
            // recalculation counts only cash sales toward expected cash.
            if (cajaAbiertaId > 0)
            {
                venta.SesionCajaId = cajaAbiertaId;
            }
            else
            {
                venta.SesionCajaId = 0;
            }

            // Cash sales need an open register; card or transfer sales may be saved with none,
            // stored with a NULL session.
            if (string.Equals(
                    venta.MetodoPago?.Trim(),
                    "Efectivo",
                    StringComparison.OrdinalIgnoreCase) &&
                venta.SesionCajaId <= 0)
            {
                throw new InvalidOperationException(
                    "Debes abrir tu caja antes de registrar " +
                    "una venta en efectivo.");
            }

            const string insertarVentaSql = @"
                    INSERT INTO Ventas
                    (
                        Folio,
                        Fecha,
                        Cliente,
                        MetodoPago,
                        Total,
                        ImporteRecibido,
                        UsuarioId,
                        SesionCajaId,
                        FechaCreacion
                    )
                    VALUES
                    (
                        @Folio,
                        @Fecha,
                        @Cliente,
                        @MetodoPago,
                        @Total,
                        @ImporteRecibido,
                        @UsuarioId,
                        @SesionCajaId,
                        @FechaCreacion
                    );
                ";

            using (SqliteCommand insertarVenta =
                new(insertarVentaSql, conexion, transaccion))
            {
                insertarVenta.Parameters.AddWithValue(
                    "@Folio",
                    venta.Folio);

                insertarVenta.Parameters.AddWithValue(
                    "@Fecha",
                    venta.Fecha);

                insertarVenta.Parameters.AddWithValue(
                    "@Cliente",
                    venta.Cliente);

                insertarVenta.Parameters.AddWithValue(
                    "@MetodoPago",
                    venta.MetodoPago);

                insertarVenta.Parameters.AddWithValue(
                    "@Total",
                    venta.Total);

                insertarVenta.Parameters.AddWithValue(
                    "@ImporteRecibido",
                    venta.ImporteRecibido);

                // The session check above guarantees a positive UsuarioId, so the NULL branch is
                // not reached here.
                insertarVenta.Parameters.AddWithValue(
                    "@UsuarioId",
                    venta.UsuarioId > 0
                        ? venta.UsuarioId
                        : (object)DBNull.Value);

                insertarVenta.Parameters.AddWithValue(
                    "@SesionCajaId",
                    venta.SesionCajaId > 0
                        ? venta.SesionCajaId
                        : (object)DBNull.Value);

                insertarVenta.Parameters.AddWithValue(
                    "@FechaCreacion",
                    venta.FechaCreacion);

                insertarVenta.ExecuteNonQuery();
            }

            using (SqliteCommand obtenerId =
                new("SELECT last_insert_rowid();",
                    conexion,
                    transaccion))
            {
                object? resultadoId =
                    obtenerId.ExecuteScalar();

                venta.Id =
                    resultadoId == null ||
                    resultadoId == DBNull.Value
                        ? 0
                        : Convert.ToInt64(resultadoId);
            }

            // Lines are processed in order; any failing line throws and rolls back the whole sale,
            // including the header already inserted.
            foreach (DetalleVentaRegistro detalle in
                     venta.Detalles)
            {
                if (detalle.ProductoId <= 0)
                {
                    throw new InvalidOperationException(
                        "Uno de los productos no tiene un ID válido.");
                }

                if (detalle.Cantidad <= 0)
                {
                    throw new InvalidOperationException(
                        $"La cantidad de {detalle.Producto} no es válida.");
                }

                // The product must still exist and be active; its current Costo is captured for
                // the ledger row.
                const string productoSql = @"
                        SELECT
                            Stock,
                            Costo
                        FROM Productos
                        WHERE Id = @ProductoId
                          AND Activo = 1
                        LIMIT 1;
                    ";

                int stockActual;
                decimal costoUnitario;

                using (SqliteCommand productoComando =
                    new(productoSql,
                        conexion,
                        transaccion))
                {
                    productoComando.Parameters
                        .AddWithValue(
                            "@ProductoId",
                            detalle.ProductoId);

                    using SqliteDataReader reader =
                        productoComando.ExecuteReader();

                    if (!reader.Read())
                    {
                        throw new InvalidOperationException(
                            $"El producto {detalle.Producto} ya no existe o está desactivado.");
                    }

                    stockActual =
                        Convert.ToInt32(
                            reader["Stock"]);

                    costoUnitario =
                        Convert.ToDecimal(
                            reader["Costo"],
                            CultureInfo.InvariantCulture);
                }

                // Stock is read fresh for each line inside the transaction. If one product appears
                // on two lines, the second sees the first's deduction: stock 5 with two lines of 3
                // leaves 2 after the first and then throws.
                if (stockActual < detalle.Cantidad)
                {
                    throw new InvalidOperationException(
                        $"Stock insuficiente para {detalle.Producto}. " +
                        $"Disponible: {stockActual}.");
                }

                // The line Importe is always recomputed from PrecioUnitario × Cantidad, e.g. 3 ×
                // 149.50 = 448.50, replacing any value the caller set.
                detalle.VentaId = venta.Id;

                detalle.Importe =
                    detalle.PrecioUnitario *
                    detalle.Cantidad;

                const string insertarDetalleSql = @"
                        INSERT INTO DetalleVentas
                        (
                            VentaId,
                            ProductoId,
                            Codigo,
                            Producto,
                            Cantidad,
                            PrecioUnitario,
                            Importe
                        )
                        VALUES
                        (
                            @VentaId,
                            @ProductoId,
                            @Codigo,
                            @Producto,
                            @Cantidad,
                            @PrecioUnitario,
                            @Importe
                        );
                    ";

                using (SqliteCommand insertarDetalle =
                    new(insertarDetalleSql,
                        conexion,
                        transaccion))
                {
                    insertarDetalle.Parameters.AddWithValue(
                        "@VentaId",
                        detalle.VentaId);

                    insertarDetalle.Parameters.AddWithValue(
                        "@ProductoId",
                        detalle.ProductoId);

                    insertarDetalle.Parameters.AddWithValue(
                        "@Codigo",
                        detalle.Codigo ?? "");

                    insertarDetalle.Parameters.AddWithValue(
                        "@Producto",
                        detalle.Producto ?? "");

                    insertarDetalle.Parameters.AddWithValue(
                        "@Cantidad",
                        detalle.Cantidad);

                    insertarDetalle.Parameters.AddWithValue(
                        "@PrecioUnitario",
                        detalle.PrecioUnitario);

                    insertarDetalle.Parameters.AddWithValue(
                        "@Importe",
                        detalle.Importe);

                    insertarDetalle.ExecuteNonQuery();
                }

                // Stock is written as an absolute value computed from the reading above, not as a
                // relative decrement.
                int stockNuevo =
                    stockActual -
                    detalle.Cantidad;

                const string actualizarStockSql = @"
                        UPDATE Productos
                        SET
                            Stock = @StockNuevo,
                            FechaActualizacion = @Fecha
                        WHERE Id = @ProductoId;
                    ";

                using (SqliteCommand actualizarStock =
                    new(actualizarStockSql,
                        conexion,
                        transaccion))
                {
                    actualizarStock.Parameters.AddWithValue(
                        "@StockNuevo",
                        stockNuevo);

                    actualizarStock.Parameters.AddWithValue(
                        "@Fecha",
                        fechaActual);

                    actualizarStock.Parameters.AddWithValue(
                        "@ProductoId",
                        detalle.ProductoId);

                    actualizarStock.ExecuteNonQuery();
                }

                // Same ledger row shape as InsertarMovimientoInventario, with the sale folio as
                // Referencia and the product's cost at sale time.
                const string movimientoSql = @"
                        INSERT INTO MovimientosInventario
                        (
                            ProductoId,
                            Tipo,
                            Cantidad,
                            StockAnterior,
                            StockNuevo,
                            Motivo,
                            Referencia,
                            CostoUnitario,
                            Fecha
                        )
                        VALUES
                        (
                            @ProductoId,
                            @Tipo,
                            @Cantidad,
                            @StockAnterior,
                            @StockNuevo,
                            @Motivo,
                            @Referencia,
                            @CostoUnitario,
                            @Fecha
                        );
                    ";

                using SqliteCommand movimiento =
                    new(movimientoSql,
                        conexion,
                        transaccion);

                movimiento.Parameters.AddWithValue(
                    "@ProductoId",
                    detalle.ProductoId);

                movimiento.Parameters.AddWithValue(
                    "@Tipo",
                    "Salida");

                movimiento.Parameters.AddWithValue(
                    "@Cantidad",
                    detalle.Cantidad);

                movimiento.Parameters.AddWithValue(
                    "@StockAnterior",
                    stockActual);

                movimiento.Parameters.AddWithValue(
                    "@StockNuevo",
                    stockNuevo);

                movimiento.Parameters.AddWithValue(
                    "@Motivo",
                    "Venta");

                movimiento.Parameters.AddWithValue(
                    "@Referencia",
                    venta.Folio);

                movimiento.Parameters.AddWithValue(
                    "@CostoUnitario",
                    costoUnitario);

                movimiento.Parameters.AddWithValue(
                    "@Fecha",
                    fechaActual);

                movimiento.ExecuteNonQuery();
            }

            // Only a sale attached to a register changes a session's totals.
            if (venta.SesionCajaId > 0)
            {
                RecalcularSesionCaja(
                    conexion,
                    transaccion,
                    venta.SesionCajaId);
            }

            // The header, lines, stock changes, ledger rows and session totals commit together.
            transaccion.Commit();

            return venta.Id;
        }
        catch
        {
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lists sales newest first. Administrador and Encargado see all of them; any other role sees
    /// only sales whose UsuarioId is their own, so sales with a NULL UsuarioId never appear for
    /// them.
    /// </summary>
    public static List<VentaRegistro> ObtenerVentas()
    {
        Inicializar();

        if (!SesionUsuarioService.HaySesionActiva)
            throw new InvalidOperationException("Debes iniciar sesión para consultar las ventas.");
        // The role checks come from SesionUsuarioService; only these two roles bypass the per-user
        // filter.
        bool verTodas = SesionUsuarioService.EsAdministrador() || SesionUsuarioService.EsEncargado();
        long usuarioSesion = SesionUsuarioService.UsuarioId;
        if (!verTodas && usuarioSesion <= 0)
            throw new InvalidOperationException("No se pudo identificar al usuario actual.");

        List<VentaRegistro> lista = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
        SELECT
            Id,
            Folio,
            Fecha,
            Cliente,
            MetodoPago,
            Total,
            ImporteRecibido,
            UsuarioId,
            SesionCajaId,
            FechaCreacion
        FROM Ventas
        WHERE (@PuedeVerTodas = 1 OR UsuarioId = @UsuarioId)
        ORDER BY Id DESC;
    ";

        using SqliteCommand comando =
            new(sql, conexion);
        // @PuedeVerTodas = 1 makes the WHERE true for every row, so @UsuarioId only matters when
        // it is 0.
        comando.Parameters.AddWithValue("@PuedeVerTodas", verTodas ? 1 : 0);
        comando.Parameters.AddWithValue("@UsuarioId", usuarioSesion);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            VentaRegistro venta =
                new()
                {
                    Id = Convert.ToInt64(
                        reader["Id"]),

                    Folio =
                        reader["Folio"]?.ToString() ?? "",

                    Fecha =
                        reader["Fecha"]?.ToString() ?? "",

                    Cliente =
                        reader["Cliente"]?.ToString() ?? "",

                    MetodoPago =
                        reader["MetodoPago"]?.ToString() ?? "",

                    Total = Convert.ToDecimal(
                        reader["Total"],
                        CultureInfo.InvariantCulture),

                    ImporteRecibido =
                        Convert.ToDecimal(
                            reader["ImporteRecibido"],
                            CultureInfo.InvariantCulture),

                    UsuarioId =
                        reader["UsuarioId"] == DBNull.Value
                            ? 0
                            : Convert.ToInt64(
                                reader["UsuarioId"]),

                    SesionCajaId =
                        reader["SesionCajaId"] == DBNull.Value
                            ? 0
                            : Convert.ToInt64(
                                reader["SesionCajaId"]),

                    FechaCreacion =
                        reader["FechaCreacion"]?.ToString() ?? ""
                };

            lista.Add(venta);
        }

        return lista;
    }
    /// <summary>
    /// Sales in the whole days from desde to hasta inclusive: the lower bound is desde at 00:00 and
    /// the upper bound is the day after hasta at 00:00, exclusive. With desde = hasta that covers
    /// exactly one day. A null or non-positive usuarioId means all users.
    /// </summary>
    public static List<ReporteVentaRegistro>
    ObtenerVentasReporte(
        DateTime desde,
        DateTime hasta,
        long? usuarioId = null)
    {
        Inicializar();

        // Only the date parts are compared, so the same day at different times passes.
        if (desde.Date > hasta.Date)
        {
            throw new ArgumentException(
                "La fecha inicial no puede ser posterior a la fecha final.");
        }

        List<ReporteVentaRegistro> ventas = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        // SQLite's datetime() parses the stored text, and a Fecha it cannot parse, such as the
        // empty default added by the migration, gives NULL and drops out of the range.
        const string sql = @"
                SELECT
                    V.Id,
                    V.Folio,
                    V.Fecha,
                    V.Cliente,
                    V.MetodoPago,
                    V.Total,
                    V.UsuarioId,
                    V.SesionCajaId,
                    COALESCE(U.Nombre, '') AS NombreUsuario
                FROM Ventas V
                LEFT JOIN Usuarios U
                    ON U.Id = V.UsuarioId
                WHERE datetime(V.Fecha) >= datetime(@Desde)
                  AND datetime(V.Fecha) < datetime(@HastaExclusivo)
                  AND (@UsuarioId IS NULL OR V.UsuarioId = @UsuarioId)
                ORDER BY datetime(V.Fecha) DESC, V.Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Desde",
            desde.Date.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@HastaExclusivo",
            hasta.Date
                .AddDays(1)
                .ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture));

        // NULL makes the "@UsuarioId IS NULL" branch true, disabling the user filter.
        comando.Parameters.AddWithValue(
            "@UsuarioId",
            usuarioId.HasValue && usuarioId.Value > 0
                ? usuarioId.Value
                : DBNull.Value);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            ventas.Add(
                new ReporteVentaRegistro
                {
                    Id = Convert.ToInt64(
                        reader["Id"]),

                    Folio =
                        reader["Folio"]?.ToString() ?? "",

                    Fecha =
                        reader["Fecha"]?.ToString() ?? "",

                    Cliente =
                        reader["Cliente"]?.ToString() ?? "",

                    MetodoPago =
                        reader["MetodoPago"]?.ToString() ?? "",

                    Total = Convert.ToDecimal(
                        reader["Total"],
                        CultureInfo.InvariantCulture),

                    UsuarioId =
                        reader["UsuarioId"] == DBNull.Value
                            ? 0
                            : Convert.ToInt64(
                                reader["UsuarioId"]),

                    SesionCajaId =
                        reader["SesionCajaId"] == DBNull.Value
                            ? 0
                            : Convert.ToInt64(
                                reader["SesionCajaId"]),

                    NombreUsuario =
                        reader["NombreUsuario"]?.ToString() ?? ""
                });
        }

        return ventas;
    }

    /// <summary>
    /// Sessions whose opening falls in the inclusive day range, optionally only those opened by one
    /// user. A session opened before the range but closed inside it is not included.
    /// </summary>
    public static List<SesionCajaRegistro>
    ObtenerSesionesCajaReporte(
        DateTime desde,
        DateTime hasta,
        long? usuarioId = null)
    {
        Inicializar();

        if (desde.Date > hasta.Date)
        {
            throw new ArgumentException(
                "La fecha inicial no puede ser posterior a la fecha final.");
        }

        List<SesionCajaRegistro> sesiones = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    S.Id,
                    S.UsuarioAperturaId,
                    S.UsuarioCierreId,
                    S.FechaApertura,
                    S.FechaCierre,
                    S.FondoInicial,
                    S.VentasEfectivo,
                    S.Entradas,
                    S.Salidas,
                    S.EfectivoEsperado,
                    S.EfectivoContado,
                    S.Diferencia,
                    S.Estado,
                    S.Notas,
                    COALESCE(U.Nombre, '') AS NombreUsuarioApertura
                FROM SesionesCaja S
                LEFT JOIN Usuarios U
                    ON U.Id = S.UsuarioAperturaId
                WHERE datetime(S.FechaApertura) >= datetime(@Desde)
                  AND datetime(S.FechaApertura) < datetime(@HastaExclusivo)
                  AND (@UsuarioId IS NULL OR S.UsuarioAperturaId = @UsuarioId)
                ORDER BY datetime(S.FechaApertura) DESC, S.Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Desde",
            desde.Date.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@HastaExclusivo",
            hasta.Date
                .AddDays(1)
                .ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@UsuarioId",
            usuarioId.HasValue && usuarioId.Value > 0
                ? usuarioId.Value
                : DBNull.Value);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            sesiones.Add(
                CrearSesionCajaDesdeReader(reader));
        }

        return sesiones;
    }

    /// <summary>
    /// Register movements whose own date falls in the inclusive day range, optionally only those
    /// recorded by one user, newest first.
    /// </summary>
    public static List<MovimientoCajaRegistro>
    ObtenerMovimientosCajaReporte(
        DateTime desde,
        DateTime hasta,
        long? usuarioId = null)
    {
        Inicializar();

        if (desde.Date > hasta.Date)
        {
            throw new ArgumentException(
                "La fecha inicial no puede ser posterior a la fecha final.");
        }

        List<MovimientoCajaRegistro> movimientos =
            new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        const string sql = @"
                SELECT
                    M.Id,
                    M.SesionCajaId,
                    M.UsuarioId,
                    M.Tipo,
                    M.Concepto,
                    M.Monto,
                    M.Fecha,
                    M.Notas,
                    COALESCE(U.Nombre, '') AS NombreUsuario
                FROM MovimientosCaja M
                LEFT JOIN Usuarios U
                    ON U.Id = M.UsuarioId
                WHERE datetime(M.Fecha) >= datetime(@Desde)
                  AND datetime(M.Fecha) < datetime(@HastaExclusivo)
                  AND (@UsuarioId IS NULL OR M.UsuarioId = @UsuarioId)
                ORDER BY datetime(M.Fecha) DESC, M.Id DESC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Desde",
            desde.Date.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@HastaExclusivo",
            hasta.Date
                .AddDays(1)
                .ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@UsuarioId",
            usuarioId.HasValue && usuarioId.Value > 0
                ? usuarioId.Value
                : DBNull.Value);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            movimientos.Add(
                new MovimientoCajaRegistro
                {
                    Id = Convert.ToInt64(
                        reader["Id"]),

                    SesionCajaId = Convert.ToInt64(
                        reader["SesionCajaId"]),

                    UsuarioId = Convert.ToInt64(
                        reader["UsuarioId"]),

                    Tipo =
                        reader["Tipo"]?.ToString() ?? "",

                    Concepto =
                        reader["Concepto"]?.ToString() ?? "",

                    Monto = Convert.ToDecimal(
                        reader["Monto"],
                        CultureInfo.InvariantCulture),

                    Fecha =
                        reader["Fecha"]?.ToString() ?? "",

                    Notas =
                        reader["Notas"]?.ToString() ?? "",

                    NombreUsuario =
                        reader["NombreUsuario"]?.ToString() ?? ""
                });
        }

        return movimientos;
    }

    /// <summary>
    /// One summary row per user for sales in the inclusive day range: the number of sales, the
    /// total, and the total split into cash, transfer, card and any other method. Rows are ordered
    /// by total sold, highest first, then by name.
    /// </summary>
    public static List<ReporteEmpleadoRegistro>
        ObtenerResumenEmpleadosReporte(
            DateTime desde,
            DateTime hasta,
            long? usuarioId = null)
    {
        Inicializar();

        if (desde.Date > hasta.Date)
        {
            throw new ArgumentException(
                "La fecha inicial no puede ser posterior a la fecha final.");
        }

        List<ReporteEmpleadoRegistro>
            resumenes = new();

        using SqliteConnection conexion =
            new(ConnectionString);

        conexion.Open();

        // The NOT IN branch catches any method outside the three named ones, so the four method
        // columns always add up to TotalVendido.
        const string sql = @"
                SELECT
                    V.UsuarioId,
                    COALESCE(U.Nombre, '') AS NombreUsuario,
                    COUNT(V.Id) AS NumeroVentas,
                    COALESCE(SUM(V.Total), 0) AS TotalVendido,
                    COALESCE(SUM(CASE
                        WHEN V.MetodoPago = 'Efectivo' COLLATE NOCASE
                        THEN V.Total ELSE 0 END), 0) AS Efectivo,
                    COALESCE(SUM(CASE
                        WHEN V.MetodoPago = 'Transferencia' COLLATE NOCASE
                        THEN V.Total ELSE 0 END), 0) AS Transferencias,
                    COALESCE(SUM(CASE
                        WHEN V.MetodoPago = 'Tarjeta' COLLATE NOCASE
                        THEN V.Total ELSE 0 END), 0) AS Tarjeta,
                    COALESCE(SUM(CASE
                        WHEN V.MetodoPago COLLATE NOCASE NOT IN
                            ('Efectivo', 'Transferencia', 'Tarjeta')
                        THEN V.Total ELSE 0 END), 0) AS Otros
                FROM Ventas V
                LEFT JOIN Usuarios U
                    ON U.Id = V.UsuarioId
                WHERE datetime(V.Fecha) >= datetime(@Desde)
                  AND datetime(V.Fecha) < datetime(@HastaExclusivo)
                  AND (@UsuarioId IS NULL OR V.UsuarioId = @UsuarioId)
                GROUP BY V.UsuarioId, U.Nombre
                ORDER BY TotalVendido DESC,
                         NombreUsuario COLLATE NOCASE ASC;
            ";

        using SqliteCommand comando =
            new(sql, conexion);

        comando.Parameters.AddWithValue(
            "@Desde",
            desde.Date.ToString(
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@HastaExclusivo",
            hasta.Date
                .AddDays(1)
                .ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture));

        comando.Parameters.AddWithValue(
            "@UsuarioId",
            usuarioId.HasValue && usuarioId.Value > 0
                ? usuarioId.Value
                : DBNull.Value);

        using SqliteDataReader reader =
            comando.ExecuteReader();

        while (reader.Read())
        {
            resumenes.Add(
                new ReporteEmpleadoRegistro
                {
                    UsuarioId = reader["UsuarioId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["UsuarioId"]),
                    NombreUsuario = reader["NombreUsuario"]?.ToString() ?? "",
                    NumeroVentas = Convert.ToInt32(reader["NumeroVentas"]),
                    TotalVendido = Convert.ToDecimal(reader["TotalVendido"], CultureInfo.InvariantCulture),
                    Efectivo = Convert.ToDecimal(reader["Efectivo"], CultureInfo.InvariantCulture),
                    Transferencias = Convert.ToDecimal(reader["Transferencias"], CultureInfo.InvariantCulture),
                    Tarjeta = Convert.ToDecimal(reader["Tarjeta"], CultureInfo.InvariantCulture),
                    Otros = Convert.ToDecimal(reader["Otros"], CultureInfo.InvariantCulture)
                });
        }

        return resumenes;
    }

    /// <summary>
    /// Tipo is free text supplied by the caller, and the table has no foreign key to Reparaciones.
    /// </summary>
    private static void CrearTablaEvidenciasReparaciones(SqliteConnection conexion)
    {
        // Keyed by folio, not by repair id: intake photos are stored before the repair exists.
        const string sql = @"
                CREATE TABLE IF NOT EXISTS EvidenciasReparaciones
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Folio TEXT NOT NULL,
                    Tipo TEXT NOT NULL,
                    RutaArchivo TEXT NOT NULL,
                    FechaRegistro TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS IX_EvidenciasReparaciones_Folio
                    ON EvidenciasReparaciones(Folio);";

        using var comando = new SqliteCommand(sql, conexion);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies the picked image into the Evidencias folder beside calbevio.db and records the copy
    /// under the folio and type.
    /// </summary>
    public static void GuardarEvidenciaReparacion(string folio, string tipo, string rutaImagen)
    {
        // The copied file's extension is taken from the source path.
        Inicializar();

        string carpetaEvidencias = Path.Combine(CarpetaDatos, "Evidencias");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(carpetaEvidencias);

        // A new name per copy, so photos of the same folio and type never overwrite each other.
        string rutaArchivo = Path.Combine(carpetaEvidencias,
            folio + "_" + tipo + "_" + Guid.NewGuid().ToString("N") + Path.GetExtension(rutaImagen));
        // File.Copy without overwrite throws if the target exists, which the GUID in the name
        // makes practically impossible. The copy happens before the database insert.
        File.Copy(rutaImagen, rutaArchivo);

        using var conexion = new SqliteConnection(ConnectionString);
        conexion.Open();
        using var comando = new SqliteCommand(@"
                INSERT INTO EvidenciasReparaciones (Folio, Tipo, RutaArchivo, FechaRegistro)
                VALUES (@Folio, @Tipo, @RutaArchivo, @FechaRegistro);", conexion);
        comando.Parameters.AddWithValue("@Folio", folio);
        comando.Parameters.AddWithValue("@Tipo", tipo);
        comando.Parameters.AddWithValue("@RutaArchivo", rutaArchivo);
        comando.Parameters.AddWithValue("@FechaRegistro", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // The stored path is absolute, pointing inside the Evidencias folder.
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Evidence rows for one folio in the order they were saved; a null folio is searched as an
    /// empty string, and the stored paths are returned without checking that the files exist.
    /// </summary>
    public static List<EvidenciaReparacionRegistro> ObtenerEvidenciasPorReparacion(string folio)
    {
        Inicializar();

        List<EvidenciaReparacionRegistro> evidencias = new();
        using var conexion = new SqliteConnection(ConnectionString);
        conexion.Open();
        using var comando = new SqliteCommand(@"
                SELECT Id, Folio, Tipo, RutaArchivo, FechaRegistro
                FROM EvidenciasReparaciones
                WHERE Folio = @Folio
                ORDER BY Id;", conexion);
        comando.Parameters.AddWithValue("@Folio", folio ?? "");
        using var reader = comando.ExecuteReader();
        while (reader.Read())
        {
            evidencias.Add(new EvidenciaReparacionRegistro
            {
                Id = ObtenerLong(reader, 0),
                Folio = ObtenerTexto(reader, 1),
                Tipo = ObtenerTexto(reader, 2),
                RutaArchivo = ObtenerTexto(reader, 3),
                FechaRegistro = ObtenerTexto(reader, 4)
            });
        }
        return evidencias;
    }
}
