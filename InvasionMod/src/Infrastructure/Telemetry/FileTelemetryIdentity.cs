/*
 * Keeps one refresh token in a text file under the BepInEx config folder: Load returns it or null,
 * Save replaces it and Clear deletes it. Each method catches every file error and reports it as a
 * warning. Callers therefore never see an exception, and a failed read looks the same as having no
 * token.
 */
using System;
using System.IO;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Telemetry
{
    /// <summary>Guarda la sesión anónima en BepInEx/config/InvasionMod/telemetry.id.</summary>
    internal sealed class FileTelemetryIdentity : ITelemetryIdentityStore
    {
        private readonly IModLogger _log;

        public FileTelemetryIdentity(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        private static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "InvasionMod", "telemetry.id");

        public string? Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                // Trimming first means a file holding only spaces or newlines counts as no token.
                string token = File.ReadAllText(FilePath).Trim();
                return token.Length == 0 ? null : token;
            }
            catch (Exception ex)
            {
                _log.Warning($"Log remoto: no se pudo leer {FilePath}: {ex.Message}");
                return null;
            }
        }

        public void Save(string refreshToken)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                string temp = FilePath + ".tmp";
                // A null token is written as an empty file, which Load later reads back as null.
                // Writing to a .tmp file first keeps the old token file intact if the write fails.
                File.WriteAllText(temp, refreshToken ?? string.Empty);
                // File.Move throws when the destination exists, so the old file is deleted just
                // before the move.
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }

                File.Move(temp, FilePath);
            }
            catch (Exception ex)
            {
                _log.Warning($"Log remoto: no se pudo guardar {FilePath}: {ex.Message}");
            }
        }

        public void Clear()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                _log.Warning($"Log remoto: no se pudo borrar {FilePath}: {ex.Message}");
            }
        }
    }
}
