/*
 * Checks whether free disk space meets a requested size in whole GB, and writes code 10 plus a
 * message into the caller's authStruct when it falls short. The WMI helper is given id 13 with the
 * size and returns a '|'-separated string: the free GB first, then a verdict. Any failure is only
 * logged, and auth is left as it was.
 */
using System;

namespace SystemCheckDLL
{
    public static class CheckHD
    {
        private static string logLoc = "SystemCheck.CheckHD";

        private static SMKCOM.LOG log = new SMKCOM.LOG();

        private static SMKCOM.WMI wmi = new SMKCOM.WMI();

        public static void getDriveSpace(ref authStruct auth, int tamHD)
        {
            try
            {
                log.Info(logLoc, "Comprobando disponibilidad de disco duro");

                char[] delimeter = new char[] { '|' };

                //Buscar Hardware (WMIC)
                if (tamHD <= 3) //si el espacio en disco es inferior a 4GB, pasamos a por defecto 2GB
                {
                    log.Info(logLoc, "Forzada comprobación a 2GB");
                    // Any value up to 3, including 0 and negatives, becomes 2; a value of 4 or
                    // more passes through unchanged.
                    tamHD = 2;
                }

                string strWMIC = wmi.getHardwareElement("13 " + tamHD);  //Pasamos el id tamHD -> 13, junto con el tamaño exigido por el cliente
                log.Info(logLoc, "Datos recibidos de la comprobación de disco: " + strWMIC);

                string[] strResultados = strWMIC.Split(delimeter);
                log.Info(logLoc, "Espacio libre en disco: " + strResultados[0] + "GB");
                // Index 1 is read without a length check, so a reply with no '|' throws
                // IndexOutOfRangeException; the catch logs it and auth keeps result 0.
                if (strResultados[1] == "esMenor")
                {
                    auth.result = 10;
                    auth.message = "Espacio insuficiente en Disco: " + strResultados[0] + "Gb de espacio libre.";

                    log.Info(logLoc, "Espacio insuficiente en Disco: " + strResultados[0] + "Gb de espacio libre.");
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al consultar el espacio libre en disco: " + ex.Message);
            }
        }
    }
}
