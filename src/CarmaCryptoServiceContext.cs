/*
 * Holds server, log and TSP settings and builds a CarmaClient from them. Each constructor ends in
 * Init, which makes a fresh client id and a CarmaClient from a semicolon-separated init string.
 * Public fields such as ShowGraphSignExtensionDilog and GraphSignExtensionInitialImageFile
 * therefore only reach a client when Init runs after they are set. A lazily created
 * DefaultInstance serves objects built without a context.
 */
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Briraria.Carma.Cryptography
{
    public class CarmaCryptoServiceContext
    {
        public CarmaCryptoServiceLogMode LogMode { get; private set; }
        public string LogFile { get; private set; }
        public string ServerAddress { get; private set; }
        public string TSPServerAddress { get; private set; }
        public CarmaClient CarmaClient;
        private string clientId;
        public string CryptoInitString = string.Empty;
        public string PKIInitString = string.Empty;
        public bool ShowGraphSignExtensionDilog = true;
        public string GraphSignExtensionInitialImageFile = string.Empty;
        public double GraphSignExtensionInitialImageRatio = 2.0f;

        private bool released = false;
        internal const string FunctionDoneResult = "DONE";

        //Default instace for static functions
        private static CarmaCryptoServiceContext defaultInstance = null;        
        /// <summary>
        /// Created on first read with the default local address and logging off, then reused.
        /// </summary>
        public static CarmaCryptoServiceContext DefaultInstance
        {
            get
            {
                if (defaultInstance == null)
                    defaultInstance = new CarmaCryptoServiceContext();
                return defaultInstance;
            }
        }

        //Default ctr
        public CarmaCryptoServiceContext() : this("http://127.0.0.1:8080", string.Empty, CarmaCryptoServiceLogMode.NO, string.Empty)
        {
        }
        /// <summary>
        /// The properties are assigned before Init because GetInitString reads them.
        /// </summary>
        public CarmaCryptoServiceContext(string serverAddress, string logFile, CarmaCryptoServiceLogMode logMode, string tsaAddress)
        {
            ServerAddress = serverAddress;
            LogFile = logFile;
            LogMode = logMode;
            TSPServerAddress = tsaAddress;
            Init();
        }

        public virtual void Init()
        {
            clientId = Guid.NewGuid().ToString();
            CarmaClient = new CarmaClient(ServerAddress, GetInitString());
        }

        protected virtual string GetInitString()
        {
            string initString = string.Format("SERVER=\"{0}\";LOGFILE=\"{1}\";LOGMODE=\"{2}\";GSAR={3};", ServerAddress, LogFile, Enum.GetName(typeof(CarmaCryptoServiceLogMode), LogMode), GraphSignExtensionInitialImageRatio);
            // A path that does not exist is cleared from the field itself, so it stays empty for
            // later Init calls too.
            if (!string.IsNullOrEmpty(GraphSignExtensionInitialImageFile))
                if (!System.IO.File.Exists(GraphSignExtensionInitialImageFile))
                    GraphSignExtensionInitialImageFile = string.Empty;
            if (!string.IsNullOrEmpty(TSPServerAddress))
                initString += string.Format("TSP_URL=\"{0}\";", TSPServerAddress);
            if (!ShowGraphSignExtensionDilog)
                initString += string.Format("GSSILENT=TRUE;");
            if (!string.IsNullOrEmpty(GraphSignExtensionInitialImageFile))
                if (System.IO.File.Exists(GraphSignExtensionInitialImageFile))
                    initString += string.Format("GSIMAGE=\"{0}\";", GraphSignExtensionInitialImageFile);
            // CLIENT_ID is always appended last. Its value is the Guid made by Init.
            initString += string.Format("CLIENT_ID=\"{0}\";", clientId);
            return initString;
        }

        public virtual string GetTempFileName()
        {
            // GetTempFileName creates an empty file. It is deleted so that only the unique name is
            // returned.
            string fileName = System.IO.Path.GetTempFileName();
            if (System.IO.File.Exists(fileName))
                System.IO.File.Delete(fileName);
            return fileName;
        }

        /// <summary>
        /// Only sets the flag, once. The finalizer calls this when the object is collected.
        /// </summary>
        public void Release()
        {
            if (!released)
            {
                released = true;
            }
        }

        ~CarmaCryptoServiceContext()
        {
            Release();
        }
    }
}
