/*
 * Builds absolute paths to files and folders inside a web UI install folder, all from one shared
 * static base path. Callers must set SDBasePath first. While it is null or empty, every getter
 * returns null; otherwise each one joins the base with fixed relative segments through
 * Path.Combine.
 */
using System.IO;

namespace GalneTix.Utils
{
    internal class SDwebuiGlobalPath
    {
        /// <summary>
        /// Shared process-wide by all getters; nothing checks that the folder or the target files
        /// exist.
        /// </summary>
        private static string _sdBasePath;
        public static string SDBasePath
        {
            get => _sdBasePath;
            set => _sdBasePath = value;
        }

        public static string GetControlNetVersionPath()
        {
            if (string.IsNullOrEmpty(_sdBasePath))
            {
                return null;
            }
            // For example, base "C:\sd" gives
            // "C:\sd\extensions\sd-webui-controlnet\scripts\controlnet_version.py".
            return Path.Combine(_sdBasePath, "extensions", "sd-webui-controlnet", "scripts", "controlnet_version.py");
        }

        public static string GetControlNetHookPath()
        {
            if (string.IsNullOrEmpty(_sdBasePath))
            {
                return null;
            }
            return Path.Combine(_sdBasePath, "extensions", "sd-webui-controlnet", "scripts", "hook.py");
        }

        public static string GetControlNetAnnotatorPath()
        {
            if (string.IsNullOrEmpty(_sdBasePath))
            {
                return null;
            }
            // Returns a directory path, not a file path like the other getters.
            return Path.Combine(_sdBasePath, "extensions", "sd-webui-controlnet", "annotator");
        }

        public static string GetStylesPath()
        {
            if (string.IsNullOrEmpty(_sdBasePath))
            {
                return null;
            }
            return Path.Combine(_sdBasePath, "styles.csv");
        }
    }

}
