using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace Agent
{
    internal static class GameValidator
    {
        // TALLAREL-generated clients always set this as WindowText on the main ASGameWindow.
        public const string TallarelTitlePrefix = "TALLAREL - Powered by IGCN";
        
        // Archivo usado para validar que la carpeta es un cliente TALLAREL válido
        private const string ValidationFilePath = "Data\\Item\\orb_mastery.bmd";
        /// <summary>
        /// The token is matched as its ASCII bytes anywhere in the file, so its position does not
        /// matter; a client file qualifies only if it carries this exact byte sequence.
        /// </summary>
        private const string ValidationToken = "TALLAREL_9F4A2B1C8E3D";

        public static bool ValidateGameFolder(string folderPath)
        {
            try
            {
                var targetFile = Path.Combine(folderPath, ValidationFilePath);
                
                if (!File.Exists(targetFile))
                    return false;

                // The whole file is read into memory. A null folderPath or any read failure lands
                // in the catch and yields false rather than an exception.
                var bytes = File.ReadAllBytes(targetFile);
                var tokenBytes = Encoding.ASCII.GetBytes(ValidationToken);
                
                return ContainsSequence(bytes, tokenBytes);
            }
            catch
            {
                return false;
            }
        }

        // Algoritmo de búsqueda de secuencia directa sin dependencias de librerías externas
        private static bool ContainsSequence(byte[] source, byte[] pattern)
        {
            // An empty pattern would trivially match at offset 0, so it is rejected; a file
            // shorter than the token can never contain it.
            if (pattern.Length == 0 || source.Length < pattern.Length) return false;
            
            // Stopping at source.Length - pattern.Length keeps i + j inside source. For a 10-byte
            // file and a 3-byte pattern, i runs 0..7.
            for (int i = 0; i <= source.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (source[i + j] != pattern[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return true;
            }
            return false;
        }

        /// <summary>
        /// Validates that a running process is a TALLAREL client:
        /// 1. Its executable lives exactly at <paramref name="expectedExePath"/>.
        /// 2. Its main window title starts with <see cref="TallarelTitlePrefix"/>, which is set
        ///    on main game window only.
        /// Both conditions must hold. Pass empty string for
        /// <paramref name="expectedExePath"/> to match any TALLAREL client regardless of its location.
        /// </summary>
        public static bool IsTallarelProcess(Process proc, string expectedExePath, string windowTitle)
        {
            // --- Path check ---
            if (!string.IsNullOrEmpty(expectedExePath))
            {
                try
                {
                    // MainModule throws when the process cannot be inspected (access denied,
                    // process already exited), which the catch below treats as a mismatch.
                    var procPath = proc.MainModule?.FileName;
                    if (string.IsNullOrEmpty(procPath)) return false;
                    // Plain case-insensitive string equality with no path normalization, so a
                    // relative or differently formed path for the same file does not match.
                    if (!procPath.Equals(expectedExePath, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch
                {
                    // Access denied — cannot verify path, reject
                    return false;
                }
            }

            // --- Title check ---
            return windowTitle.StartsWith(TallarelTitlePrefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
