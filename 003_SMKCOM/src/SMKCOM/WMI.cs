using System;
using System.IO;
using System.Linq;

namespace SMKCOM
{
    /// <summary>
    /// Datos del hardware del equipo, con las llamadas multiplataforma de .NET.
    /// </summary>
    public class WMI
    {
        public string hwid;

        /// <summary>
        /// Carga el identificador del equipo (su nombre de máquina).
        /// </summary>
        public void Load()
        {
            hwid = Environment.MachineName;
        }

        /// <summary>
        /// "13 N": GB libres del disco del programa + "|esMenor" o "|esMayor" frente a N GB.
        /// "installedRAM": memoria instalada en bytes.
        /// "sharedFolder": crea la carpeta C:\Telemetry y devuelve su ruta.
        /// </summary>
        public string getHardwareElement(string element)
        {
            string[] parts = element.Split(' ');
            switch (parts[0])
            {
                case "13":
                    string dir = AppContext.BaseDirectory;
                    // Of the drives whose name prefixes the program folder, the longest wins, so a
                    // nested mount beats its root. With no match, Last throws.
                    DriveInfo drive = DriveInfo.GetDrives().Where(d => dir.StartsWith(d.Name)).OrderBy(d => d.Name.Length).Last();
                    // Integer division floors, so 2,000,000,000 bytes free gives 1.
                    long freeGB = drive.AvailableFreeSpace / 1024 / 1024 / 1024;
                    // Free space equal to N counts as esMayor. A missing N throws.
                    return freeGB + "|" + (freeGB < Int64.Parse(parts[1]) ? "esMenor" : "esMayor");
                case "installedRAM":
                    return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes.ToString();
                case "sharedFolder":
                    // This returns the existing folder if there is one. Off Windows the backslash
                    // is no separator, so this is a folder literally named C:\Telemetry in the
                    // working directory.
                    return Directory.CreateDirectory(@"C:\Telemetry").FullName;
                default:
                    return "";
            }
        }
    }
}
