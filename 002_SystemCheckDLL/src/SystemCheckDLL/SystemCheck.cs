/*
 * Runs the disk check and then the RAM check on one shared authStruct and returns it. A result of
 * 0 means both passed, 10 means too little disk space and 11 means too little RAM.
 */
namespace SystemCheckDLL
{
    public class SystemCheck
    {
        
        private string logLoc = "SystemCheck";

        private SMKCOM.LOG log = new SMKCOM.LOG();

        public authStruct Authorize(int productType = 0, int tamHD = -1)
        {
            log.Info(logLoc, "SystemCheckRequest, " + "ProductType: " + productType + " tamHD: " + tamHD);

            var auth = new authStruct();

            //Comprobar espacio disponible en el disco duro (parte entera solamente)
            if (tamHD == -1) //si el espacio en disco no se envía, definimos un valor por defecto
            {
                log.Info(logLoc, "Se asigna un tamaño por defecto de 2GB");
                // Only the exact value -1 triggers this; other negatives go straight to CheckHD,
                // which raises anything up to 3 to 2.
                tamHD = 2;  //2GB
            }

            // A disk failure returns at once, so the RAM check runs only while result is still 0.
            CheckHD.getDriveSpace(ref auth, tamHD);
            if (auth.result > 0)
            {
                log.Error(logLoc, "El simulador no tiene suficiente espacio en disco disponible");
                return auth;
            }

            CheckRAM.checkFreeRAM(ref auth);
            if (auth.result > 0)
            {
                log.Error(logLoc, "El simulador no tiene suficiente memoria RAM instalada");
                return auth;
            }

            return auth;
        }
    }

    public struct authStruct
    {
        /// <summary>
        /// Stays 0 from default initialisation unless a check sets it, so callers treat any value
        /// above 0 as a failure.
        /// </summary>
        public int result;
        public string message;
    }
}
