/*
 * Runs a batch that uploads recording, log and crash files by FTP and repeats until none are left
 * to send. Main loads the settings and the hardware id. Each pass then zips crash folders into
 * ./Temp, turns old CloudServices logs into .csLog files and calls sendFiles for each folder and
 * extension. sendFiles picks the FTP settings by extension and calls sendFTPFile for each file.
 * Skipped or failed sends raise the shared archivosPendientes counter; a pass that ends with it at
 * zero stops the loop, otherwise Main sleeps and repeats. Only the first pass copies files into
 * C:\Telemetry, and only when the software type is not "18".
 */
using Ionic.Zip;
using SMKCOM;
using SMKsocratesCOMDLL;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace GalsaNor
{
    class Program
    {
        /// <summary>
        /// Holds the FTP settings for both destinations and the sentToSocrates flag. It is built
        /// once in Main from the cached software type, so sendFTPFile and sendLocalSessions rely on
        /// Main having set it first.
        /// </summary>
        private static socratesConfig config;
        private static string logLoc = "GalsaNor.Batch";
        private static LOG log = new LOG();
        /// <summary>
        /// Times each whole step. sendFTPFile also resets and reuses it to pace its progress
        /// messages in chunked mode. After a chunked upload, the total that sendFiles logs
        /// therefore covers only the time since that last reset.
        /// </summary>
        private static Stopwatch stopW = new Stopwatch();
        /// <summary>
        /// Times a single file copy or upload inside a step.
        /// </summary>
        private static Stopwatch stopWS = new Stopwatch();
        /// <summary>
        /// sendLocalSessions opens this connection before calling db and closes it afterwards.
        /// </summary>
        private static database database = new database();
        private static localDatabase db = new localDatabase();
        /// <summary>
        /// Loaded once in Main; its hwid prefixes the renamed CloudServices logs and the crash zip
        /// names.
        /// </summary>
        private static WMI wmi = new WMI();
        /// <summary>
        /// Supplies the softwareType and batchInterval settings as strings.
        /// </summary>
        private static csCache cache = new csCache();

        /// <summary>
        /// Counts the files still waiting to go in the current pass. sendFiles adds one for each
        /// locked or failed file, and sendFTPFile adds one for each failed attempt, so the count
        /// can exceed the number of files; Main only tests whether it is above zero.
        /// </summary>
        private static int archivosPendientes = 0;
        static void Main(string[] args)
        {
            // The software type selects the config that is built, and the value "18" skips copying
            // and sending the Temp recordings below.
            string sTypeS = cache.selectElements("softwareType");
            config = new socratesConfig(sTypeS);

            Thread.Sleep(3000);

            wmi.Load();
            
            log.Info(logLoc, "Comenzando proceso de batch [" + sTypeS + "]");
            // Intervals are in milliseconds, so the default 120000 is 120 seconds.
            int intervalo = 120000; // intervalo por defecto
            int repetido = 1;       //Numero de Repeticiones de Ejecución batch
            while (true)
            {
                try
                {
                    // Re-read on every pass so that a changed batchInterval applies to the next
                    // wait. A missing or non-numeric value makes Int32.Parse throw and restores
                    // the default; for example "60000" waits 60 seconds and logs "60 segundos".
                    intervalo = Int32.Parse(cache.selectElements("batchInterval"));
                }
                catch (Exception)
                {
                    intervalo = 120000;
                }
                // Reset so that each pass decides on its own whether another pass is needed.
                archivosPendientes = 0;

                //proceso para la copia de archivos a la carpeta compartida
                if (repetido == 1 && sTypeS != "18")
                {
                    // repetido is 1 only until the first wait, so the shared folder is created,
                    // pruned and refilled once per run. Copying runs before sendFiles because a
                    // successful upload deletes the file from ./Temp.
                    generateSharedFolder();
                    cleanSharedFolder();
                    copyFileSharedFolder();
                    
                }

                //proceso para el manejo de files crashing
                checkCrashFolder();

                //proceso para el envío de archivos de todas las carpetas
                if (sTypeS != "18")
                {
                    // Telemetry and replay files use the "Socrates" settings, and offline sessions
                    // stay on disk. clearSMKRFiles then removes the .smkr and .csv files left in
                    // ./Temp.
                    sendFiles("Telemetry", "smkt");
                    sendFiles("Replay", "smkrz");
                    clearSMKRFiles();
                }
                // Consolidation must come before the CloudServices send, because only .csLog files
                // are sent and this step creates them from .log files idle for over an hour. The
                // launcher cleanup that follows deletes .log files from ../Data/CloudServices,
                // which lies under the parent of the working directory rather than under ./Data.
                consolidateCloudServicesLogs();
                clearCloudServicesLogsLauncher();


                sendFiles("CloudServices", "csLog");
                // The crash zips that checkCrashFolder put into ./Temp earlier in this pass are
                // picked up here.
                sendFiles("CrashFiles", "zip");
                sendFiles("SMKLog", "smklog");

                //verificacion de archivos restantes para enviar
                if (archivosPendientes > 0)
                {
                    // Integer division of the millisecond interval gives whole seconds for the
                    // message.
                    log.Info(logLoc, "El proceso se ejecutará de nuevo en " + intervalo / 1000 + " segundos");
                    repetido = 2;
                    Thread.Sleep(intervalo);
                }
                else
                {
                    log.Info(logLoc, "No hay archivos pendientes de enviar, finalizando proceso...");
                    break;
                }

            }
            log.Info(logLoc, "Terminado proceso de batch");
        }

        /// <summary>
        /// Sends the locally stored sessions through localDatabase using config, and sends them
        /// through the second path as well when config.sentToSocrates is set. Any exception is
        /// logged and swallowed, and the step time is still logged.
        /// </summary>
        public static void sendLocalSessions()
        {
            log.Info(logLoc, "Proceso de envío de sesiones locales iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                database.connectDatabase();
                db.sendSessionsLocal(config);
                if (config.sentToSocrates)
                {
                    db.sendSessionsLocalSocrates(config);
                }
                database.closeDatabase();
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al enviar las sesiones locales: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de envío de sesiones locales terminado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Asks a new WMI instance for the "sharedFolder" hardware element and logs whatever string
        /// comes back; a failure is only logged.
        /// </summary>
        public static void generateSharedFolder()
        {
            log.Info(logLoc, "Proceso de generación de carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                WMI w = new WMI();
                string result = w.getHardwareElement("sharedFolder");
                log.Info(logLoc, "Resultado generación carpeta compartida: " + result);
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al generar la carpeta compartida: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de generación de carpeta compartida finalizado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Método que permite limpiar la carpeta para la copia de los archivos de telemetria.
        /// </summary>
        public static void cleanSharedFolder()
        {
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                string[] fileEntries;
                string directorio = @"C:\Telemetry";
                // A missing C:\Telemetry makes GetFiles throw, and the whole step ends in the
                // catch with only an error logged.
                fileEntries = Directory.GetFiles(directorio);
            
                foreach (string filePath in fileEntries)
                {
                    log.Info(logLoc,"Procesamos el archivo: " + filePath);

                    // Age is judged by last write time against now minus seven days, so a file
                    // written eight days ago is deleted and one written six days ago is kept.
                    if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-7)){
                        File.Delete(filePath);
                        log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 7 días de antigüedad.");
                    }else{
                        log.Info(logLoc, "Fichero " + filePath + " conservado por tener menos de 7 días de antigüedad.");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al limpiar la carpeta compartida: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida terminado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Copies finished recording files from ./Temp into C:\Telemetry, the folder that
        /// cleanSharedFolder prunes.
        /// </summary>
        public static void copyFileSharedFolder()
        {
            log.Info(logLoc, "Proceso de copia de archivos a la carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                string[] fileEntries;
                string directorio = @"./Temp";
                string destDirectory = @"C:\Telemetry";
                fileEntries = Directory.GetFiles(directorio);
                foreach (string filePath in fileEntries)
                {
                    FileInfo file = new FileInfo(filePath);
                    string fileName = file.Name;
                    string ext = file.Extension;
                    bool condition = false;
                    log.Info(logLoc, "Procesamos el archivo: " + filePath);

                    // FileInfo.Extension includes the dot and the comparison is case-sensitive, so
                    // a ".SMKT" file is not copied.
                    if (ext == ".smkrz" || ext == ".smkt"){
                        condition = true;
                    }
                    // A file held open elsewhere is not retried within this run, because Main
                    // copies only on its first pass.
                    if (IsFileLocked(file)){
                        condition = false;
                        log.Info(logLoc, "El archivo está en uso, se omite la copia hasta más adelante");
                    }
                    if (condition){
                        string destFile = Path.Combine(destDirectory, fileName);
                        // .smkt files are stored with a .csv extension, so ./Temp/s1.smkt becomes
                        // C:\Telemetry\s1.csv; .smkrz files keep their name.
                        if (ext == ".smkt"){
                            destFile = Path.ChangeExtension(destFile, ".csv");
                        }
                        // An existing destination is left untouched, so a file copied on an
                        // earlier run is neither overwritten nor made to throw by File.Copy.
                        if (!File.Exists(destFile)){
                            stopWS.Reset();
                            stopWS.Start();
                            File.Copy(filePath, destFile);
                            stopWS.Stop();
                            log.Info(logLoc, "El Archivo " + destFile + " se ha copiado correctamente. Tiempo: " + stopWS.Elapsed);
                        }else{
                            log.Info(logLoc, "El Archivo " + fileName + " ya existe en el directorio de destino, no es necesario copiarlo.");
                        }
                    }
                }
            }catch (Exception e){
                log.Error(logLoc, "Error al copiar archivos a la carpeta compartida: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de copia de archivos a la carpeta compartida terminado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Deletes the files under ../Data/CloudServices whose extension segment is "log"; all
        /// other files there are left alone.
        /// </summary>
        public static void clearCloudServicesLogsLauncher()
        {
            log.Info(logLoc, "Proceso de limpieza de logs de CloudServices iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                string[] fileEntries;
                string directorio = @"../Data/CloudServices";
                string findExt = "log";

                fileEntries = Directory.GetFiles(directorio);
                foreach (string filePath in fileEntries)
                {
                    // Splitting on '.' with empty entries removed turns
                    // "../Data/CloudServices/a.log" into ["/Data/CloudServices/a", "log"], so
                    // index 1 is the extension when the name has one dot. A name with more dots
                    // yields the segment after its first dot. A name with no dot makes index 1
                    // throw, which ends the step.
                    var pathParts = filePath.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    var ext = pathParts[1];

                    if (findExt == ext)
                    {
                        if (findExt == "log"){
                            log.Info(logLoc, "Eliminando fichero: " + filePath);
                            File.Delete(filePath);
                        }
                    }else if (findExt == "csv" || findExt == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + filePath);
                        File.Delete(filePath);
                    }
                }
            }catch (Exception e){
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de logs de CloudServices terminado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Deletes the .smkr and .csv files found directly in ./Temp. .smkr files match findExt and
        /// .csv files fall to the second branch; every other file stays.
        /// </summary>
        public static void clearSMKRFiles()
        {
            log.Info(logLoc, "Proceso de limpieza de archivos SMKR iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                string[] fileEntries;
                string directorio = @"./Temp";
                string findExt = "smkr";

                fileEntries = Directory.GetFiles(directorio);
                foreach (string filePath in fileEntries)
                {
                    // This uses the same split as the other steps, so "./Temp/x.smkr" gives
                    // ["/Temp/x", "smkr"].
                    var pathParts = filePath.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    var ext = pathParts[1];

                    if (findExt == ext)
                    {
                        if (ext == "smkr")
                        {
                            log.Info(logLoc, "Eliminando fichero: " + filePath);
                            File.Delete(filePath);
                        }
                    }else if (ext == "csv" || ext == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + filePath);
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de archivos SMKR terminado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Renames CloudServices .log files that have not been written for more than an hour to
        /// hwid-prefixed .csLog names. sendFiles("CloudServices", "csLog") uploads these later in
        /// the pass, and newer logs wait for a later pass.
        /// </summary>
        public static void consolidateCloudServicesLogs()
        {
            log.Info(logLoc, "Proceso de consolidación de logs de CloudServices iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                string[] fileEntries;
                // This is the same folder that sendFiles reads for CloudServices.
                string directorio = @"./Data/CloudServices";
                string findExt = "log";

                fileEntries = Directory.GetFiles(directorio);
                foreach (string filePath in fileEntries) {
                    var pathParts = filePath.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // For "./Data/CloudServices" + separator + "abc.log", folderParts is
                    // ["./Data/", "abc.log"] and nameParts is ["abc", "log"]. The renamed path is
                    // therefore ./Data/CloudServices/<hwid>_abc.csLog.
                    var folderParts = filePath.Split(new[] { "CloudServices" + Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                    var nameParts = folderParts[1].Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    var ext = pathParts[1];

                    if (findExt == ext)
                    {
                        if (findExt == "log"){
                            // A log last written 30 minutes ago is skipped; one last written two
                            // hours ago is renamed.
                            if (File.GetLastWriteTime(filePath) < DateTime.Now.AddHours(-1))
                            {
                                string renamed = Path.Combine(folderParts[0], "CloudServices", wmi.hwid + "_"+nameParts[0] + ".csLog");
                                // File.Move throws if a file with the new name already exists, and
                                // the catch then ends the step for the remaining files.
                                File.Move(filePath, renamed);
                                log.InfoBatch(logLoc, "Renombrado archivo a : " + renamed);

                            }
                        }
                    }else if (findExt == "csv" || findExt == "smkr"){
                        log.Info(logLoc, "Eliminando fichero: " + filePath);
                        File.Delete(filePath);
                    }
                }
            }catch (Exception e){
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de consolidación de logs de CloudServices terminado. Tiempo: " + stopW.Elapsed);
        }
        /// <summary>
        /// Metodo que gestiona la transferencia de archivos ftp
        /// </summary>
        public static void sendFiles(string fileType, string extension)
        {
            // Scans one folder for files with the given extension and hands each to sendFTPFile,
            // adding to archivosPendientes for every file left for a later pass.
            log.Info(logLoc, "Proceso de envio de archivos de " + fileType + " iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                // Empty arguments are thrown into this method's own catch, so the caller sees only
                // logged errors and never an exception.
                if (fileType == "" || extension == "")
                {
                    log.Error(logLoc, "Parámetros vacíos");
                    throw new Exception("Parámetros vacíos");
                }

                int result = 0;
                string[] fileEntries;
                string directorio = @"./Temp";
                string destination;

                // CloudServices logs are read from ./Data/CloudServices; every other type, crash
                // zips included, comes from ./Temp.
                if (fileType == "CloudServices")
                {
                    directorio = @"./Data/CloudServices";
                }
                else
                {
                        directorio = @"./Temp";
                }

                // smklog, zip and csLog files use the sfmFTP_ settings. Any other extension, such
                // as smkt and smkrz, uses the "Socrates" settings, because sendFTPFile treats
                // every destination other than "Socrates" as the sfmFTP_ one.
                if(extension == "smklog"){
                    destination = "SFM";
                }else if(extension == "zip"){
                    destination = "SFM";
                }else if(extension == "csLog"){
                    destination = "SFM";
                }else{
                    destination = "Socrates";
                }

                fileEntries = Directory.GetFiles(directorio);
                // Each file is handled independently, but an exception in one of them ends the
                // scan of the whole folder.
                foreach (string filePath in fileEntries){
                    FileInfo file = new FileInfo(filePath);
                    var pathParts = filePath.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // ext is the segment after the first dot, as in the other steps, so
                    // "./Temp/a.smkt" gives "smkt".
                    var ext = pathParts[1];
                    bool envio = true;

                    // Files whose extension is exactly "smkLog" are deleted without upload,
                    // whatever extension was asked for. The test is case-sensitive, so "smklog"
                    // files go on to be sent by the SMKLog call.
                    if(ext == "smkLog")
                    {
                        log.Info(logLoc, "No procede enviar al servidor, eliminado fichero: " + filePath );
                        File.Delete(filePath);
                    }else {
                        if (extension == ext){
                            //Para los archivos offline no se realiza el envio a servidor
                            if ((extension == "smkt" || extension == "smkrz") && filePath.ToLower().Contains('-')){
                                envio = false;
                                log.Info(logLoc, "Fichero " + filePath + " de una sesión offline, se omite el envío del archivo");
                            }
                            if (envio){
                                // A file in use counts as pending, so Main runs another pass after
                                // the interval.
                                if (IsFileLocked(file)){
                                    log.Info(logLoc, "Fichero " + filePath + " actualmente en uso, se omite el envío hasta otra ejecución");
                                    archivosPendientes++;
                                }else{
                                    log.Info(logLoc, "Enviando fichero: " + filePath);
                                    stopWS.Reset();
                                    stopWS.Start();
                                    // sendFTPFile deletes the local file itself after a complete
                                    // upload.
                                    result = sendFTPFile(filePath, destination);
                                    stopWS.Stop();
                                    // Result 3 means every attempt failed or setup threw. The
                                    // local file then remains unless it was last written more than
                                    // ten days ago.
                                    if (result == 3){
                                        log.Info(logLoc, "Error al enviar el fichero: " + filePath + " --> " + result + " - Tiempo: " + stopWS.Elapsed);
                                        archivosPendientes++;
                                    }else{
                                        log.Info(logLoc, "Fichero " + filePath + " enviado correctamente a " + destination  + ". Tiempo: " + stopWS.Elapsed);
                                    }
                                }
                            }                        
                        }
                        else if (extension == "csv" || extension == "smkr"){
                            log.Info(logLoc, "Eliminando fichero: " + filePath);
                            File.Delete(filePath);
                        }
                    }
                }
            }catch (Exception e){
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de envio de archivos de " + fileType + " terminado. Tiempo: " + stopW.Elapsed);
        }

        /// <summary>
        /// Metodo para enviar ficheros al servidor
        /// </summary>
        /// <param name="filePath">Recibe la ruta completa del archivo</param>
        /// <returns>Devuelve 0: Exito, 3: Fallo</returns>
        public static int sendFTPFile(string filePath, string destination = "Socrates")
        {
            // result stays 0 only when the upload completed, and in that case the local file has
            // been deleted.
            int result = 0;
            bool condition = true;
            // nIntentos starts at 1 and the loop ends with result 3 once it passes maxIntentos,
            // which allows at most five attempts.
            int nIntentos = 1;                  //Numero actual de intentos de envio del fichero
            int maxIntentos = 5;                //Numero maximo de intentos de envio del fichero

            try
            {
                if (filePath == "")
                {
                    throw new Exception("Parámetros vacíos");
                }

                string host = "";
                string directory = "";
                string user = "";
                string pass = "";
                string passive = "";
                string transferType = "";
                string useBinary = "";
                string keepAlive = "";
                // This default is replaced by the chunk size of the chosen destination.
                int FTP_chunkSize = 2048;

                // Any destination other than "Socrates" uses the sfmFTP_ settings.
                if (destination != "Socrates"){
                    //Datos en caso que el host al que se deban enviar los archivos no sea Socrates
                    directory = config.sfmFTP_dir;
                    host = config.sfmFTP_host;
                    user = config.sfmFTP_user;
                    pass = config.sfmFTP_pass;
                    passive = config.sfmFTP_passive;
                    transferType = config.sfmFTP_TransferType;
                    useBinary = config.sfmFTP_UseBinary;
                    keepAlive = config.sfmFTP_KeepAlive;
                    FTP_chunkSize = config.sfmFTP_chunkSize;
                }else{
                    //Datos en caso que el host al que se deban enviar los archivos sea Socrates
                    directory = config.FTP_dir;
                    host = config.FTP_host;
                    user = config.FTP_user;
                    pass = config.FTP_pass;
                    passive = config.FTP_passive;
                    transferType = config.FTP_TransferType;
                    useBinary = config.FTP_UseBinary;
                    keepAlive = config.FTP_KeepAlive;
                    FTP_chunkSize = config.FTP_chunkSize;
                }

                FileInfo fi = new FileInfo(filePath);
                // Whole kilobytes for the message, so a 1500-byte file shows as "1".
                string fileSize = (fi.Length / 1024).ToString();
                string fileName = fi.Name;
                int bytesSent = 0;

                log.Info(logLoc, "Direccion FTP: " + host);
                log.Info(logLoc, "Ruta FTP: " + directory);
                log.Info(logLoc, "Usuario FTP: " + user);
                // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding
                // whitespace. Any other value throws here, before any attempt, and the outer catch
                // returns 3.
                log.Info(logLoc, "Passive FTP: " + Boolean.Parse(passive).ToString());
                log.Info(logLoc, "Transfer Type: " + transferType);
                log.Info(logLoc, "Use Binary: " + Boolean.Parse(useBinary).ToString());
                log.Info(logLoc, "Keep Alive: " + Boolean.Parse(keepAlive).ToString());
                log.Info(logLoc, "Chunk Size: " + FTP_chunkSize);

                // Each pass of this loop is one attempt. bytesSent is reset so that a count left
                // by a failed attempt cannot be taken for success.
                while (condition)
                {
                    bytesSent = 0;
                    try
                    {
                        log.Info(logLoc, "[" + nIntentos + "/" + maxIntentos + "] Enviando archivo " + fileName + " a " + host + " con un tamaño de " + fileSize + " (kb)");
                        //aperturar archivo a enviar con libreria nativas de .Net
                        using FileStream srcStream = File.OpenRead(filePath);
                        //Creamos la conexión a ftp
                        FtpWebRequest Ftp = (FtpWebRequest)WebRequest.Create(host + directory + fileName);
                        // The request URI built just above is host, directory and file name joined
                        // without an added separator, so host and directory must carry their own
                        // slashes.
                        Ftp.Method = WebRequestMethods.Ftp.UploadFile;
                        Ftp.Credentials = new NetworkCredential(user, pass);
                        Ftp.UsePassive = Boolean.Parse(passive);
                        Ftp.UseBinary = Boolean.Parse(useBinary);
                        Ftp.KeepAlive = Boolean.Parse(keepAlive);
                        // Both timeouts are infinite, so a stalled connection blocks this thread
                        // instead of raising an exception for the retry logic.
                        Ftp.Timeout = Timeout.Infinite;
                        Ftp.ReadWriteTimeout = Timeout.Infinite;
                        Ftp.ContentLength = srcStream.Length;
                        //Generamos objetos para enviar el archivo
                        byte[] buffer = new byte[srcStream.Length];
                        // leemos el archivo y escribimos
                        srcStream.Read(buffer, 0, buffer.Length);

                        // The whole file has been read into one buffer of its length, which is
                        // written to the request stream either at once or in pieces.
                        using (Stream stream = Ftp.GetRequestStream())
                        {
                            // The first piece is the configured chunk size, or the whole file if
                            // that is smaller; a 1000-byte file with chunk size 2048 goes out as
                            // one 1000-byte write.
                            int chunkSize = buffer.Length > FTP_chunkSize ? FTP_chunkSize : buffer.Length;
                            log.Info(logLoc,"Comenzamos el envío");
                            int sended = 0;
                            // transferType "0" writes in one call and "1" writes in chunks. Any
                            // other value writes nothing, so bytesSent stays 0 and the attempt
                            // counts as incomplete unless the file is empty.
                            switch (transferType)
                            {
                                case "0": //no particionado
                                    try
                                    {
                                        log.Info(logLoc,"Enviando en modo direct");
                                        log.Info(logLoc, "Enviando....");
                                        stream.Write(buffer, 0, buffer.Length);
                                        bytesSent = buffer.Length;
                                    }catch (Exception e){
                                        log.Error(logLoc, "Error al enviar archivo en modo direct: " + e.Message);
                                        nIntentos++;
                                        archivosPendientes++;
                                    }
                                    break;
                                case "1": //particionado
                                    try
                                    {
                                        log.Info(logLoc, "Enviando en modo particionado");
                                        stopW.Reset();
                                        stopW.Start();
                                        // Tracing a 5000-byte file with chunk size 2048: the
                                        // writes are 2048, 2048 and then 904 bytes, and bytesSent
                                        // reaches 5000, which ends the loop.
                                        while (bytesSent < buffer.Length)
                                        {
                                            stream.Write(buffer, bytesSent, chunkSize);
                                            bytesSent += chunkSize;
                                            sended += chunkSize;
                                            // Shrinks only the last piece to the bytes that
                                            // remain, so the write never runs past the buffer.
                                            chunkSize = buffer.Length - bytesSent < chunkSize ? buffer.Length - bytesSent : chunkSize;
                                            // Progress is logged at most about once a second,
                                            // measured on the shared stopW.
                                            if (stopW.Elapsed.TotalSeconds > 1){
                                                // sended/1024 is integer division before dividing by
                                                // seconds, so 204800 bytes over 2 seconds gives
                                                // 100.00 Kb/seg.
                                                var speed = sended / 1024 / stopW.Elapsed.TotalSeconds;
                                                log.Info(logLoc, "Enviando " + fileName + ": " + bytesSent / 1024 + "/" + buffer.Length / 1024 + " (" + speed.ToString("0.00") + " Kb/seg)");
                                                sended = 0;
                                                stopW.Reset();
                                                stopW.Start();
                                            }
                                        }
                                    }catch (Exception e){
                                        log.Error(logLoc, "Error al enviar archivo en modo dashed: " + e.Message);
                                        nIntentos++;
                                        archivosPendientes++;
                                    }
                                    break;
                            }
                           
                            // Flush and Close run whether or not a write failed; closing the
                            // request stream completes the upload of whatever was written.
                            stream.Flush();
                            stream.Close();
                            srcStream.Close();
                            // An empty file counts as sent, since both counts are 0. On success
                            // the local file is deleted after a three-second wait, so a sent file
                            // is not picked up again.
                            if (bytesSent == buffer.Length)
                            {
                                log.Info(logLoc, "Archivo enviado correctamente al servidor " + host);
                                condition = false;
                                if(File.Exists(filePath)){
                                    Thread.Sleep(3000);
                                    log.Info(logLoc, "Eliminando fichero: " + filePath);
                                    File.Delete(filePath);
                                }
                            }else{
                                // An incomplete upload is retried at once, without the five-second
                                // pause used after exceptions.
                                log.Info(logLoc, "El archivo no se ha enviado completamente [" + bytesSent / 1024 + "/" + buffer.Length / 1024 + "] Se volverá a intentar enviar más tarde");
                                nIntentos++;
                                archivosPendientes++;
                                // With maxIntentos at 5, the fifth incomplete attempt raises
                                // nIntentos to 6 and ends the loop with result 3.
                                if (nIntentos > maxIntentos){
                                    condition = false;
                                    result = 3;
                                }
                            }
                        }
                        log.Info(logLoc, "Envio finalizado");
                    }catch (Exception e){
                        // Exceptions from opening the file, connecting or closing land here. The
                        // attempt is counted and, while attempts remain, retried after five
                        // seconds.
                        log.Info(logLoc, "Error al procesar el envio [0]: " + e.Message + e.StackTrace);
                        nIntentos++;
                        if (nIntentos <= maxIntentos){
                            log.Info(logLoc, "Se volverá a intentar enviar el archivo en 5 segundos... ");
                            Thread.Sleep(5000);
                        }else{
                            // Once attempts run out, the file stays for a later run unless it was
                            // last written more than ten days ago, in which case it is deleted.
                            condition = false;
                            archivosPendientes++;
                            if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10)){
                                File.Delete(filePath);
                                log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                            }else{
                                log.Info(logLoc, "El Fichero " + filePath + " fue creado: " + File.GetLastWriteTime(filePath));
                            }
                            result = 3;
                        }
                    }
                }
            }catch (Exception e){
                // Setup errors, such as an unparsable flag or a file whose length cannot be read,
                // end here with result 3 under the same ten-day deletion rule.
                log.Info(logLoc, "Error al procesar el envio [1]: " + e.Message);
                if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10)){
                    File.Delete(filePath);
                    log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                else{
                    log.Info(logLoc, "El Fichero " + filePath + " fue creado: " + File.GetLastWriteTime(filePath));
                }
                result = 3;
            }
            return result;
        }

        public static void sendCrashFolderZips()
        {

        }

        /// <summary>
        /// Finds crash folders anywhere under the working directory, zips each into ./Temp and
        /// deletes the folder, so that sendFiles("CrashFiles", "zip") can upload the zip later in
        /// the same pass.
        /// </summary>
        public static void checkCrashFolder()
        {
            string folderPath = Directory.GetCurrentDirectory();
            // The list is taken once and recursively, before any folder is deleted.
            string[] subdirectoryEntries = Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories);
            string CrashAddress = "Temp";

            foreach (string subdirectory in subdirectoryEntries)
            {
                var splitter = subdirectory.Split(Path.DirectorySeparatorChar);
                int size = splitter.Length - 1;
                // A folder counts as a crash folder when its last name segment splits on '-' into
                // at least three parts whose first part is four characters that parse as an
                // integer. "1234-ab-cd" gives the zip <hwid>_1234abcd.zip, while "1234-ab" has
                // only two parts and is skipped.
                var date = splitter[size].Split('-');
                bool isNumeric = Int32.TryParse(date[0], out _);

                // The non-short-circuit & evaluates all three tests, but none of them can throw,
                // so the outcome matches &&.
                if (date[0].Length == 4 & isNumeric == true & date.Length > 2)
                {
                    log.Info(logLoc, "Folder crash detectado! --> " + subdirectory);

                    string zipFileName = wmi.hwid + "_" + date[0] + date[1] + date[2] + ".zip";

                    try
                    {
                        // The zip is written first in the working directory, with its progress
                        // messages sent to the console.
                        using (ZipFile zip = new ZipFile(zipFileName, Console.Out))
                        {
                            zip.AddDirectory(subdirectory);
                            zip.Save();
                        }

                        try
                        {
                            // File.Copy without overwrite throws when a zip of that name is
                            // already in Temp. The catch then leaves both the zip in the working
                            // directory and the crash folder in place.
                            File.Copy(zipFileName, Path.Combine(CrashAddress, zipFileName));
                            File.Delete(zipFileName);
                            DeleteDirectory(subdirectory);
                        }catch (Exception e){
                            log.Error(logLoc,"Error al borrar los archivos generados: " + e.Message);
                        }
                    } catch (Exception ex1) {
                        log.Error(logLoc, "Error al crear el archivo zip: " + ex1.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a folder tree depth first. Each file's attributes are reset to Normal so that
        /// read-only files can be deleted, and subfolders are emptied by recursion. The folder
        /// itself goes last through a non-recursive Directory.Delete, which needs it empty.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Reports a file as locked when it cannot be opened for reading with no sharing allowed.
        /// FileNotFoundException is an IOException, so a file that has vanished also reports true.
        /// Other exceptions, such as UnauthorizedAccessException, are not caught and reach the
        /// caller's try block.
        /// </summary>
        protected static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The probe stream is closed at once so that this check does not itself keep the
                // file locked.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}
