using System;
using System.IO;

namespace DRSBulkRestore.Lib
{
    /**************************************************************************************************/
    /// <summary>
    /// The local message database beside the program, that a backup TAR is parsed into. A new one is
    /// created from MessageDb.sql unless pUseExisting asks for the one already there.
    /// </summary>
    public class MessageDbFunctions
    {
        private LoggingNlog Log;
        public string MdbConnectionString;
        public ADODB.Connection MessageDbConnection;

        public MessageDbFunctions(LoggingNlog pLog, bool pUseExisting)
        {
            Log = pLog;
            Log.LogMethodEntry("MessageDbFunctions", this);

            string strBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string strMdbPath = Path.Combine(strBaseDirectory, "MessageDb.sqlite");
            MdbConnectionString = "Data Source=" + strMdbPath;

            if (pUseExisting && !File.Exists(strMdbPath))
                throw new FileNotFoundException("(error) no existing message database to reuse", strMdbPath);

            if (!pUseExisting && File.Exists(strMdbPath))
                File.Delete(strMdbPath);

            MessageDbConnection = new ADODB.Connection();
            MessageDbConnection.Open(MdbConnectionString);

            if (!pUseExisting)
                MessageDbConnection.Execute(File.ReadAllText(Path.Combine(strBaseDirectory, "MessageDb.sql")));
        }
    }
}
