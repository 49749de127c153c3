/*
 * Fills a flat set of FTP settings for the Socrates and SFM servers, plus a sentToSocrates flag,
 * from the csCache.xml cache in the working directory. Each value is read once, in the
 * constructor. After construction, the object is a plain data holder.
 */
using System;

namespace SMKsocratesCOMDLL
{
    /// <summary>
    /// Configuración FTP de Socrates y SFM, leída de la caché.
    /// </summary>
    public class socratesConfig
    {
        /// <summary>
        /// The settings are stored as the raw cache text, so flags like passive, binary and
        /// keep-alive stay strings here and are interpreted by whatever consumes this object.
        /// </summary>
        public string FTP_host;
        public string FTP_dir;
        public string FTP_user;
        public string FTP_pass;
        public string FTP_passive;
        public string FTP_TransferType;
        public string FTP_UseBinary;
        public string FTP_KeepAlive;
        public int FTP_chunkSize;

        /// <summary>
        /// These mirror the FTP_* fields one for one, but read sfm-prefixed element names, so the
        /// two servers can differ in every setting.
        /// </summary>
        public string sfmFTP_host;
        public string sfmFTP_dir;
        public string sfmFTP_user;
        public string sfmFTP_pass;
        public string sfmFTP_passive;
        public string sfmFTP_TransferType;
        public string sfmFTP_UseBinary;
        public string sfmFTP_KeepAlive;
        public int sfmFTP_chunkSize;

        public bool sentToSocrates;

        public socratesConfig(string softwareType)
        {
            // Each selectElements call reloads csCache.xml from the current directory. A missing
            // element yields "", so string fields quietly become empty.
            csCache cache = new csCache();

            FTP_host = cache.selectElements("FTP_host");
            FTP_dir = cache.selectElements("FTP_dir");
            FTP_user = cache.selectElements("FTP_user");
            FTP_pass = cache.selectElements("FTP_pass");
            FTP_passive = cache.selectElements("FTP_passive");
            FTP_TransferType = cache.selectElements("FTP_TransferType");
            FTP_UseBinary = cache.selectElements("FTP_UseBinary");
            FTP_KeepAlive = cache.selectElements("FTP_KeepAlive");
            // Int32.Parse has no fallback, so a missing or non-numeric chunk size ("" included)
            // makes the constructor throw FormatException.
            FTP_chunkSize = Int32.Parse(cache.selectElements("FTP_chunkSize"));

            sfmFTP_host = cache.selectElements("sfmFTP_host");
            sfmFTP_dir = cache.selectElements("sfmFTP_dir");
            sfmFTP_user = cache.selectElements("sfmFTP_user");
            sfmFTP_pass = cache.selectElements("sfmFTP_pass");
            sfmFTP_passive = cache.selectElements("sfmFTP_passive");
            sfmFTP_TransferType = cache.selectElements("sfmFTP_TransferType");
            sfmFTP_UseBinary = cache.selectElements("sfmFTP_UseBinary");
            sfmFTP_KeepAlive = cache.selectElements("sfmFTP_KeepAlive");
            sfmFTP_chunkSize = Int32.Parse(cache.selectElements("sfmFTP_chunkSize"));

            // Boolean.Parse accepts only true or false (any case). An absent element gives "",
            // which throws, so every cache must define this element.
            sentToSocrates = Boolean.Parse(cache.selectElements("sentToSocrates"));
        }
    }
}
