/*
 * Persists stashed items to one binary file per Valheim profile, under the BepInEx config folder.
 * Load parses the whole file on every call and sets _unreadable when an existing file cannot be
 * decoded. Append reloads the file, refuses to write if that flag is set, and then rewrites the
 * full list; Replace overwrites the file and Clear deletes it. The format is a ZPackage holding a
 * version, a count, and eight fields per item in a fixed order, so Write and Load must change
 * together. FilePath caches the path in static fields shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Stash;

namespace InvasionMod.Infrastructure.Persistence
{
    /// <summary>
    /// Inventario apartado en un archivo, uno por perfil de Valheim.
    ///
    /// <para>Vive aparte a proposito: si los items se lo quedara el inventario del personaje,
    /// cualquier bug del mod seria perderlos. Aqui quedan hasta entregarse o descartarse.</para>
    ///
    /// <para><b>Un archivo por perfil.</b> El nombre del archivo sale del perfil actual
    /// (<c>Game.m_profileFilename</c>) y se guarda en la carpeta de configuracion del mod.</para>
    /// </summary>
    internal sealed class FileStash : IStash
    {
        /// <summary>
        /// Load accepts only files whose first int equals this value.
        /// </summary>
        private const int FormatVersion = 1;

        private readonly IModLogger _log;
        // Set by Load when the file is there but cannot be read: Append must not write over it.
        private bool _unreadable;
        /// <summary>
        /// These fields are static, so the cache is shared by every FileStash instance.
        /// </summary>
        private static string _cachedPath;
        private static string _cachedForProfile;

        public FileStash(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public string Location => FilePath;

        /// <summary>
        /// Reads and parses the file on every access, and resets or sets _unreadable as a side
        /// effect.
        /// </summary>
        public int Count => Load().Count;

        /// <summary>
        /// Ruta del archivo en el perfil actual.
        /// <para>Se puede llamar muchas veces por frame, asi que se cachea por el nombre del
        /// archivo del perfil, que es lo que cambia al cambiar de personaje.</para>
        /// </summary>
        public static string FilePath
        {
            get
            {
                // A null profile is treated as an empty string and is still cached under that key.
                string profile = Game.m_profileFilename ?? string.Empty;
                if (_cachedPath != null && string.Equals(_cachedForProfile, profile, StringComparison.Ordinal))
                {
                    return _cachedPath;
                }

                _cachedForProfile = profile;
                // For example, the profile file "abc.ext" maps to
                // ConfigPath/InvasionMod/abc.stash.
                _cachedPath = Path.Combine(Paths.ConfigPath, "InvasionMod", ProfileKey() + ".stash");
                return _cachedPath;
            }
        }

        /// <summary>Nombre del perfil sin caracteres invalidos para el sistema de archivos.</summary>
        private static string ProfileKey()
        {
            string raw = Game.m_profileFilename;
            if (string.IsNullOrEmpty(raw))
            {
                // Both empty cases fall back to the same default name, so profiles without a file
                // name share one stash.
                return "perfil-default";
            }

            // The extension is dropped, and each invalid character is replaced by '_' one for one.
            string name = Path.GetFileNameWithoutExtension(raw);
            if (string.IsNullOrEmpty(name))
            {
                return "perfil-default";
            }

            HashSet<char> invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            StringBuilder safe = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                safe.Append(invalid.Contains(c) ? '_' : c);
            }

            return safe.ToString();
        }

        public bool Append(IReadOnlyList<StashedItem> items)
        {
            if (items == null || items.Count == 0)
            {
                // A null or empty append counts as success and never touches the file.
                return true;
            }

            try
            {
                // Load has to run before the flag check, because Load is what sets _unreadable for
                // the current file.
                List<StashedItem> all = new List<StashedItem>(Load());
                if (_unreadable)
                {
                    // Returning false leaves the existing unreadable file unchanged.
                    return false;
                }
                for (int i = 0; i < items.Count; i++)
                {
                    all.Add(items[i]);
                }

                // The whole list, old items plus new ones, is rewritten rather than appended in
                // place.
                return Write(all);
            }
            catch (Exception e)
            {
                _log.Error($"Stash: no se pudo escribir {FilePath}. Los items NO se quitan del inventario. {e}");
                return false;
            }
        }

        public bool Replace(IReadOnlyList<StashedItem> items)
        {
            if (items == null || items.Count == 0)
            {
                // An empty replacement deletes the file. A failed delete is only logged inside
                // Clear, and true is still returned.
                Clear();
                return true;
            }

            try
            {
                // Replace does not consult _unreadable, so it overwrites the file whatever its
                // state.
                return Write(items);
            }
            catch (Exception e)
            {
                _log.Error($"Stash: no se pudo reescribir {FilePath}, se deja el archivo anterior como estaba. {e}");
                return false;
            }
        }

        private static bool Write(IReadOnlyList<StashedItem> items)
        {
            string path = FilePath;
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // Creates the config subfolder on first use; this does nothing if it already
                // exists.
                Directory.CreateDirectory(dir);
            }

            // Field order per item must match Load. A null CrafterName is written as an empty
            // string, so it loads back as "" rather than null.
            ZPackage package = new ZPackage();
            package.Write(FormatVersion);
            package.Write(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                StashedItem item = items[i];
                package.Write(item.Name);
                package.Write(item.Stack);
                package.Write(item.Durability);
                package.Write(item.Quality);
                package.Write(item.Variant);
                package.Write(item.WorldLevel);
                package.Write(item.CrafterId);
                package.Write(item.CrafterName ?? string.Empty);
            }

            // The whole file is replaced with the new bytes.
            File.WriteAllBytes(path, package.GetArray());
            return true;
        }

        public IReadOnlyList<StashedItem> Load()
        {
            List<StashedItem> items = new List<StashedItem>();
            string path = FilePath;
            // The flag is reset on each load, so it always reflects the most recent read.
            _unreadable = false;
            if (!File.Exists(path))
            {
                // A missing file counts as an empty stash, not as an unreadable one.
                return items;
            }

            try
            {
                ZPackage package = new ZPackage(File.ReadAllBytes(path));
                int version = package.ReadInt();
                if (version != FormatVersion)
                {
                    _log.Warning($"Stash: el archivo de {path} es formato {version} y este mod usa {FormatVersion}. " +
                                 "Los items apartados no se pueden leer; revisa el archivo a mano antes de borrarlo.");
                    _unreadable = true;
                    // An unknown version returns an empty list and sets the flag, so Append will
                    // not overwrite the file.
                    return items;
                }

                int count = package.ReadInt();
                // The stored count drives the reads. Truncated data makes a read throw, which
                // lands in the catch below.
                for (int i = 0; i < count; i++)
                {
                    items.Add(new StashedItem
                    {
                        Name = package.ReadString(),
                        Stack = package.ReadInt(),
                        Durability = package.ReadSingle(),
                        Quality = package.ReadInt(),
                        Variant = package.ReadInt(),
                        WorldLevel = package.ReadInt(),
                        CrafterId = package.ReadLong(),
                        CrafterName = package.ReadString()
                    });
                }
            }
            catch (Exception e)
            {
                _log.Error($"Stash: no se pudo leer {path}, se deja como estaba: {e.Message}");
                _unreadable = true;
                // Partially read items are discarded, so callers never see half a stash.
                items.Clear();
            }

            return items;
        }

        public void Clear()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                // A failed delete is only logged; the file stays in place.
                _log.Error($"Stash: no se pudo borrar {FilePath}: {e.Message}");
            }
        }
    }
}
