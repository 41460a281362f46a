/*
 * Lists the loaded BepInEx plugins together with the DLLs in the patcher folder and compares them
 * against the allow-list from ModSetPolicy. It exposes the display names of entries that are not
 * allowed and a fingerprint of the third-party GUIDs. Both public properties call Refresh first.
 * Refresh rebuilds only when the Chainloader plugin count differs from the count it last built
 * for, and it writes a sorted report to the log each time it rebuilds. Names merges the
 * Chainloader entries and the patcher files into one case-insensitive dictionary of key to display
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Mods;

namespace InvasionMod.Infrastructure.Mods
{
    /// <summary>
    /// Lee los plugins cargados por BepInEx (y los patchers) y los contrasta contra la lista de
    /// permitidos: da la lista de los que sobran y una huella de los de terceros.
    /// </summary>
    internal sealed class BepInExModSet : IModSet
    {
        /// <summary>
        /// The prefix keeps patcher entries apart from Chainloader GUIDs inside the same
        /// dictionary. For example, the file Foo.dll becomes the key "patcher:Foo".
        /// </summary>
        private const string PatcherPrefix = "patcher:";

        private readonly IModLogger _log;

        /// <summary>
        /// Null until the first Refresh has run.
        /// </summary>
        private string _fingerprint;

        private readonly HashSet<string> _allowed = ModSetPolicy.BuildAllowed();
        /// <summary>
        /// -1 never equals a real count, so the first Refresh always builds, even when zero plugins
        /// are loaded.
        /// </summary>
        private int _builtCount = -1;
        /// <summary>
        /// Empty until the first Refresh has run.
        /// </summary>
        private IReadOnlyList<string> _foreignNames = new string[0];

        public BepInExModSet(IModLogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Huella del set de plugins de TERCEROS que quedo cargado.
        /// <para>Se cachea y solo se recalcula si cambia el numero de plugins cargados.</para>
        /// </summary>
        public string Fingerprint
        {
            get
            {
                Refresh();
                return _fingerprint;
            }
        }

        /// <summary>Plugins cargados que no estan en la lista de permitidos.</summary>
        public IReadOnlyList<string> ForeignNames
        {
            get
            {
                Refresh();
                return _foreignNames;
            }
        }

        /// <summary>
        /// Recalcula la lista de sobrantes y la huella cuando cambia el numero de plugins
        /// cargados, y deja el resultado en el log.
        /// </summary>
        private void Refresh()
        {
            int count = Chainloader.PluginInfos.Count;
            // Only the Chainloader count is compared. The patcher folder is re-read only when that
            // count changes.
            if (count == _builtCount)
            {
                return;
            }

            _builtCount = count;
            IReadOnlyDictionary<string, string> names = Names();
            // Only the Value of each returned pair is kept, which is the display name from Names.
            List<KeyValuePair<string, string>> foreign = ModSetPolicy.FindForeign(names, _allowed);
            List<string> foreignNames = new List<string>(foreign.Count);
            for (int i = 0; i < foreign.Count; i++)
            {
                foreignNames.Add(foreign[i].Value);
            }

            _foreignNames = foreignNames;
            // Both _foreignNames and _fingerprint must be assigned before ReportToLog, because the
            // report reads both fields.
            _fingerprint = ModSetPolicy.ComputeFingerprint(ModSetPolicy.ThirdPartyGuids(names, _allowed));
            ReportToLog(names);
        }

        private void ReportToLog(IReadOnlyDictionary<string, string> names)
        {
            StringBuilder report = new StringBuilder();
            // The allowed count is derived by subtraction. For example, 12 entries with 3 foreign
            // ones are reported as 9 allowed and 3 extra.
            report.AppendLine("[InvasionMod] Set de plugins: " + (names.Count - _foreignNames.Count) +
                         " permitidos, " + _foreignNames.Count + " de mas, huella " + _fingerprint);

            List<KeyValuePair<string, string>> sorted = new List<KeyValuePair<string, string>>(names);
            // Sorting by key with ordinal comparison gives the same line order on every run,
            // whatever order the dictionary enumerates in.
            sorted.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.Ordinal));
            foreach (KeyValuePair<string, string> plugin in sorted)
            {
                // Each line is tagged by direct membership in _allowed. This tag is computed
                // separately from FindForeign.
                string tag = _allowed.Contains(plugin.Key) ? "permitido" : "de mas";
                // PadRight(10) aligns the key column. "permitido" has 9 characters and gets one
                // trailing space, and "de mas" gets four.
                report.AppendLine("    " + tag.PadRight(10) + plugin.Key + "  " + plugin.Value);
            }

            // If any plugin is foreign, the whole report is logged as a warning; otherwise it is
            // logged as info. TrimEnd drops the final newline left by AppendLine.
            if (_foreignNames.Count > 0)
            {
                _log.Warning(report.ToString().TrimEnd());
                return;
            }

            _log.Info(report.ToString().TrimEnd());
        }

        private IReadOnlyDictionary<string, string> Names()
        {
            // The comparer is case-insensitive, so keys that differ only in case collapse into one
            // entry, and the later write wins.
            Dictionary<string, string> all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
            {
                // The display name is null when a PluginInfo or its Metadata is missing.
                all[pair.Key] = pair.Value?.Metadata?.Name;
            }

            // Los patchers no pasan por Chainloader: sin esto un ajuste escondido como patcher
            // quedaria fuera de la huella.
            foreach (string file in Patchers())
            {
                // For example, ".../patchers/Sub/Foo.dll" becomes the key "patcher:Foo" with the
                // value "Foo (patcher)". Two DLLs with the same file name in different subfolders
                // share one entry.
                string name = Path.GetFileNameWithoutExtension(file);
                all[PatcherPrefix + name] = name + " (patcher)";
            }

            return all;
        }

        /// <summary>
        /// DLL de la carpeta de patchers de BepInEx, incluidas las subcarpetas; ninguno si la
        /// carpeta no existe o no se puede leer.
        /// </summary>
        private IEnumerable<string> Patchers()
        {
            // Any IO or path error produces an empty list and a warning, so Refresh still
            // completes.
            try
            {
                string path = Paths.PatcherPluginPath;
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    return new string[0];
                }

                return Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories);
            }
            catch (Exception e)
            {
                _log.Warning($"No se pudo leer la carpeta de patchers: {e.Message}");
                return new string[0];
            }
        }
    }
}
