// Stand-in for the maker's server-access library (Cisco.Unity.Connection), which cannot be had.
// Only the members the tool calls: it connects to the target server's directory database through
// the Informix stand-in and reads the server's version and primary location SMTP domain from it.
using System;
using System.Linq;
using IBM.Data.Informix;

namespace Cisco.Unity.Connection
{
    /**************************************************************************************************/
    public class ConnectionServer
    {
        private readonly int[] _version;

        public string DatabaseServerIpAddress { get; }
        public string PrimaryLocationDomainName { get; }
        public IfxConnection CxnDbConnection { get; }
        public DatabaseFunctions DatabaseFunctions { get; } = new DatabaseFunctions();

        public ConnectionServer(string pServerAddress)
        {
            DatabaseServerIpAddress = pServerAddress;
            CxnDbConnection = new IfxConnection($"Host={pServerAddress};Database=unitydirdb");
            CxnDbConnection.Open();

            // e.g. "12.5.1.11900-41": major, minor, revision, build, engineering special
            _version = ReadValue("SELECT version FROM unitydirdb:vw_version").Split('.', '-').Select(int.Parse).ToArray();
            PrimaryLocationDomainName = ReadValue("SELECT smtpdomain FROM unitydirdb:vw_location WHERE isprimary = 1");
        }

        private string ReadValue(string pQuery)
        {
            IfxDataReader reader = new IfxCommand { Connection = CxnDbConnection, CommandText = pQuery }.ExecuteReader();
            string strValue = reader.Read() ? reader[0].ToString() : "";
            reader.Close();
            return strValue;
        }

        public bool IsConnectionVersionAtLeast(int pMajor, int pMinor, int pRevision, int pBuild, int pEs)
        {
            int[] wanted = { pMajor, pMinor, pRevision, pBuild, pEs };
            for (int i = 0; i < wanted.Length; i++)
            {
                int iHave = i < _version.Length ? _version[i] : 0;
                if (iHave != wanted[i])
                    return iHave > wanted[i];
            }
            return true;
        }
    }

    /**************************************************************************************************/
    public class DatabaseFunctions
    {
        /// <summary>Replaces the command's parameters with pValues, bound in order to its "?" marks.</summary>
        public void addParametertoCommand(IfxCommand pCommand, params object[] pValues)
        {
            pCommand.Parameters.Clear();
            pCommand.Parameters.AddRange(pValues);
        }
    }
}
