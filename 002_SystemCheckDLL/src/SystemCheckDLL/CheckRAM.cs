/*
 * Reads installed RAM through the WMI helper and sets code 11 in the caller's authStruct when it
 * is below 4000 MB. The first '|'-separated field is parsed as a number and divided by 1024 twice
 * to give the MB figure that is logged and compared. Parse and query failures are only logged.
 */
using System;

namespace SystemCheckDLL
{
    public static class CheckRAM
    {
        private static string logLoc = "SystemCheck.CheckRAM";

        private static SMKCOM.LOG log = new SMKCOM.LOG();

        private static SMKCOM.WMI wmi = new SMKCOM.WMI();

        public static void checkFreeRAM(ref authStruct auth)
        {
            try
            {
                log.Info(logLoc, "Comprobando la memoria RAM instalada en el sistema");
                char[] delimeter = new char[] { '|' };

                //Buscar Hardware (WMIC)
                string strWMIC = wmi.getHardwareElement("installedRAM");
                log.Info(logLoc, "Datos recibidos de la comprobación de memoria: " + strWMIC);

                string[] strResultados = strWMIC.Split(delimeter);
                // A non-numeric field throws FormatException here; the catch below handles it, so
                // auth stays unchanged.
                Int64 installedRAM = Convert.ToInt64(strResultados[0]);
                installedRAM = installedRAM / 1024;
                installedRAM = installedRAM / 1024;
                log.Info(logLoc, "Memoria instalada en el sistema: " + installedRAM + " MB");
                // Both divisions truncate: 4194304000 gives 4096000 and then 4000, which passes,
                // while 4194303999 gives 4095999 and then 3999, which fails.
                if (installedRAM < 4000)
                {
                    auth.result = 11;
                    auth.message = "La memoria instalada en el equipo no es suficiente: " + installedRAM + " MB";

                    log.Info(logLoc, "La memoria instalada en el equipo no es suficiente: " + installedRAM + " MB");
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al consultar la memoria RAM instalada en el sistema: " + ex.Message);
            }
        }
    }
}
