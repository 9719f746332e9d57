/*
 * Serves a document-approval web module backed by an Advantage database. The constructor looks up
 * a dossier's data path in a common database, opens the dossier connection and reads the dossier's
 * encryption and language flags; most other methods then query or update document, approval-status
 * and trace tables through that shared Connection. Workflow changes run as ordered write steps
 * (user status, trace row, level advance, document status) and then re-read the document into a
 * Tree whose action history is rendered as HTML. getTree groups joined rows by company and
 * document into the navigation tree, and takes a separate table-direct path with per-document
 * queries when the encrypted flag is set. User display names are resolved through a second
 * instance of this class, created on first need and bound to the common database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using Melvazo.HttpServer.Modules.Data;
using System.Runtime.InteropServices;
using Ionic.Zip;

using Advantage.Data.Provider;

namespace Melvazo.HttpServer.Modules
{
    /// <summary>
    /// Each instance owns one dossier connection (Connection) plus per-instance state: the
    /// encrypted flag, the language codes, the urgent-day setting and a user-name cache. Most
    /// methods use Connection directly, so the constructor must have reached Open successfully
    /// before they are called.
    /// </summary>
    class MelvazoDbUtils
    {
        /// <summary>
        /// Created by DecodeUserCode on first use as a second instance built with isCommon true, so
        /// its Connection points at the common database instead of the dossier. The same instance
        /// is reused for every later name lookup made through this object.
        /// </summary>
        private MelvazoDbUtils MELVAZOCommon;
        /// <summary>
        /// Read from AC_CONFIG.RESTRENCRYPT after the first Open and left false when that read
        /// fails. When true, BuildConnectionString appends extra connection data, and getTree,
        /// GetInfoFile and DocIsPrivate open table-direct readers on a separate connection instead
        /// of using Connection.
        /// </summary>
        private bool isEncrypt;
        
        /// <summary>
        /// Cache from user code to display text, filled by DecodeUserCode. Only codes found in
        /// USERS are stored, so an unknown code is looked up again each time it appears.
        /// </summary>
        private Dictionary<string, string> UserDecodeList = new Dictionary<string, string>();

        /// <summary>
        /// Format of the timestamp shown before each trace line: two-digit day, month, four-digit
        /// year, then 24-hour time with seconds.
        /// </summary>
        private string dateFormat = "dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// Passed to MelvazoUtils.GetUNCPath when converting company paths, and forwarded to the
        /// common-database instance that DecodeUserCode creates.
        /// </summary>
        private string iniPath = "";

        /// <summary>
        /// Connection string of the common database. The constructor uses it for the company
        /// lookup, or as the main connection string when isCommon is true. DecodeUserCode needs it
        /// later to build the common instance.
        /// </summary>
        private string melvazoCommonData = "";

        /// <summary>
        /// Looks up the localized trace labels (the bobutil_* keys). Lookups follow the thread's
        /// CurrentUICulture, which the constructor sets from lang.
        /// </summary>
        private System.Resources.ResourceManager locRM = new System.Resources.ResourceManager("Resources.Resource", resourceAssembly);
        /// <summary>
        /// The static field is initialized when the type is initialized, before any instance
        /// exists, so locRM can use it. A failure to load the assembly surfaces as a
        /// type-initialization error on the first use of the class.
        /// </summary>
        private static System.Reflection.Assembly resourceAssembly = System.Reflection.Assembly.Load("Resources");

        /// <summary>
        /// Native function that writes a status or error text for the given credentials into
        /// errorMessage, limited to errorMessageLength characters. It is called only through
        /// CheckUserPassword.
        /// </summary>
        [DllImport(@"ApprovalUsers.dll", CharSet = CharSet.Ansi, SetLastError = true,
                EntryPoint = "GetUserStatus", ExactSpelling = true)]
        internal static extern void GetUserStatus(string userId, string password, StringBuilder errorMessage, int errorMessageLength);

        /// <summary>
        /// Native function that writes a text value into info. BuildConnectionString appends this
        /// value for encrypted dossiers, and getPdf passes it to ExtractZip for private documents.
        /// </summary>
        [DllImport(@"ApprovalUsers.dll", CharSet = CharSet.Ansi, SetLastError = true,
                EntryPoint = "GetDsmAcqInfo", ExactSpelling = true)]
        internal static extern void GetDsmAcqInfo(StringBuilder info, int infoLength);

        /// <summary>
        /// With isCommon true, melvazoCommonData is itself the connection string and is opened
        /// directly. Otherwise it is used only to find the dossier's path, and the connection
        /// opened is the dossier's. dossier is the company/folder ID to look up. lang, if given,
        /// fixes the UI culture and the code used to choose circuit heading columns.
        /// </summary>
        public MelvazoDbUtils(string melvazoCommonData, string dossier, bool isCommon, string lang, string iniPath)
        {
            this.melvazoCommonData = melvazoCommonData;
            this.iniPath = iniPath;

            // When lang is null, Language and LanguageMelvazo stay null and the thread culture is
            // unchanged. GetNameSupplier and GetCircuits call ToUpper on these values, so they
            // need an instance created with a language.
            if (lang != null) {
                this.Language = lang;
                // The comparison is case-insensitive because of ToUpper: "de-de" maps to "DEB",
                // and any code not listed, including "FR-BE", maps to "FRB".
                switch (Language.ToUpper()) {
                    case "NL-BE":
                        this.LanguageMelvazo = "NLB";
                        break;
                    case "DE-DE":
                        this.LanguageMelvazo = "DEB";
                        break;
                    case "EN-US":
                        this.LanguageMelvazo = "ENB";
                        break;
                    case "FR-BE":
                    default:
                        this.LanguageMelvazo = "FRB";
                        break;
                }
                // Sets CurrentUICulture only, not CurrentCulture, so resource strings follow lang
                // while date and number formatting keep the thread's existing culture. An invalid
                // culture name throws here, before any database is opened.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang);
            }
            // Dossier mode opens the common database, resolves the dossier path and the urgent-day
            // setting, closes the common connection, then opens the dossier connection and reads
            // its AC_CONFIG flags. The order matters: ConnectionString must be set before Open,
            // and Open must succeed before AC_CONFIG can be read.
            if (!isCommon) {
                try
                {
                    // If the common database cannot be opened, the error is logged, the field is
                    // cleared and the exception reaches the caller, so no half-built instance is
                    // returned.
                    this.commonDataConnection = new AdsConnection(melvazoCommonData);
                    this.commonDataConnection.Open();
                }
                catch (System.Exception x)
                {
                    Logger.Error.ErrorFormat("MelvazoDbUtils: " + x.Message + ": " + x.StackTrace);
                    Logger.Instance.ErrorFormat("OPENCOMMONDATA | Error during the DB connexion");
                    commonDataConnection = null;
                    throw;
                }
                AdsDataReader reader = null;

                // The company table is tried first, matched by ID. Both paths go through
                // GetUNCPath with iniPath, which converts the stored location before it is used in
                // a connection string.
                AdsCommand cmdCompany = new AdsCommand(string.Format("SELECT PATH, DMSPATH FROM company WHERE ID=:folder"), this.commonDataConnection);
                AdsParameter param = new AdsParameter("folder", dossier);
                cmdCompany.Parameters.Add(param);

                reader = cmdCompany.ExecuteExtendedReader();
                string path = "";
                string dmspath = "";
                if (reader.Read())
                {
                    path = MelvazoUtils.GetUNCPath(getData(reader, "PATH"), iniPath);
                    dmspath = MelvazoUtils.GetUNCPath(getData(reader, "DMSPATH"), iniPath);
                }
                else
                {
                    // Fallback when no company row matches: the folders table is searched by
                    // COMPANYID. The values here are used as stored, without GetUNCPath. If this
                    // finds nothing either, path stays empty and the constructor leaves
                    // ConnectionString and dms null.
                    AdsCommand cmdFolders = new AdsCommand(string.Format("SELECT PATH, DMSPATH FROM folders WHERE COMPANYID=:folder"), this.commonDataConnection);
                    param = new AdsParameter("folder", dossier);
                    cmdFolders.Parameters.Add(param);

                    reader = cmdFolders.ExecuteExtendedReader();
                    if (reader.Read())
                    {
                        path = getData(reader, "PATH");
                        dmspath = getData(reader, "DMSPATH");
                    }
                }

                // APPROVDAYURGENT from the first LICENCE row sets how many days ahead a due date
                // counts as urgent in getTree. A NULL column (-1 from getInt), an empty table or
                // any query error all give 3.
                try
                {
                    AdsCommand cmdLicence = new AdsCommand(string.Format("SELECT * FROM LICENCE"), this.commonDataConnection);
                    AdsDataReader readerLicence = cmdLicence.ExecuteReader();
                    if(readerLicence.Read())
                    {
                        UrgentDay = getInt(readerLicence, "APPROVDAYURGENT");
                        if (UrgentDay == -1)
                        {
                            // Default value
                            UrgentDay = 3;
                        }
                    }
                    else
                    {
                        // Default value
                        UrgentDay = 3;
                    }
                }
                catch (Exception ee)
                {
                    // Default value
                    UrgentDay = 3;
                }
                // Negative settings are made positive: a stored -5 becomes 5. A stored 0 stays 0,
                // and then only overdue due dates count as urgent.
                UrgentDay = Math.Abs(UrgentDay);
                // The common connection is needed only for these lookups, so it is closed,
                // disposed and cleared before the dossier connection is opened.
                this.commonDataConnection.Close();
                this.commonDataConnection.Dispose();
                this.commonDataConnection = null;

                if (!string.IsNullOrEmpty(path))
                {
                    // Example: a path of "\\srv\data\D1" gives "Data
                    // Source=\\srv\data\D1;ServerType=REMOTE;TrimTrailingSpaces=TRUE".
                    // TrimTrailingSpaces makes the provider trim trailing blanks from string
                    // values, which matters for the many equality checks on codes later on.
                    String connStr = "Data Source=" + path + ";ServerType=REMOTE;TrimTrailingSpaces=TRUE";
                    Logger.Instance.Info(connStr);
                    // dms is the base folder that getPdf(docid) prefixes to document paths. When
                    // DMSPATH is empty, a fixed subfolder under path is used instead.
                    String dmsPath = (!string.IsNullOrEmpty(dmspath)?dmspath: path+"\\Sage-box");
                    this.ConnectionString = connStr;
                    this.dms = dmsPath;

                    try
                    {
                        // A failure to open the dossier is rethrown as PathNetworkException
                        // carrying the path, after Open has already logged it and cleared
                        // Connection.
                        this.Open();
                    }
                    catch(Exception e)
                    {
                        throw new PathNetworkException(path, "Please verify the following path: " + path, e);
                    }
                    // Both AC_CONFIG reads come after Open. Open ran while isEncrypt still had its
                    // default false, so Connection itself was built without the encrypted suffix;
                    // only connections created later through BuildConnectionString include it. The
                    // dossier ID is quote-escaped because it is inlined into the SQL.
                    AdsCommand isEncryptCommand = new AdsCommand("SELECT RESTRENCRYPT FROM AC_CONFIG WHERE ID='" + EscapeSql(dossier) + "'", this.Connection);
                    AdsCommand languageCommand = new AdsCommand("SELECT LANGUAGE FROM AC_CONFIG WHERE ID='" + EscapeSql(dossier) + "'", this.Connection);
                    try
                    {
                        // A NULL column makes these casts throw, which leads to the catch. If the
                        // encrypt read succeeds and the language read fails, isEncrypt is still
                        // reset to false there. LanguageFolder stays null when unread, and then
                        // getTree and GetCircuits choose HEADING2 because null never equals
                        // LanguageMelvazo.
                        isEncrypt = (bool)isEncryptCommand.ExecuteScalar();
                        LanguageFolder = (string)languageCommand.ExecuteScalar();
                    }
                    catch (Exception ee)
                    {
                        Logger.Instance.Debug(ee);
                        isEncrypt = false;
                    }
                    finally
                    {
                        isEncryptCommand = null;
                    }
                } else {
                    // No path was found: the instance is returned with no open Connection and a
                    // null dms, so query methods that use Connection cannot work on it.
                    this.ConnectionString = null;
                    this.dms = null;
                }
            } else {
                // Common mode is used by DecodeUserCode. UrgentDay, dms and the AC_CONFIG flags
                // are never set on this path, so they keep their defaults (0, null, false).
                this.ConnectionString = melvazoCommonData;
                this.Open();
            }
        }

        public string _melvazoCommonData
        {
            get;
            set;
        }

        /// <summary>
        /// Base folder for document files. It is set only in dossier mode, from DMSPATH or a
        /// subfolder of the data path.
        /// </summary>
        public string dms
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of days ahead within which a due date is shown in red in getTree's to-do mode. It
        /// is set only in dossier mode and is never negative there.
        /// </summary>
        public int UrgentDay
        {
            get;
            private set;
        }
        /// <summary>
        /// Base connection string without the encrypted suffix. BuildConnectionString derives the
        /// actual string from it each time.
        /// </summary>
        private string ConnectionString
        {
            get;
            set;
        }
        /// <summary>
        /// Shared connection used by nearly every query. It is null after a failed Open or after
        /// Close, and any method that uses it then throws.
        /// </summary>
        private AdsConnection Connection
        {
            get;
            set;
        }
        private AdsConnection ConnectionEncrypted
        {
            get;
            set;
        }
        /// <summary>
        /// Open only while the constructor reads the company and licence tables, and null
        /// afterwards.
        /// </summary>
        private AdsConnection commonDataConnection
        {
            get;
            set;
        }

        private string Language
        {
            get;
            set;
        }

        /// <summary>
        /// Three-letter language code derived from lang (NLB, DEB, ENB, FRB). getTree and
        /// GetCircuits compare it with LanguageFolder to choose between HEADING1 and HEADING2.
        /// </summary>
        private string LanguageMelvazo
        {
            get;
            set;
        }

        /// <summary>
        /// Value of AC_CONFIG.LANGUAGE for the dossier. When it equals LanguageMelvazo, the first
        /// heading column is shown; otherwise the second.
        /// </summary>
        private string LanguageFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a '...' SQL literal: a'b becomes
        /// a''b. A null value returns null, which string.Format renders as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns ConnectionString unchanged unless the dossier is encrypted and the string is
        /// non-empty. In that case a decoded fixed segment and the text returned by the native
        /// GetDsmAcqInfo are appended. The native call is repeated on every invocation.
        /// </summary>
        public string BuildConnectionString()
        {
            String connStr = this.ConnectionString;
            if (!string.IsNullOrEmpty(connStr))
            {
                if(isEncrypt)
                {
                    connStr += Encoding.UTF8.GetString(Convert.FromBase64String("")) + this.CheckDsmAcqInfo();
                }
            }
            return connStr;
        }

        /// <summary>
        /// Replaces Connection with a new connection built from BuildConnectionString. On failure
        /// the error is logged, Connection is set to null and the exception is rethrown, so the
        /// constructor can wrap it or callers can report it.
        /// </summary>
        public void Open()
        {
            try
            {
                this.Connection = new AdsConnection(this.BuildConnectionString());
                this.Connection.Open();
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils Open: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("OPEN | Error during the DB connexion");
                Connection = null;
                throw;
            }
        }

        /// <summary>
        /// Closes and disposes the shared connection only if it is still open, then clears the
        /// field in all cases. FlushConnectionPool is a static call, so it affects pooled
        /// connections in general, not only this instance's.
        /// </summary>
        public void Close()
        {
            if (this.Connection != null && this.Connection.State != ConnectionState.Closed)
            {
                this.Connection.Close();
                this.Connection.Dispose();
            }
            Connection = null;
            AdsConnection.FlushConnectionPool();
        }

        /// <summary>
        /// Returns the named column as a string, or "" when the reader has no rows, the value is
        /// NULL or anything throws (for example, an unknown column name). Because it never returns
        /// null, callers can use ToUpper and equality checks on the result without null checks.
        /// </summary>
        private string getData(AdsDataReader adsDbReader, string name)
        {
            try
            {
                if (adsDbReader.HasRows)
                {
                    return adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)) ? "" : adsDbReader.GetString(adsDbReader.GetOrdinal(name));
                }
                return "";
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils getData (" + name + ") trace: " + x.Message + ": " + x.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// False when the reader has no rows or the value is NULL. Unlike getData, an unknown
        /// column name or a non-boolean type throws to the caller.
        /// </summary>
        private bool getBool(AdsDataReader adsDbReader, string name)
        {
            return adsDbReader.HasRows ? !adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)) && adsDbReader.GetBoolean(adsDbReader.GetOrdinal(name)) : false;
        }

        /// <summary>
        /// Returns -1 both for NULL and for an empty reader, so a stored -1 cannot be told apart
        /// from a missing value. Callers such as the level helpers and UpdateWorkFlowFile treat -1
        /// as "not set".
        /// </summary>
        private int getInt(AdsDataReader adsDbReader, string name)
        {
            if (adsDbReader.HasRows)
            {
                if (!adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)))
                {
                    return adsDbReader.GetInt32(adsDbReader.GetOrdinal(name));
                }
                else
                {
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// DateTime.MinValue stands for NULL or no rows. getTree relies on this: a never-read
        /// document (LASTREAD NULL) gets MinValue and is shown in bold.
        /// </summary>
        private DateTime getDate(AdsDataReader adsDbReader, string name)
        {
            if (adsDbReader.HasRows)
            {
                if (!adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)))
                {
                    return adsDbReader.GetDateTime(adsDbReader.GetOrdinal(name));
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads the column as a double despite the name; null means NULL or no rows, so accounting
        /// amounts can stay empty instead of zero.
        /// </summary>
        private double? getDecimal(AdsDataReader adsDbReader, string name)
        {
            if (adsDbReader.HasRows)
            {
                if (!adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)))
                {
                    return adsDbReader.GetDouble(adsDbReader.GetOrdinal(name));
                }
                else
                {
                    return null;
                }
            }
            return null;
        }


        /// <summary>
        /// Reads TNUM2 of the APPCIRCUIT entry in the lookup table (Tables[2]) whose code matches
        /// tcode, case-insensitively. It returns 1 when no entry matches or the query fails, and -1
        /// when the entry exists but TNUM2 is NULL.
        /// </summary>
        private int getMaxLevelCircuit(MelvazoApplication application, string tcode)
        {
            AdsDataReader readerRecord = null;
            try
            {
                AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT * FROM {0} E WHERE UPPER(TNAME)='APPCIRCUIT' AND UPPER(TCODE)='" + EscapeSql(tcode.ToUpper()) + "'", application.Tables[2]), Connection);
                readerRecord = cmdRecord.ExecuteReader();

                if (readerRecord.Read())
                {
                    return getInt(readerRecord, "TNUM2");
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
            }
            finally
            {
                if (readerRecord != null) readerRecord.Close();
            }
            return 1;
        }
        /// <summary>
        /// Highest APPLEVEL among the document's user-status rows in Tables[1]. An aggregate
        /// without GROUP BY yields one row even when nothing matches, with a NULL value, so a
        /// document with no rows gives -1; 1 is returned only when the query fails.
        /// </summary>
        private int getMaxLevelDocument(MelvazoApplication application, string docId)
        {
            AdsDataReader readerRecord = null;
            try
            {
                AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT MAX(APPLEVEL) as MAXAPPLEVEL FROM {0} WHERE UPPER(DOCID)=:DOCID", application.Tables[1]), Connection);
                cmdRecord.Parameters.Add("DOCID",docId.ToUpper());
                readerRecord = cmdRecord.ExecuteReader();

                if (readerRecord.Read())
                {
                    return getInt(readerRecord, "MAXAPPLEVEL");
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
            }
            finally
            {
                if (readerRecord != null) readerRecord.Close();
            }
            return 1;
        }
        /// <summary>
        /// Reads CURRENTAPPLEVEL of the document in Tables[0]. It returns 1 when the document is
        /// missing or the query fails, and -1 when the column is NULL. UpdateWorkFlowFile maps -1
        /// back to 1; AddApprobUser uses the value as returned.
        /// </summary>
        private int getCurrentLevelDocument(MelvazoApplication application, string docId)
        {
            AdsDataReader readerRecord = null;
            try
            {
                AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT CURRENTAPPLEVEL FROM {0} WHERE UPPER(DOCID)=:DOCID", application.Tables[0]), Connection);
                cmdRecord.Parameters.Add(new AdsParameter("DOCID", docId.ToUpper()));
                readerRecord = cmdRecord.ExecuteReader();

                if (readerRecord.Read())
                {
                    return getInt(readerRecord, "CURRENTAPPLEVEL");
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
            }
            finally
            {
                if (readerRecord != null) readerRecord.Close();
            }
            return 1;
        }
        /// <summary>
        /// Returns the document's overall STATUS from Tables[0], or "" when the document is missing
        /// or the query fails, so the caller's ToUpper is always safe to call.
        /// </summary>
        private string getDocStatus(MelvazoApplication application, string docId)
        {
            AdsDataReader readerRecord = null;
            try
            {
                AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT STATUS FROM {0} WHERE UPPER(DOCID)=:DOCID", application.Tables[0]), Connection);
                cmdRecord.Parameters.Add(new AdsParameter("DOCID", docId.ToUpper()));
                readerRecord = cmdRecord.ExecuteReader();

                if (readerRecord.Read())
                {
                    return getData(readerRecord, "STATUS");
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
            }
            finally
            {
                if (readerRecord != null) readerRecord.Close();
            }
            return "";
        }

        /// <summary>
        /// Returns one page of rows from Tables[0] as MelvazoElement objects, and the total match
        /// count through totalRes. On any failure it logs and returns null; totalRes is then 0 if
        /// the count query did not complete.
        /// </summary>
        internal List<MelvazoElement> GetElements(int startIndex, int count, MelvazoApplication application, string filter, string orderBy, out int totalRes)
        {
            string rqt = null;

            AdsCommand cmd = Connection.CreateCommand();
            AdsDataReader reader = null;

            totalRes = 0;
            try
            {
                #region Can use START AT & TOP
                List<MelvazoElement> elements = new List<MelvazoElement>();
                
                // Every column is selected because the mapping below reads fixed column positions
                // instead of names.
                string queryDebut = "* ";

                string queryTop = "";
                // count 0 disables paging and returns all rows. For example, count 20 with
                // startIndex 41 produces "TOP 20 START AT 41 ".
                if (count != 0) {
                    queryTop = "TOP " + count + " START AT " + startIndex + " ";
                }
                // filter and orderBy are inserted verbatim after "WHERE 1=1", so a filter must
                // start with "AND ..." and orderBy must be a complete ORDER BY clause or empty.
                // Both use the alias E.
                rqt = string.Format("SELECT " + queryTop + queryDebut + "FROM {0} E WHERE 1=1 {1} {2} ", application.Tables[0], filter, orderBy);
                
                // Count of the request
                string colorder = "";
                // Only "companies" and "accounts" have a column for COUNT. Any other application
                // code leaves colorder empty and maps no detail fields below.
                switch (application.Code) {
                    case "companies":
                        colorder = "E.CID";
                        break;
                    case "accounts":
                        colorder = "E.AID";
                        break;
                }

                // The count reuses the same filter without paging, so totalRes is the size of the
                // whole result, not of this page.
                string rqtCount = string.Format("SELECT COUNT(" + colorder + ") as totalResults FROM {0} E WHERE 1=1 {1} ", application.Tables[0], filter);
                cmd = new AdsCommand(rqtCount, Connection);
                totalRes = (int)cmd.ExecuteScalar();
                Logger.Request.Info(rqtCount + " : " + totalRes);
                Logger.Request.Info(rqt);
                reader = new AdsCommand(rqt, Connection).ExecuteReader();
                
                while (reader.Read())
                {
                    MelvazoElement element = new MelvazoElement();
                    
                    // Column 0 is taken as the element's code for every application.
                    element.Code = reader.IsDBNull(0) ? "" : reader.GetString(0);

                    switch (application.Code)
                    {
                        case "companies":
                            element.Application = "Company";
                            element.Company = new Company();
                            element.Company.Code = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            element.Company.Nom = reader.IsDBNull(3) ? "" : reader.GetString(3).Trim();
                            // Column positions are fixed for this table layout: 0 is the code, 3
                            // the name, 10 the language and 55 the creation date. The date is
                            // formatted with the thread's CurrentCulture, which the constructor
                            // does not change.
                            element.Company.CreateDate = reader.IsDBNull(55) ? "" : reader.GetDateTime(55).ToString();
                            element.Company.Language = reader.IsDBNull(10) ? "" : reader.GetString(10);
                            break;
                        case "accounts":
                            element.Application = "Account";
                            element.Account = new Account();
                            element.Account.Code = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            element.Account.Nom = reader.IsDBNull(2) ? "" : reader.GetString(2).Trim();
                            // Column 1 is read as a boolean and stored as its text, "True" or
                            // "False".
                            element.Account.Aistitle = reader.IsDBNull(1) ? "" : reader.GetBoolean(1).ToString();
                            break;
                    }
                    

                    elements.Add(element);
                }
                reader.Close();

                return elements;
                #endregion
            }
            catch
            {
                Logger.Instance.ErrorFormat("GETELEMENTS | Error retrieving data from the table: {0}", application.Tables[0]);
                
                return null;
            }
            finally
            {
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
                reader = null;
            }
        }

        /// <summary>
        /// Sets CNAME1 on the Tables[0] row whose CID equals id, using a separate connection opened
        /// for this call. It returns true only when exactly one row changed, and false on zero or
        /// several rows or on any database error.
        /// </summary>
        internal bool UpdateAllDetails(MelvazoApplication application, string id, Dictionary<string, object> value)
        {
            // Read before the try block: a missing "name" key throws KeyNotFoundException, and a
            // null value throws, both to the caller rather than returning false.
            string name = value["name"].ToString();

            try
            {
                using (AdsCommand cmdUpdate = new AdsCommand())
                {
                    using (AdsConnection connectionUpdate = new AdsConnection(this.BuildConnectionString()))
                    {
                        cmdUpdate.Connection = connectionUpdate;
                        connectionUpdate.Open();
                        string rqt = string.Format("UPDATE {0} SET CNAME1='{2}' WHERE CID='{1}'", application.Tables[0], EscapeSql(id), EscapeSql(name));
                        cmdUpdate.CommandText = rqt;
                        Logger.Request.Info(rqt);

                        bool res = cmdUpdate.ExecuteNonQuery() == 1;

                        connectionUpdate.Close();

                        return res;
                    }
                }

            }
            catch
            {
                Logger.Instance.ErrorFormat("UPDATEALLDETAILS | Error changing table data: {0}", application.Tables[0]);

                return false;
            }

        }

        /// <summary>
        /// Three steps run in order, each returning null on failure without undoing earlier steps.
        /// First the caller's user-status row in Tables[1] gets the comment and backup user. Then a
        /// trace row with action 'C' is added to Tables[3]. Finally the document is read back and
        /// turned into a Tree by getItemTree.
        /// </summary>
        internal Tree UpdateCommentFile(MelvazoApplication application, string pcid, string guid, string comment, string backupUser)
        {
            // A missing document ID is logged with the caller's code and rejected before anything
            // is written.
            if (string.IsNullOrEmpty(guid))
            {
                Logger.Error.Error("The given GUID is null. info of the request, PCID:'" + pcid + "', DATE:'" + DateTime.Now + "'");
                return null;
            }

            AdsCommand cmdWrite = new AdsCommand();

            // Comments are stored as binary in code page 1252. getItemTree and getTree decode them
            // with the same code page.
            Encoding localEncoding = Encoding.GetEncoding(1252);

            try
            {
                // Matches the document case-insensitively and the row owner by the upper-cased
                // pcid. If no row matches, nothing is updated, yet the trace row below is still
                // inserted.
                string rqt = string.Format("UPDATE {0} SET MODIFIEDON=CURRENT_TIMESTAMP(), COMMENTS=:COMMENT, BACKUP=:BCKUSER WHERE UPPER(DOCID)=:IDDOCUMENT AND UPPER(CREATEDBY)='{1}'", application.Tables[1], EscapeSql(pcid.ToUpper()));
                cmdWrite = new AdsCommand(rqt, Connection);

                // Example: "é" is two bytes in UTF-8 and becomes the single byte 0xE9 in 1252;
                // characters that 1252 cannot represent are replaced. A null comment makes
                // GetBytes throw, so the method logs and returns null at this step.
                byte[] commentByte = Encoding.Convert(Encoding.UTF8, localEncoding, Encoding.UTF8.GetBytes(comment));

                // The comment is bound as a Binary parameter of exactly the converted length. The
                // document ID and backup user are bound as plain parameters.
                AdsParameter param = new AdsParameter("COMMENT", DbType.Binary, commentByte.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, commentByte);
                cmdWrite.Parameters.Add(param);
                param = new AdsParameter("IDDOCUMENT", guid.ToUpper());
                cmdWrite.Parameters.Add(param);
                param = new AdsParameter("BCKUSER", backupUser);
                cmdWrite.Parameters.Add(param);

                cmdWrite.ExecuteNonQuery();
                Logger.Request.Info(rqt);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateCommentFile appusrstatus: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATECOMMENTFILE | Error changing the comment in the table: {0}", application.Tables[1]);
                return null;
            }
            finally
            {
            }

            // The trace row gets a new GUID as its ID, action 'C' and a server timestamp. The
            // document ID is inserted as given, not upper-cased, while the update above matched it
            // case-insensitively.
            try
            {
                Guid guidRow = Guid.NewGuid();
                string rqt = string.Format("INSERT INTO {0} (ID, DOCID, ACTIONID, COMMENTS, CREATEDON, CREATEDBY, BACKUP) VALUES ('{1}', '{2}', 'C', :COMMENT, CURRENT_TIMESTAMP(), '{3}', '{4}')", application.Tables[3], guidRow.ToString(), EscapeSql(guid), EscapeSql(pcid), EscapeSql(backupUser));
                AdsCommand cmdWriteRow = new AdsCommand(rqt, Connection);

                byte[] commentByte = Encoding.Convert(Encoding.UTF8, localEncoding, Encoding.UTF8.GetBytes(comment));
                AdsParameter param = new AdsParameter("COMMENT", DbType.Binary, commentByte.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, commentByte);

                cmdWriteRow.Parameters.Add(param);
                cmdWriteRow.ExecuteNonQuery();
                Logger.Request.Info(rqt);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateCommentFile Trace: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATECOMMENTFILE | Error creating a row in the table: {0}", application.Tables[3]);
                return null;
            }
            finally
            {
            }           

            // SQL select record

            AdsDataReader reader = null;
            try
            {
                // Document (E) joined with invoice data (Tables[4] as I), the caller's status row
                // (Tables[1] as A) and all trace rows (Tables[3] as T), newest trace first.
                // getItemTree reads document fields from the first row and one trace line from
                // every row.
                string rqt = string.Format("SELECT E.DOCID as E_DOCID, E.FILENAME as E_FILENAME, E.INTREF as E_INTREF, E.STATUS as E_STATUS, E.APPCIRCUITID as E_APPCIRCUITID, E.CID as E_CID, E.FILEDATE as E_FILEDATE, E.APPCOMMENTS as E_APPCOMMENTS, I.DBK as I_DBK, I.FYEAR as I_FYEAR, I.DOCNO as I_DOCNO, A.STATUS as A_STATUS, A.COMMENTS as A_COMMENTS , T.ACTIONID as T_ACTIONID, T.COMMENTS as T_COMMENTS, T.CREATEDON as T_CREATEDON, T.CREATEDBY as T_CREATEDBY, T.BACKUP as T_BACKUP FROM {0} as E LEFT JOIN {1} as I ON UPPER(E.DOCID) = UPPER(I.DOCID) LEFT JOIN {2} as A ON UPPER(E.DOCID) = UPPER(A.DOCID) FULL JOIN {3} as T ON UPPER(E.DOCID) = UPPER(T.DOCID) WHERE E.DOCID='{4}' AND A.CREATEDBY='{5}' ORDER BY T.CREATEDON DESC", application.Tables[0], application.Tables[4], application.Tables[1], application.Tables[3], EscapeSql(guid), EscapeSql(pcid));
                AdsCommand cmdRecord = new AdsCommand(rqt, Connection);

                DateTime dtBefore = DateTime.Now;
                reader = cmdRecord.ExecuteReader();
                Logger.Request.Info(rqt + " time : " + (DateTime.Now - dtBefore));

                // The tree is built while the reader is open. The finally block closes the reader
                // after getItemTree returns.
                return this.getItemTree(reader);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile select doc: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATEWORKFLOWFILE | Error during the select of the tables");
                return null;
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Stores a new CURRENTAPPLEVEL for the document (case-insensitive match) and returns true
        /// if any row changed. Database errors propagate to the caller.
        /// </summary>
        private bool UpdateLevel(MelvazoApplication application, int currentAppLevel, string guid)
        {
            AdsCommand cmd = new AdsCommand(string.Format("UPDATE {0} SET CURRENTAPPLEVEL=:CURRENTAPPLEVEL WHERE UPPER(DOCID)=:DOCID", application.Tables[0]), Connection);

            cmd.Parameters.Add(new AdsParameter("CURRENTAPPLEVEL", currentAppLevel));
            cmd.Parameters.Add(new AdsParameter("DOCID", guid.ToUpper()));

            return cmd.ExecuteNonQuery() > 0;
        }

    /// <summary>
    /// Records one approver action and recomputes the document state, in order: update the caller's
    /// status row (and a backup user's waiting row), insert a trace row, advance CURRENTAPPLEVEL
    /// through completed levels, count statuses, write the document status, then return the re-read
    /// Tree. Each step returns null on failure, with earlier writes kept.
    /// </summary>
    internal Tree UpdateWorkFlowFile(MelvazoApplication application, string PCID, string guid, string comment, bool valid, string backupUser, bool pressed)
        {
            bool isCommented = !string.IsNullOrEmpty(comment);
            if (string.IsNullOrEmpty(guid))
            {
                Logger.Error.Error("The given GUID is null. info of the request, PCID:'" + PCID + "', DATE:'" + DateTime.Now + "'");
                return null;
            }

            AdsDataReader reader = null;
            AdsCommand cmdWriteComment = new AdsCommand();
            AdsCommand cmdWriteRow = new AdsCommand();
            Encoding localEncoding = Encoding.GetEncoding(1252);
            // Update status file

            string status="W";
            // pressed false writes "W" (no decision). Trace rows with action W are shown with the
            // bobutil_cancel labels. Otherwise valid selects "V" (approve) or "R" (refuse).
            if (pressed)
            {
                if (valid)
                {
                    status = "V";
                }
                else
                {
                    status = "R";
                }
            }
            try
            {
                // The COMMENTS assignment and its parameter are added only for a non-empty
                // comment, so an empty comment keeps the stored one. The status letter comes from
                // the fixed set above and is inlined.
                string rqt = string.Format("UPDATE {0} SET MODIFIEDON=CURRENT_TIMESTAMP(), STATUS='{1}'" + (!string.IsNullOrEmpty(comment) ? ", COMMENTS=:COMMENT" : "") + ", BACKUP=:BCKUSER WHERE UPPER(DOCID)=:IDDOCUMENT AND UPPER(CREATEDBY)='{2}'", application.Tables[1], status, EscapeSql(PCID.ToUpper()));
                cmdWriteComment = new AdsCommand(rqt, Connection);

                // The conversion runs even for an empty comment. A null comment makes GetBytes
                // throw, so the method logs and returns null here.
                byte[] commentByte = Encoding.Convert(Encoding.UTF8, localEncoding, Encoding.UTF8.GetBytes(comment));
                AdsParameter param = null;
                if (!string.IsNullOrEmpty(comment))
                {
                    param = new AdsParameter("COMMENT", DbType.Binary, commentByte.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, commentByte);
                    cmdWriteComment.Parameters.Add(param);
                }
                param = new AdsParameter("IDDOCUMENT", guid.ToUpper());
                cmdWriteComment.Parameters.Add(param);
                param = new AdsParameter("BCKUSER", backupUser);
                cmdWriteComment.Parameters.Add(param);

                cmdWriteComment.ExecuteNonQuery();
                Logger.Request.Info(rqt);

                // When acting for a backup user, that user's own row for the document is also
                // given the new status and a cleared BACKUP, but only while it is still undecided
                // (empty, NULL or W). Otherwise it updates nothing, which is only logged.
                if (!string.IsNullOrEmpty(backupUser))
                {
                    string rqt2 = string.Format("UPDATE {0} SET MODIFIEDON=CURRENT_TIMESTAMP(), STATUS='{1}', BACKUP='' WHERE UPPER(DOCID)=:IDDOCUMENT AND (STATUS='' OR STATUS IS NULL OR UPPER(STATUS)='W') AND UPPER(CREATEDBY)='{2}'", application.Tables[1], status, EscapeSql(backupUser.ToUpper()));
                    AdsCommand cmdWriteComment2 = new AdsCommand(rqt2, Connection);

                    param = new AdsParameter("IDDOCUMENT", guid.ToUpper());
                    cmdWriteComment2.Parameters.Add(param);

                    if (cmdWriteComment2.ExecuteNonQuery() > 0)
                    {
                        Logger.Request.Info(rqt2);
                    }
                    else
                    {
                        Logger.Request.Info("No row update for this query: " + rqt2);
                    }
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile appusrstatus: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATEWORKFLOWFILE | Error when editing a row in the table: {0}", application.Tables[1]);
                return null;
            }
            finally
            {
                cmdWriteComment = null;
            }

            // Create a new row
            try
            {
                Guid guidRow = Guid.NewGuid();
                // The trace row stores the new status letter as its action, the caller as creator
                // and the backup user as given. The comment blob is written even when empty.
                string rqt = string.Format("INSERT INTO {0} (ID, DOCID, ACTIONID, COMMENTS, CREATEDON, CREATEDBY, BACKUP) VALUES ('{1}','{2}','{3}',:COMMENT,CURRENT_TIMESTAMP(),'{4}','{5}')", application.Tables[3], guidRow.ToString(), EscapeSql(guid), status, EscapeSql(PCID), EscapeSql(backupUser));
                cmdWriteRow = new AdsCommand(rqt, Connection);

                byte[] commentByte = Encoding.Convert(Encoding.UTF8, localEncoding, Encoding.UTF8.GetBytes(comment));
                AdsParameter param = new AdsParameter("COMMENT", DbType.Binary, commentByte.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, commentByte);

                cmdWriteRow.Parameters.Add(param);
                cmdWriteRow.ExecuteNonQuery();
                Logger.Request.Info(rqt);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATEWORKFLOWFILE | Error creating a row in the table : {0}", application.Tables[3]);
                return null;
            }
            finally
            {
            }

            // Read before the level loop because both the loop and the final status decision
            // depend on it. It is "ALL" unless the circuit stores another value.
            string validMethodCircuit = getValidMethodCircuit(application, guid.ToUpper());

            int docMaxAppLevel = 0;
            int currentAppLevel = 0;

            // Up current app. level
            try
            {
                // The document's highest and current approval levels drive the loop below. A
                // current level of -1 (NULL) is treated as level 1.
                docMaxAppLevel = getMaxLevelDocument(application, guid);
                currentAppLevel = getCurrentLevelDocument(application, guid);
                currentAppLevel = currentAppLevel == -1 ? 1 : currentAppLevel;

                // Single-level documents (max 1, or -1 when there are no rows) skip level
                // advancing entirely.
                if (docMaxAppLevel > 1)
                {
                    // Example: max 3, current 1. Level 1 has two V rows, so the non-V count is 0
                    // and level 2 is stored. Level 2 has W and V rows with method "ONE": one V is
                    // enough, so level 3 is stored. Level 3 has only W, so the loop stops at 3.
                    // When every level is done, the stored level ends at max + 1.
                    while (currentAppLevel <= docMaxAppLevel)
                    {
                        AdsCommand cmdWaitingCount = new AdsCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE UPPER(DOCID)=:DOCID AND (UPPER(STATUS)<>'V' OR UPPER(STATUS) IS NULL) AND APPLEVEL=:CURRENTAPPLEVEL", application.Tables[1]), Connection);
                        cmdWaitingCount.Parameters.Add(new AdsParameter("DOCID", guid.ToUpper()));
                        cmdWaitingCount.Parameters.Add(new AdsParameter("CURRENTAPPLEVEL", currentAppLevel));

                        // Counts rows at this level that are not validated, including NULL status.
                        // Zero means the level is complete.
                        if ((int)cmdWaitingCount.ExecuteScalar() == 0)    
                        {
                            currentAppLevel = currentAppLevel + 1;
                            UpdateLevel(application, currentAppLevel, guid.ToUpper());
                        }
                        else
                        {
                            // With "ONE", a single validation at the level completes it even while
                            // others are still waiting. With any other method the loop stops at
                            // the first incomplete level.
                            if (validMethodCircuit == "ONE")
                            {
                                AdsCommand cmdVCount = new AdsCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE UPPER(DOCID)=:DOCID AND (UPPER(STATUS)='V') AND APPLEVEL=:CURRENTAPPLEVEL", application.Tables[1]), Connection);
                                cmdVCount.Parameters.Add(new AdsParameter("DOCID", guid.ToUpper()));
                                cmdVCount.Parameters.Add(new AdsParameter("CURRENTAPPLEVEL", currentAppLevel));

                                if ((int)cmdVCount.ExecuteScalar() > 0)
                                {
                                    currentAppLevel = currentAppLevel + 1;
                                    UpdateLevel(application, currentAppLevel, guid.ToUpper());
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
                return null;
            }
            // Update doc's status
            int waitingCount = 0;
            int vCount = 0;
            int vCountMax = 0;
            int rCount = 0;

            try
            {
                // Four counts over all of the document's status rows, regardless of level: waiting
                // (W, empty or NULL), validated, validated at the last level, and refused. The
                // same GUID parameter object is added to each command.
                string rqt = string.Format("SELECT COUNT(*) FROM {0} E WHERE UPPER(DOCID)=:GUID AND (UPPER(STATUS)='W' OR STATUS='' OR STATUS IS NULL)", application.Tables[1]);
                AdsCommand cmdWaitingCount = new AdsCommand(rqt, Connection);
                AdsParameter param = new AdsParameter("GUID", guid.ToUpper());
                cmdWaitingCount.Parameters.Add(param);

                waitingCount = (int)cmdWaitingCount.ExecuteScalar();

                Logger.Request.Info(rqt + " : " + waitingCount);

                rqt = string.Format("SELECT COUNT(*) FROM {0} E WHERE UPPER(DOCID)=:GUID AND UPPER(STATUS)='V'", application.Tables[1]);
                AdsCommand cmdVCount = new AdsCommand(rqt, Connection);
                cmdVCount.Parameters.Add(param);

                vCount = (int)cmdVCount.ExecuteScalar();
                Logger.Request.Info(rqt + " : " + vCount);

                // docMaxAppLevel may be -1 here, in which case no row matches and vCountMax is 0.
                rqt = string.Format("SELECT COUNT(*) FROM {0} E WHERE UPPER(DOCID)=:GUID AND UPPER(STATUS)='V' AND APPLEVEL=:LASTLEVEL", application.Tables[1]);
                AdsCommand cmdVCountMax = new AdsCommand(rqt, Connection);
                cmdVCountMax.Parameters.Add(param);
                cmdVCountMax.Parameters.Add(new AdsParameter("LASTLEVEL", docMaxAppLevel));

                vCountMax = (int)cmdVCountMax.ExecuteScalar();
                Logger.Request.Info(rqt + " : " + vCountMax);

                rqt = string.Format("SELECT COUNT(*) FROM {0} E WHERE UPPER(DOCID)=:GUID AND (UPPER(STATUS)='R')", application.Tables[1]);
                AdsCommand cmdRCount = new AdsCommand(rqt, Connection);
                cmdRCount.Parameters.Add(param);

                rCount = (int)cmdRCount.ExecuteScalar();
                Logger.Request.Info(rqt + " : " + rCount);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile verifystatus Select: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATEWORKFLOWFILE | Error working in table: {0} et {1}", application.Tables[3], application.Tables[1]);
                return null;
            }
            finally
            {
                if (reader != null && !reader.IsClosed) reader.Close();
                reader = null;
            }

            // Worked cases: nothing waiting and no R gives V; nothing waiting and one R gives R.
            // Waiting with one R gives R. Waiting with V rows under "ALL" gives P. Under "ONE" it
            // gives V if a last-level row is V, else P. Waiting with no V and no R gives W.
            if (waitingCount == 0)
            {
                if (rCount > 0)
                {
                    status = "R";
                }
                else
                {
                    status = "V";
                }
            }
            else
            {
                if (rCount > 0)
                {
                    status = "R";
                }
                else if (vCount > 0)
                {
                    if (validMethodCircuit == "ALL")
                    {
                        status = "P";
                    }
                    else if (vCountMax > 0)
                    {
                        status = "V";
                    }
                    else
                    {
                        status = "P";
                    }
                }
                else
                {
                    status = "W";
                }
            }
            try
            {
                // The document row is written through a table-direct extended reader on a separate
                // connection built by BuildConnectionString, setting STATUS, MODIFIEDON and
                // MODIFIEDBY.
                using (AdsCommand cmdUpdate = new AdsCommand())
                {
                    AdsConnection connectionUpdate = new AdsConnection(this.BuildConnectionString());
                    cmdUpdate.Connection = connectionUpdate;

                    connectionUpdate.Open();
                    
                    cmdUpdate.CommandText = application.Tables[0];
                    cmdUpdate.CommandType = CommandType.TableDirect;
                    AdsExtendedReader reader3 = cmdUpdate.ExecuteExtendedReader();
                    // The filter compares DOCID exactly, unlike the UPPER comparisons elsewhere,
                    // so the stored ID must match guid's case.
                    reader3.Filter = string.Format("DOCID='{0}'", EscapeSql(guid));

                    // Only the first record passing the filter is changed. If none passes, the
                    // document status is left as it was and the method still continues.
                    if (reader3.Read())
                    {
                        reader3.SetString(reader3.GetOrdinal("STATUS"), status);
                        reader3.SetDateTime(reader3.GetOrdinal("MODIFIEDON"), DateTime.Now);
                        reader3.SetString(reader3.GetOrdinal("MODIFIEDBY"), PCID);
                    }

                    reader3.Close();

                    connectionUpdate.Close();
                }
               
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile verifystatus update: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATEWORKFLOWFILE | Error working in table: {0} et {1}", application.Tables[0], application.Tables[1]);
                return null;
            }
            // Return Object
            try
            {
                // Same read-back query as UpdateCommentFile. The returned Tree reflects the
                // statuses and trace rows just written.
                string rqt = string.Format("SELECT E.DOCID as E_DOCID, E.FILENAME as E_FILENAME, E.INTREF as E_INTREF, E.STATUS as E_STATUS, E.APPCIRCUITID as E_APPCIRCUITID, E.CID as E_CID, E.FILEDATE as E_FILEDATE, E.APPCOMMENTS as E_APPCOMMENTS, I.DBK as I_DBK, I.FYEAR as I_FYEAR, I.DOCNO as I_DOCNO, A.STATUS as A_STATUS, A.COMMENTS as A_COMMENTS , T.ACTIONID as T_ACTIONID, T.COMMENTS as T_COMMENTS, T.CREATEDON as T_CREATEDON, T.CREATEDBY as T_CREATEDBY, T.BACKUP as T_BACKUP FROM {0} as E LEFT JOIN {1} as I ON UPPER(E.DOCID) = UPPER(I.DOCID) LEFT JOIN {2} as A ON UPPER(E.DOCID) = UPPER(A.DOCID) FULL JOIN {3} as T ON UPPER(E.DOCID) = UPPER(T.DOCID) WHERE E.DOCID='{4}' AND A.CREATEDBY='{5}' ORDER BY T.CREATEDON DESC", application.Tables[0], application.Tables[4], application.Tables[1], application.Tables[3], EscapeSql(guid), EscapeSql(PCID));
                AdsCommand cmdRecord = new AdsCommand(rqt, Connection);

                DateTime dtBefore = DateTime.Now;
                
                reader = cmdRecord.ExecuteReader();
                
                Logger.Request.Info(rqt + " time : " + (DateTime.Now - dtBefore));
                
                return this.getItemTree(reader);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile select doc: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("UPDATEWORKFLOWFILE | Error during the select of the tables");
                return null;
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Returns the TALPHA1 value of the document's approval circuit, looked up in AC_TABLES by
        /// the document's APPCIRCUITID. An empty value, a missing document or circuit, or a query
        /// error all return "ALL". UpdateWorkFlowFile only checks for "ONE" and "ALL".
        /// </summary>
        private string getValidMethodCircuit(MelvazoApplication application, string DocId)
        {
            AdsDataReader readerRecord = null;
            try
            {
                // Unlike most queries here, this one names DM_DOC and AC_TABLES directly instead
                // of taking them from application.Tables.
                AdsCommand cmdRecord = new AdsCommand("SELECT T.TALPHA1 FROM DM_DOC AS D JOIN AC_TABLES as T ON (UPPER(D.APPCIRCUITID) = UPPER(T.TCODE) AND UPPER(T.TNAME) = 'APPCIRCUIT') WHERE UPPER(D.DOCID) = :DOCID", Connection);
                cmdRecord.Parameters.Add(new AdsParameter("DOCID", DocId.ToUpper()));
                readerRecord = cmdRecord.ExecuteReader();

                if (readerRecord.Read())
                {
                    string res = getData(readerRecord, "TALPHA1");
                    if (string.IsNullOrEmpty(res))
                    {
                        res = "ALL";
                    }
                    return res;
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
            }
            finally
            {
                if (readerRecord != null) readerRecord.Close();
            }
            return "ALL";
        }

        /// <summary>
        /// Builds a Tree from the joined document query of UpdateCommentFile and
        /// UpdateWorkFlowFile. The first row supplies document and user fields, and every row with
        /// a trace creator adds one HTML line to itemTree.comment, in the reader's order (newest
        /// first).
        /// </summary>
        private Tree getItemTree(AdsDataReader adsDbReader)
        {
            Encoding localEncoding = Encoding.GetEncoding(1252);


            Tree itemTree = new Tree();

            string commentHtml = "<div id='trace' class='clearfix'>";
            bool firstComment = true;

            string fieldPrefix = "E_";

            // Advances to the first row without checking the result. The do-while below then
            // starts on this row, so the first trace entry is included.
            adsDbReader.Read();

            itemTree.guid = getData(adsDbReader, fieldPrefix + "DOCID");
            itemTree.companyName = getData(adsDbReader, fieldPrefix + "CID"); ;
            itemTree.status = getData(adsDbReader, fieldPrefix + "STATUS");
            // APPCOMMENTS is a 1252-encoded blob. NULL becomes an empty appComment.
            byte[] appcommentBlob = adsDbReader.IsDBNull(adsDbReader.GetOrdinal(fieldPrefix + "APPCOMMENTS")) ? null : adsDbReader.GetBytes(adsDbReader.GetOrdinal(fieldPrefix + "APPCOMMENTS"));

            if (appcommentBlob != null)
            {
                itemTree.appComment = localEncoding.GetString(appcommentBlob);
            }
            else
            {
                itemTree.appComment = "";
            }

            itemTree.userstatus = getData(adsDbReader, "A_STATUS");
            byte[] appcommentUserBlob = adsDbReader.IsDBNull(adsDbReader.GetOrdinal("A_COMMENTS")) ? null : adsDbReader.GetBytes(adsDbReader.GetOrdinal("A_COMMENTS"));
            string appcommentUser = "";
            if (appcommentUserBlob != null)
            {
                // Newlines in the user's comment become the "{CR}" marker. Trace comments below
                // use "<br />" instead.
                appcommentUser = localEncoding.GetString(appcommentUserBlob).Replace("\n", "{CR}");
            }
            else
            {
                appcommentUser = "";
            }
            itemTree.commentUser = appcommentUser;
            do
            {
                // Rows with no trace creator come from the outer join when the document has no
                // trace rows, and produce no line.
                if (!string.IsNullOrEmpty(getData(adsDbReader, "T_CREATEDBY")))
                {
                    // The backup user is shown when one acted, otherwise the creator, in both
                    // cases through the cached name lookup.
                    string user = DecodeUserCode(string.IsNullOrEmpty(getData(adsDbReader, "T_BACKUP")) ? getData(adsDbReader, "T_CREATEDBY") : getData(adsDbReader, "T_BACKUP"));
                    DateTime createdOn = adsDbReader.IsDBNull(adsDbReader.GetOrdinal("T_CREATEDON")) ? DateTime.MinValue : adsDbReader.GetDateTime(adsDbReader.GetOrdinal("T_CREATEDON"));
                    string status = getData(adsDbReader, "T_ACTIONID");
                    byte[] commentBlob = adsDbReader.IsDBNull(adsDbReader.GetOrdinal("T_COMMENTS")) ? null : adsDbReader.GetBytes(adsDbReader.GetOrdinal("T_COMMENTS"));
                    string commentTxt = "";

                    bool isValid = true;
                    if (commentBlob != null)
                    {
                        commentTxt = localEncoding.GetString(commentBlob);
                        commentTxt = MelvazoUtils.ReplaceChar(commentTxt, false);
                    }
                    string textStatus = "";
                    // Only the first row that has a trace creator, which is the newest given the
                    // query order, gets the extra "bold" class.
                    string bold = firstComment ? "title bold" : "title";
                    if (status == "V")
                    {
                        // bold is never empty at this point, so " colorGreen" is always appended
                        // with its space.
                        bold += string.IsNullOrEmpty(bold) ? "colorGreen" : " colorGreen";
                        if (commentBlob != null)
                        {
                            textStatus = locRM.GetString("bobutil_validcomment");
                        }
                        else
                        {
                            textStatus = locRM.GetString("bobutil_valid");
                        }
                    }
                    else if (status == "R")
                    {
                        bold += string.IsNullOrEmpty(bold) ? "colorRed" : " colorRed";
                        if (commentBlob != null)
                        {
                            textStatus = locRM.GetString("bobutil_refusecomment");
                        }
                        else
                        {
                            textStatus = locRM.GetString("bobutil_refuse");
                        }
                    }
                    else if (status == "W")
                    {
                        if (commentBlob != null)
                        {
                            textStatus = locRM.GetString("bobutil_cancelcomment");
                        }
                        else
                        {
                            textStatus = locRM.GetString("bobutil_cancel");
                        }
                    }
                    else if (status == "C")
                    {
                        if (commentBlob != null)
                        {
                            textStatus = locRM.GetString("bobutil_comment");
                        }
                        else
                        {
                            isValid = false;
                        }
                    }

                    // Example line: "<div class='line clearfix'><p class='title bold
                    // colorGreen'>(timestamp)&nbsp;user&nbsp;label</p><p
                    // class='comment'>&nbsp;text</p></div>", followed by a separator div. Without
                    // a comment, the label is closed by "</p>" alone.
                    if (isValid)
                    {
                        if (commentBlob != null)
                        {
                            textStatus = textStatus + "</p><p class='comment'>&nbsp;" + commentTxt.Replace("\n", "<br />") + "</p>";
                        }
                        else
                        {
                            textStatus += "</p>";
                        }
                        commentHtml += "<div class='line clearfix'><p class='" + bold + "'>(" + createdOn.ToString(dateFormat) + ")&nbsp;" + user + "&nbsp;" + textStatus + "</div>";
                        commentHtml += "<div class='separator'></div>";
                    }
                    // Cleared after the first row with a creator, even when that row produced no
                    // line, so a skipped "C" row still uses up the bold styling.
                    firstComment = false;
                }
            } while (adsDbReader.Read());

            commentHtml += "</div>";
            itemTree.comment = commentHtml;

            return itemTree;
        }

        internal Dictionary<string, List<Tree>> getTree(MelvazoApplication application, string pcid, string todo, string guid, string companyName, bool filterW, bool filterV, bool filterR, string filterType, string filterText, string guidFocus)
        {
            Dictionary<string, string> circuitList = new Dictionary<string, string>();
            AdsCommand cmd = Connection.CreateCommand();
            AdsDataReader reader = null;
            AdsCommand cmdWrite = Connection.CreateCommand();
            AdsExtendedReader readerWrite = null;
            Dictionary<string, List<Tree>> tree = new Dictionary<string, List<Tree>>();

            bool test = true;

            Encoding localEncoding = Encoding.GetEncoding(1252);
            // Fill Circuits Dictionary

            string rqt = string.Format("SELECT * FROM {0} E WHERE UPPER(TNAME)='APPCIRCUIT'", application.Tables[2]);
            // Loads every approval circuit once so each node can show a circuit label instead of
            // its code.
            cmd = new AdsCommand(rqt, Connection);

            DateTime dtBefore = DateTime.Now;
            reader = cmd.ExecuteExtendedReader();
            Logger.Request.Info(rqt + " time : " + (DateTime.Now - dtBefore));

            string heading = "";
            // The first heading column is used when the user's language code equals the dossier's
            // LANGUAGE, otherwise the second.
            if (this.LanguageMelvazo == this.LanguageFolder)
            {
                heading = "HEADING1";
            }
            else
            {
                heading = "HEADING2";
            }

            while (reader.Read())
            {
                dtBefore = DateTime.Now;
                string key = getData(reader, "TCODE");
                string value = getData(reader, heading);
                if (string.IsNullOrEmpty(value))
                {
                    value = key;
                }
                // This runs before the try block: a duplicate TCODE makes Add throw
                // ArgumentException, which reaches the caller.
                circuitList.Add(key, value);
            }
            reader.Close();

            // Fill Tab
            if (test)
            {
                // The pieces are assembled later into the WHERE text: filtreApp holds circuit and
                // search terms, filtreUsr the status-row conditions, and filtreCus the final
                // document filter.
                string filtre = "";
                string filtreApp = "";
                string filtreUsr = "";
                string filtreCus = "";

                string colSelect = "";
                string colPlus = "";
                string tableCustom = "";
                string fieldPrefix = "";

                // In encrypted mode there are no joins and no aliases, colPlus becomes the index
                // name used as ActiveIndex, and filterText and the W/V/R user filters are not
                // turned into SQL.
                if (isEncrypt)
                {
                    colSelect = "";
                    colPlus = "IFILEDATE";
                }
                else
                {
                    colSelect = "E.";
                    fieldPrefix = "E_";
                    // Ordering by company, then document date, then DOCID, with trace newest
                    // first, keeps all rows of a document next to each other. The grouping loop
                    // relies on that.
                    colPlus = " ORDER BY E.CID, C.HDOCDATE DESC, E.DOCID, T.CREATEDON DESC";
                    // Each status row (A) is joined to its trace rows (T), the document (E),
                    // invoice data (I), the accounting history header (C, matched by year, journal
                    // and number) and the temporary document data (DT).
                    tableCustom = "LEFT JOIN dm_doctrace as T ON UPPER(A.DOCID) = UPPER(T.DOCID) ";
                    tableCustom = tableCustom + "LEFT JOIN dm_doc as E ON UPPER(A.DOCID) = UPPER(E.DOCID) ";
                    tableCustom = tableCustom + "LEFT JOIN dm_invdoc as I ON UPPER(A.DOCID) = UPPER(I.DOCID) ";
                    tableCustom = tableCustom + "LEFT JOIN ac_chisto as C ON UPPER(I.fyear) = UPPER(C.hfyear) AND UPPER(I.dbk) = UPPER(C.hdbk) AND I.docno = C.hdocno ";
                    tableCustom = tableCustom + "LEFT JOIN dm_doctemp as DT ON UPPER(A.DOCID) = UPPER(DT.DOCID) ";

                    // Inner query on the user-status table; filtreUsr is appended below to form
                    // its WHERE clause.
                    filtre = "SELECT * FROM dm_docappusrstatus WHERE ";

                    // filterText has the form "NAME=value|NAME=value", for example
                    // "CIRCUIT=X1|GLOBAL=abc". A null filterText throws here, outside the try.
                    // Values are compared with upper-cased columns, so they must already be upper
                    // case to match.
                    string[] filtreTable = filterText.Split(new char[] { '|' });

                    for (int i = 0; i < filtreTable.Length; i++)
                    {
                        string[] filtreTmp = filtreTable[i].Split(new char[] { '=' });
                        string filtreName = filtreTmp[0];
                        // A term without "=" gets an empty value. Only quote escaping is applied,
                        // and unknown names are ignored.
                        string filtreValue = EscapeSql(filtreTmp.Count() > 1 ? filtreTmp[1] : "");
                        switch (filtreName)
                        {
                            case "CIRCUIT":
                                // "{ALL}" is the ID of the first entry returned by GetCircuits,
                                // and means no circuit restriction.
                                if (filtreValue != "{ALL}")
                                {
                                    filtreApp = filtreApp + "(UPPER(" + colSelect + "APPCIRCUITID) = '" + filtreValue + "') AND ";
                                }
                                break;
                            case "GLOBAL":
                                if (!string.IsNullOrEmpty(filtreValue))
                                {
                                    // The search text is matched as a substring of the file name,
                                    // company code and several history fields, and through
                                    // CONTAINS against the comments and full-text content columns.
                                    filtreApp = filtreApp + "(UPPER(" + colSelect + "FILENAME) LIKE '%" + filtreValue + "%' OR CONTAINS(" + colSelect + "APPCOMMENTS,'*" + filtreValue + "*') OR UPPER(" + colSelect + "CID) LIKE '%" + filtreValue + "%' OR CONTAINS(" + colSelect + "DOCFTCONTENT,'*" + filtreValue + "*') OR UPPER(C.HFYEAR) LIKE '%" + filtreValue + "%' OR UPPER(C.HDBK) LIKE '%" + filtreValue + "%' OR UPPER(C.HDBTYPE) LIKE '%" + filtreValue + "%' OR UPPER(C.HREMINT) LIKE '%" + filtreValue + "%' OR UPPER(C.HREMEXT) LIKE '%" + filtreValue + "%') AND ";
                                }
                                break;
                        }
                    }

                    // With no status box ticked, the caller's pcid is not used: the inner query
                    // compares CREATEDBY with a fixed literal.
                    if (filterW == false && filterV == false && filterR == false)
                    {
                        filtreUsr = filtreUsr + "(UPPER(CREATEDBY)='torvetix')";
                    }
                    else
                    {
                        // With some boxes ticked, waiting rows (W, empty, NULL) are always
                        // included, plus V and/or R as selected. Example with only V: "(
                        // UPPER(STATUS)='W' OR UPPER(STATUS)='' OR UPPER(STATUS) IS NULL OR
                        // UPPER(STATUS)='V' ) AND (UPPER(CREATEDBY)='U1')".
                        if (!(filterW == true && filterV == true && filterR == true))
                        {
                            filtreUsr = filtreUsr + "( UPPER(STATUS)='W' OR UPPER(STATUS)='' OR UPPER(STATUS) IS NULL ";
                            if (filterV == true) filtreUsr = filtreUsr + "OR UPPER(STATUS)='V' ";
                            if (filterR == true) filtreUsr = filtreUsr + "OR UPPER(STATUS)='R' ";
                            filtreUsr = filtreUsr + ") AND ";
                        }

                        // pcid is escaped but not upper-cased, so it must already be upper case to
                        // match UPPER(CREATEDBY).
                        filtreUsr = filtreUsr + "(UPPER(CREATEDBY)='" + EscapeSql(pcid) + "')";
                    }

                    filtre = filtre + filtreUsr;
                }

                // The DOCID condition is always present, so the filters appended below can all
                // start with AND.
                filtreCus = filtreApp + "((UPPER(E.DOCID) > '') OR (E.DOCID IS NOT NULL)) ";
                // In the single-company view, the document given by guid is excluded; guid must
                // then be non-null because ToUpper is called on it.
                if (companyName != null)
                {
                    //For the tree
                    filtreCus = filtreCus + "AND UPPER(" + colSelect + "CID)='" + EscapeSql(companyName.ToUpper()) + "' AND UPPER(" + colSelect + "DOCID)<>'" + EscapeSql(guid.ToUpper()) + "' ";
                }
                DateTime? filtreDate = null;
                // Only "1", "3", "6" and "12" add the window. The cutoff is bound as :docdate and
                // compared with the history document date, so rows without history data fail it.
                // "all", "true" and other values add nothing.
                switch (todo)
                {
                    case "1":
                        filtreCus = filtreCus + " AND (C.HDOCDATE > :docdate)";
                        filtreDate = DateTime.Now.AddMonths(-1);
                        break;
                    case "3":
                        filtreCus = filtreCus + " AND (C.HDOCDATE > :docdate)";
                        filtreDate = DateTime.Now.AddMonths(-3);
                        break;
                    case "6":
                        filtreCus = filtreCus + " AND (C.HDOCDATE > :docdate)";
                        filtreDate = DateTime.Now.AddMonths(-6);
                        break;
                    case "12":
                        filtreCus = filtreCus + " AND (C.HDOCDATE > :docdate)";
                        filtreDate = DateTime.Now.AddMonths(-12);
                        break;
                    case "all":
                        break;
                }

                string filtreStatus = "";

                // Each selected filter contributes " OR (...)" comparing the document's current
                // level and status with the user's row: W means waiting at the current level, V
                // means already past or validated, R means refused at or before the user's level.
                if (filterW)
                {
                    filtreStatus += " OR ((E.CURRENTAPPLEVEL = A.APPLEVEL) AND ((E.STATUS = 'W') OR (E.STATUS = 'P')) AND (UPPER(A.STATUS) = 'W' OR UPPER(A.STATUS) = '' OR UPPER(A.STATUS) IS NULL))";
                }
                if (filterV)
                {
                    filtreStatus += " OR ((E.CURRENTAPPLEVEL > A.APPLEVEL) OR (E.STATUS = 'V') OR ((E.CURRENTAPPLEVEL = A.APPLEVEL) AND (UPPER(A.STATUS) = 'V')))";
                }

                if (filterR)
                {
                    filtreStatus += " OR ((E.CURRENTAPPLEVEL <= A.APPLEVEL) AND (E.STATUS = 'R'))";
                }

                // Remove(0, 4) strips the leading " OR ": " OR (a) OR (b)" becomes "(a) OR (b)",
                // wrapped in AND (...).
                if (filtreStatus != "")
                    filtreCus += " AND (" + filtreStatus.Remove(0, 4) + ")";

                // =================================================
                // =============== MAIN REQUEST EXECUTION===========
                // =================================================
                try
                {
                    // Encrypted documents are read table-direct from Tables[0] on a separate
                    // connection, with filtreCus as the reader filter and the IFILEDATE index for
                    // ordering. That connection is closed only on the success path near the end.
                    if (isEncrypt)
                    {
                        cmd = new AdsCommand(application.Tables[0], new AdsConnection(this.BuildConnectionString()));
                        cmd.Connection.Open();
                        cmd.CommandType = CommandType.TableDirect;

                        dtBefore = DateTime.Now;
                        
                        reader = cmd.ExecuteExtendedReader();

                        ((AdsExtendedReader)reader).Filter = filtreCus;
                        ((AdsExtendedReader)reader).ActiveIndex = colPlus;

                        Logger.Request.Info("Table: " + application.Tables[0] + ", WHERE: " + filtreCus + ", INDEX: " + colPlus + " time : " + (DateTime.Now - dtBefore));
                    }
                    else
                    {
                        // Every column gets a prefix alias such as E_ or A_, which the getData
                        // calls below use. The inner query becomes the derived table A.
                        rqt = string.Format("SELECT E.DOCID as E_DOCID, E.FILENAME as E_FILENAME, E.INTREF as E_INTREF, E.STATUS as E_STATUS, E.APPCIRCUITID as E_APPCIRCUITID, UPPER(E.CID) as E_CID, E.FILEDATE as E_FILEDATE, E.APPCOMMENTS as E_APPCOMMENTS, E.FILESIZE as E_FILESIZE, E.BCODE as E_BCODE, E.CURRENTAPPLEVEL as E_CURRENTAPPLEVEL, I.DBK as I_DBK, I.FYEAR as I_FYEAR, I.DOCNO as I_DOCNO, C.HSTATUS as C_HSTATUS, C.HDOCDATE as C_HDOCDATE, C.HDUEDATE as C_HDUEDATE, A.STATUS as A_STATUS, A.COMMENTS as A_COMMENTS, A.LASTREAD as A_LASTREAD, T.ACTIONID as T_ACTIONID, T.COMMENTS as T_COMMENTS, T.CREATEDON as T_CREATEDON, T.CREATEDBY as T_CREATEDBY, T.BACKUP as T_BACKUP, DT.DUEDATE as DT_DUEDATE FROM ({0}) as A {1} WHERE {2} {3}", filtre, tableCustom, filtreCus, colPlus);
                        cmd = new AdsCommand(rqt, Connection);
                        // The :docdate parameter is added only when a date window was chosen,
                        // matching the clause added above.
                        if (filtreDate != null) { cmd.Parameters.Add(new AdsParameter("docdate", filtreDate)); }

                        dtBefore = DateTime.Now;
                        reader = cmd.ExecuteReader();
                        Logger.Request.Info(rqt + " | time : " + (DateTime.Now - dtBefore));
                    }

                    Tree node = new Tree();
                    List<Tree> companyNodes = new List<Tree>();
                    string nodeGuid = "";
                    bool skipLine = true;
                    bool editCommentTrace = true;

                    string commentHtml = "<div id='trace' class='clearfix'>";
                    bool focusset = false;

                    Dictionary<string, DateTime> updateHistoryList = new Dictionary<string, DateTime>();
                    Dictionary<string, List<string>> userstatusList = new Dictionary<string, List<string>>();
                    List<string> docList = new List<string>();
                    // First pass: collects the upper-cased IDs of every listed document so the two
                    // batch queries below need one round trip each instead of one per document.
                    while (reader.Read()) {
                        string uguid = getData(reader, fieldPrefix + "DOCID");
                        if (!docList.Contains(uguid)) {
                            docList.Add(uguid.ToUpper());
                        }
                    }
                    if (docList.Count > 0) {
                        // For each document, the latest date on which someone other than the
                        // caller left a comment. It is compared with the caller's LASTREAD to show
                        // the unread-comment marker.
                        string rqt2 = string.Format("SELECT DOCID, MAX(CREATEDON) as CREATEDATE FROM {0} WHERE COMMENTS IS NOT NULL AND UPPER(CREATEDBY)<>'" + EscapeSql(pcid) + "' AND UPPER(DOCID) IN(" + MelvazoUtils.SplitListForIn(docList) + ") GROUP BY DOCID", application.Tables[3]);
                        AdsCommand cmd2 = new AdsCommand(rqt2, Connection);

                        dtBefore = DateTime.Now;
                        AdsDataReader readerDateHistory = cmd2.ExecuteReader();
                        Logger.Request.Info(rqt2 + " | time : " + (DateTime.Now - dtBefore));
                        while (readerDateHistory.Read()) {
                            updateHistoryList.Add(getData(readerDateHistory, "DOCID"), getDate(readerDateHistory, "CREATEDATE"));
                        }
                        readerDateHistory.Close();
                    }
                    if (docList.Count > 0)
                    {
                        // For each document, the codes of all users with a status row. The count
                        // becomes the badge on the node.
                        string rqt2 = "SELECT DOCID, CREATEDBY FROM DM_DOCAPPUSRSTATUS WHERE UPPER(DOCID) IN(" + MelvazoUtils.SplitListForIn(docList) + ") ORDER BY DOCID";
                        AdsCommand cmd2 = new AdsCommand(rqt2, Connection);

                        dtBefore = DateTime.Now;
                        AdsDataReader readerDateHistory = cmd2.ExecuteReader();
                        Logger.Request.Info(rqt2 + " | time : " + (DateTime.Now - dtBefore));
                        while (readerDateHistory.Read())
                        {
                            string kguid = getData(readerDateHistory, "DOCID");
                            string kuser = getData(readerDateHistory, "CREATEDBY");
                            List<string> val = new List<string>();
                            if (userstatusList.ContainsKey(kguid))
                            {
                                val = userstatusList[kguid];
                            }
                            else
                            {
                                userstatusList.Add(kguid, val);
                            }
                            val.Add(kuser);
                        }
                        readerDateHistory.Close();
                    }

                    // The command is executed again to iterate the same result a second time, now
                    // building nodes.
                    reader.Close();
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string filname = "";
                        string uguid = getData(reader, fieldPrefix + "DOCID");
                        string unCID = getData(reader, fieldPrefix + "CID");

                        // A change of DOCID ends the previous document. A node that never got a
                        // guid (its first row was filtered out) is removed from its company list,
                        // and the company key is removed too when that list becomes empty.
                        // Otherwise the node's trace HTML is closed and a new node is started.
                        if (!string.IsNullOrEmpty(nodeGuid) && nodeGuid != uguid)
                        {
                            if (string.IsNullOrEmpty(node.guid) && companyNodes != null)
                            {
                                companyNodes.Remove(node);
                                if (companyNodes.Count == 0 && tree != null && tree.Count != 0)
                                {
                                    tree.Remove(node.companyName);
                                }
                            }
                            else
                            {
                                commentHtml += "</div>";
                                node.comment = commentHtml;
                                node = new Tree();
                                commentHtml = "<div id='trace' class='clearfix'>";
                            }
                            skipLine = true;
                            editCommentTrace = true;
                        }
                        else if (!string.IsNullOrEmpty(nodeGuid) && nodeGuid == uguid)
                        {
                            // A further row of the same document only adds a trace line.
                            // editCommentTrace false keeps those lines out of bold.
                            skipLine = false;
                            editCommentTrace = false;
                        }

                        // First row of a document: the node is attached to its company list,
                        // creating the list if needed, before the row filters below run. That is
                        // why an unfilled node may have to be removed later.
                        if (skipLine)
                        {
                            nodeGuid = uguid;
                            companyNodes = new List<Tree>();
                            // getData never returns null, so this condition always holds and every
                            // node is attached.
                            if (unCID != null)
                            {
                                if (tree.ContainsKey(unCID))
                                {
                                    companyNodes = tree[unCID];
                                }
                                else
                                {
                                    tree.Add(unCID, companyNodes);
                                }
                                companyNodes.Add(node);
                                node.companyName = unCID;
                            }
                        }
                        
                        // If Case for hide bad result, case single user
                        if (!isEncrypt)
                        {
                            // histostatus comes from the accounting history header and ustatus
                            // from the document's overall status (E_STATUS in this mode).
                            string histostatus = getData(reader, "C_HSTATUS");
                            string ustatus = getData(reader, fieldPrefix + "STATUS");
                            // To-do view: a row is dropped when its history status is "T" and the
                            // document status is non-empty and neither W nor P. The history view
                            // keeps only documents whose status is V or R.
                            if (todo == "true")
                            {
                                if (histostatus.ToUpper() == "T" && !string.IsNullOrEmpty(ustatus) && ustatus.ToUpper() != "W" && ustatus.ToUpper() != "P")
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (ustatus.ToUpper() != "V" && ustatus.ToUpper() != "R")
                                {
                                    continue;
                                }
                            }
                        }

                        if (skipLine) {
                            if (isEncrypt)
                            {
                                // Encrypted mode has no joins, so invoice and history data come
                                // from one query per document, on Tables[4] joined to Tables[5].
                                rqt = string.Format("SELECT * FROM {0} E LEFT JOIN {1} C ON UPPER(C.HFYEAR)=UPPER(E.FYEAR) AND UPPER(C.HDBK)=UPPER(E.DBK) AND C.HDOCNO=E.DOCNO WHERE UPPER(E.DOCID)='{2}'", application.Tables[4], application.Tables[5], EscapeSql(getData(reader, "DOCID").ToUpper()));
                                AdsCommand cmdCustom = new AdsCommand(rqt, Connection);

                                dtBefore = DateTime.Now;
                                AdsDataReader readerCustom = cmdCustom.ExecuteReader();
                                Logger.Request.Info(rqt + " time : " + (DateTime.Now - dtBefore));

                                // Worked cases: a row found in the to-do view is dropped when
                                // HSTATUS is "T". A row found in the history view is dropped
                                // unless HSTATUS is "T". No row in the history view drops the
                                // document, and no row in the to-do view keeps it.
                                bool hasRead = readerCustom.Read();

                                if (hasRead && todo == "true")
                                {
                                    if (getData(readerCustom, "HSTATUS").ToUpper() == "T")
                                    {
                                        continue;
                                    } 
                                }
                                else if(hasRead && todo != "true")
                                {
                                    if (getData(readerCustom, "HSTATUS").ToUpper() != "T")
                                    {
                                        continue;
                                    }
                                }
                                else if(!hasRead && todo != "true")
                                {
                                    continue;
                                }

                                // getData returns "" on a reader without rows, so this is true
                                // whenever hasRead is false. The composed name is therefore used
                                // exactly when the invoice row was found.
                                if (!hasRead && (string.IsNullOrEmpty(getData(readerCustom, "DBK")) || string.IsNullOrEmpty(getData(readerCustom, "FYEAR")) || getInt(readerCustom, "DOCNO") != -1))
                                {
                                    filname = getData(reader, "FILENAME");
                                    filname = Path.GetFileNameWithoutExtension(filname);
                                }
                                else
                                {
                                    DateTime invDate = reader.IsDBNull(reader.GetOrdinal("FILEDATE")) ? DateTime.MinValue : reader.GetDateTime(reader.GetOrdinal("FILEDATE"));
                                    // Example: DBK "X", FYEAR "F", DOCNO 12 and a file date on day
                                    // 5 of month 3 give "X - F - 12 - 05/03/" followed by the
                                    // year's last two digits, since Remove(0, 2) drops the first
                                    // two.
                                    filname = getData(readerCustom, "DBK") + " - " + getData(readerCustom, "FYEAR") + " - " + (readerCustom.IsDBNull(readerCustom.GetOrdinal("DOCNO")) ? "0" : readerCustom.GetValue(readerCustom.GetOrdinal("DOCNO")).ToString()) + " - " + (invDate.Day.ToString().Length != 1 ? invDate.Day.ToString() : "0" + invDate.Day) + "/" + (invDate.Month.ToString().Length != 1 ? invDate.Month.ToString() : "0" + invDate.Month) + "/" + invDate.Year.ToString().Remove(0, 2);
                                }
                            }
                            else
                            {
                                // The composed name needs journal, year, a number and a history
                                // document date. If any is missing, the file name without
                                // extension is shown instead.
                                if (string.IsNullOrEmpty(getData(reader, "I_DBK")) || string.IsNullOrEmpty(getData(reader, "I_FYEAR")) || getInt(reader, "I_DOCNO") == -1 || reader.IsDBNull(reader.GetOrdinal("C_HDOCDATE")))
                                {
                                    filname = getData(reader, "E_FILENAME");
                                    filname = Path.GetFileNameWithoutExtension(filname);
                                }
                                else
                                {
                                    DateTime invDate = reader.IsDBNull(reader.GetOrdinal("C_HDOCDATE")) ? DateTime.MinValue : reader.GetDateTime(reader.GetOrdinal("C_HDOCDATE"));
                                    // Same layout as the encrypted name, but dated by the history
                                    // document date and with the full four-digit year.
                                    filname = getData(reader, "I_DBK") + " - " + getData(reader, "I_FYEAR") + " - " + (reader.IsDBNull(reader.GetOrdinal("I_DOCNO")) ? "0" : reader.GetValue(reader.GetOrdinal("I_DOCNO")).ToString()) + " - " + (invDate.Day.ToString().Length != 1 ? invDate.Day.ToString() : "0" + invDate.Day) + "/" + (invDate.Month.ToString().Length != 1 ? invDate.Month.ToString() : "0" + invDate.Month) + "/" + invDate.Year.ToString();
                                }
                            }

                            // From here on the node counts as filled: its guid is non-empty, so it
                            // survives the empty-node removal.
                            node.guid = uguid;
                            node.filename = getData(reader, fieldPrefix + "FILENAME");
                            node.name = filname;
                            DateTime filedate = getDate(reader, fieldPrefix + "FILEDATE");
                            // MinValue (NULL) becomes "", otherwise an ISO-like "yyyy-MM-dd
                            // HH:mm:ss" text independent of culture. FILESIZE -1 (NULL) likewise
                            // becomes "".
                            node.filedate = filedate == DateTime.MinValue ? "" : filedate.ToString("yyyy-MM-dd HH:mm:ss");
                            int filesize = getInt(reader, fieldPrefix + "FILESIZE");
                            node.filesize = filesize == -1 ? "" : filesize.ToString();
                            node.bcode = getData(reader, fieldPrefix + "BCODE");
                            
                            node.status = getData(reader, fieldPrefix + "STATUS");
                            node.context = getData(reader, fieldPrefix + "INTREF");
                            node.circuitId = getData(reader, fieldPrefix + "APPCIRCUITID");
                            // A NULL level is stored as the text "-1".
                            node.currentapplevel = getInt(reader, fieldPrefix + "CURRENTAPPLEVEL").ToString();
                            string circuitName = "";
                            // An unknown circuit code shows the code itself.
                            if (circuitList.TryGetValue(node.circuitId, out circuitName))
                            {
                                node.circuitName = circuitName;
                            }
                            else
                            {
                                node.circuitName = node.circuitId;
                            }
                            node.companyName = unCID;
                            byte[] appcommentBlob = reader.IsDBNull(reader.GetOrdinal(fieldPrefix + "APPCOMMENTS")) ? null : reader.GetBytes(reader.GetOrdinal(fieldPrefix + "APPCOMMENTS"));
                            
                            if (appcommentBlob != null)
                            {
                                node.appComment = localEncoding.GetString(appcommentBlob);
                            }
                            else
                            {
                                node.appComment = "";
                            }

                            // With guidFocus, only the matching node is marked. Without it, the
                            // first node built is marked, even if that node is removed later.
                            if (!string.IsNullOrEmpty(guidFocus))
                            {
                                if (node.guid == guidFocus)
                                {
                                    node.focus = "true";
                                    focusset = true;
                                }
                                else
                                {
                                    node.focus = "false";
                                }
                            }
                            else
                            {
                                if (!focusset)
                                {
                                    node.focus = "true";
                                    focusset = true;
                                }
                                else
                                {
                                    node.focus = "false";
                                }
                            }

                            // dateHistory stays null when no other user has commented on the
                            // document.
                            DateTime? dateLastRead = null;
                            DateTime? dateHistory = null;
                            if (updateHistoryList.ContainsKey(node.guid)) {
                                dateHistory = updateHistoryList[node.guid];
                            }
                            try
                            {
                                // Any failure reading A_LASTREAD, such as a missing column, is
                                // swallowed and leaves dateLastRead null, which turns off the bold
                                // and unread-comment logic below.
                                dateLastRead = getDate(reader, "A_LASTREAD");
                            }
                            catch (Exception te)
                            {
                            }

                            string appcomment = "";
                            string userStatus = "";

                            string status;
                            // In encrypted mode the caller's status row is fetched per document,
                            // limited to the selected statuses. W includes empty and NULL.
                            if (isEncrypt)
                            {
                                status = "";

                                if (filterW)
                                {
                                    if (!string.IsNullOrEmpty(status)) status = status + "OR ";
                                    else status = " AND (";
                                    status = status + "UPPER(STATUS)='W' OR STATUS='' OR STATUS IS NULL ";
                                }
                                if (filterV)
                                {
                                    if (!string.IsNullOrEmpty(status)) status = status + "OR ";
                                    else status = " AND (";
                                    status = status + "UPPER(STATUS)='V' ";
                                }
                                if (filterR)
                                {
                                    if (!string.IsNullOrEmpty(status)) status = status + "OR ";
                                    else status = " AND (";
                                    status = status + "UPPER(STATUS)='R' ";
                                }
                                if (!string.IsNullOrEmpty(status)) status = status + ") ";

                                // With no box ticked, a fixed status value is required instead, so
                                // the query normally finds no row.
                                if (string.IsNullOrEmpty(status))
                                {
                                    status = " AND STATUS='Z' ";
                                }

                                string rqt2 = string.Format("SELECT * FROM {0} E  WHERE UPPER(E.DOCID)='{1}' AND UPPER(E.CREATEDBY)='{2}'" + status, application.Tables[1], EscapeSql(node.guid.ToUpper()), EscapeSql(pcid.ToUpper()));
                                AdsCommand cmd2 = new AdsCommand(rqt2, Connection);

                                dtBefore = DateTime.Now;
                                readerWrite = cmd2.ExecuteExtendedReader();
                                Logger.Request.Info(rqt2 + " time : " + (DateTime.Now - dtBefore));

                                try
                                {
                                    if (readerWrite.Read())
                                    {
                                        string st = getData(readerWrite, "STATUS");
                                        byte[] commentBlob2 = readerWrite.IsDBNull(readerWrite.GetOrdinal("COMMENTS")) ? null : readerWrite.GetBytes(readerWrite.GetOrdinal("COMMENTS"));

                                        userStatus = st;
                                        if (commentBlob2 != null)
                                        {
                                            appcomment = localEncoding.GetString(commentBlob2).Replace("\n", "{CR}");
                                        }
                                        else
                                        {
                                            appcomment = "";
                                        }
                                    }
                                    else
                                    {
                                        // No matching status row for the caller ends processing of
                                        // this row; the finally block still closes readerWrite.
                                        continue;
                                    }
                                }
                                catch(Exception ee){
                                    Logger.Instance.Error(ee);
                                }
                                finally
                                {
                                    readerWrite.Close();
                                }
                            }
                            else
                            {
                                // In joined mode the caller's status and comment are already in
                                // the A_ columns.
                                status = getData(reader, "A_STATUS");
                                byte[] commentBlob2 = reader.IsDBNull(reader.GetOrdinal("A_COMMENTS")) ? null : reader.GetBytes(reader.GetOrdinal("A_COMMENTS"));

                                userStatus = status;
                                if (commentBlob2 != null)
                                {
                                    appcomment = localEncoding.GetString(commentBlob2).Replace("\n", "{CR}");
                                }
                                else
                                {
                                    appcomment = "";
                                }
                            }


                            node.userstatus = userStatus;

                            string default_left = "";
                            string default_right = "";
                            string default_text = "";
                            string default_class = "";
                            string default_value = "";
                            string default_attributes = "";


                            // The badge shows the number of assigned users, capped in display: 3
                            // users show "3" with class subIndex, while 5 users show "4+" with
                            // class subIndex2. A document with no status rows has no entry, and
                            // the lookup then throws, which the outer catch turns into a null
                            // result.
                            List<string> subusers = userstatusList[node.guid];
                            node.nbrUser = subusers.Count.ToString();
                            if (subusers.Count > 4)
                            {
                                default_left = "4+";
                                default_class = "subIndex2";
                            }
                            else
                            {
                                default_left = node.nbrUser;
                                default_class = "subIndex";
                            }

                            // Badges of documents the caller has not approved (empty, W or R) get
                            // the colorWhite class as well.
                            if (string.IsNullOrEmpty(node.userstatus) || node.userstatus.ToUpper() == "W" || node.userstatus.ToUpper() == "R")
                            {
                                default_class += " colorWhite";
                            }

                            // To-do view: the icon follows the caller's own status. An empty
                            // status counts as waiting. P has no icon in this view.
                            if (todo == "true")
                            {
                                if (node.userstatus == "V")
                                {
                                    node.iconCls = "tree-leaf-VALID";
                                }
                                else if (node.userstatus == "R")
                                {
                                    node.iconCls = "tree-leaf-REFUSE";
                                }
                                else if (node.userstatus == "W" || string.IsNullOrEmpty(node.userstatus))
                                {
                                    node.iconCls = "tree-leaf-WAITING";
                                }

                                // The due date comes from the accounting history, or from the
                                // temporary document data when that is missing. MinValue means
                                // neither is set.
                                DateTime docDateLimite = DateTime.MinValue;

                                docDateLimite = getDate(reader, "C_HDUEDATE");
                                if (docDateLimite == DateTime.MinValue)
                                {
                                    docDateLimite = getDate(reader, "DT_DUEDATE");
                                }

                                string textDay = "";
                                if (docDateLimite != DateTime.MinValue)
                                {
                                    // With UrgentDay 3: due in 2 days 5 hours is before now + 3
                                    // days, so it turns red and shows "2". Due in 10 hours shows
                                    // "0". Overdue is red with no number. Due in 4 days is neither
                                    // red nor numbered.
                                    if (docDateLimite.CompareTo(DateTime.Now.AddDays(UrgentDay)) < 0)
                                    {
                                        default_text = " colorRed";

                                        if (docDateLimite.CompareTo(DateTime.Now) < 0)
                                        {
                                            textDay = "";
                                        }
                                        else
                                        {
                                            TimeSpan ts = docDateLimite - DateTime.Now;
                                            textDay = ts.Days.ToString();
                                        }
                                    }
                                }
                                node.nbrDueDays = textDay;

                                // A NULL LASTREAD (never opened, MinValue from getDate) puts the
                                // name in bold. An opened document only carries the red class when
                                // urgent.
                                if (dateLastRead == DateTime.MinValue)
                                {
                                    default_value = " class='bold" + default_text + "'";
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(default_text))
                                    {
                                        default_value = " class='" + default_text + "'";
                                    }
                                }

                                // The marker appears when another user commented after the caller
                                // last read the document. A never-read document (MinValue) with
                                // any such comment also qualifies.
                                if (dateLastRead != null && dateHistory != null && dateHistory > dateLastRead)
                                {
                                    default_right = "<span class='unreadComment'></span>";
                                }
                            }
                            else
                            {
                                // History view: the icon follows the caller's status, and P gets
                                // its own partial icon. An empty status gets no icon.
                                if (node.userstatus == "V")
                                {
                                    node.iconCls = "tree-leaf-VALID";
                                }
                                else if (node.userstatus == "R")
                                {
                                    node.iconCls = "tree-leaf-REFUSE";
                                }
                                else if (node.userstatus == "P")
                                {
                                    node.iconCls = "tree-leaf-PARTIAL";
                                }
                                else if (node.userstatus == "W")
                                {
                                    node.iconCls = "tree-leaf-WAITING";
                                }
                            }
                            
                            node.leaf = true;
                            // Example: "<span class='subIndex colorWhite'>2</span><span
                            // id='GUID'><span class='bold'>name</span>marker</span>". SetRead
                            // later clears the bold by setting LASTREAD.
                            node.text = "<span class='" + default_class + "'>" + default_left + "</span><span" + default_attributes + " id='" + node.guid + "'><span" + default_value + ">" + node.name + "</span>" + default_right + "</span>";

                            node.commentUser = appcomment;
                        }

                        // Encrypted mode reads the document's trace rows in a separate query,
                        // newest first. Only rows passing the filters reach this point, so each
                        // kept document's history is read once.
                        if (isEncrypt)
                        {
                            string rqt2 = string.Format("SELECT * FROM {0} E WHERE UPPER(E.DOCID)='{1}' ORDER BY CREATEDON desc", application.Tables[3], EscapeSql(node.guid.ToUpper()));
                            AdsCommand cmd2 = new AdsCommand(rqt2, Connection);

                            dtBefore = DateTime.Now;
                            readerWrite = cmd2.ExecuteExtendedReader();
                            Logger.Request.Info(rqt2 + " time : " + (DateTime.Now - dtBefore));
                            while (readerWrite.Read())
                            {
                                string user = DecodeUserCode(string.IsNullOrEmpty(getData(readerWrite, "BACKUP")) ? getData(readerWrite, "CREATEDBY") : getData(readerWrite, "BACKUP"));
                                DateTime createdOn = readerWrite.IsDBNull(readerWrite.GetOrdinal("CREATEDON")) ? DateTime.MinValue : readerWrite.GetDateTime(readerWrite.GetOrdinal("CREATEDON"));
                                string status = getData(readerWrite, "ACTIONID");
                                byte[] commentBlob3 = readerWrite.IsDBNull(readerWrite.GetOrdinal("COMMENTS")) ? null : readerWrite.GetBytes(readerWrite.GetOrdinal("COMMENTS"));
                                string commentTxt = "";

                                bool isValid = true;
                                if (commentBlob3 != null)
                                {
                                    commentTxt = localEncoding.GetString(commentBlob3);
                                    commentTxt = MelvazoUtils.ReplaceChar(commentTxt, false);
                                }
                                string textStatus = "";
                                // Only the first trace line of a document is bold.
                                // editCommentTrace is set false after each row and reset when a
                                // new document starts.
                                string bold = editCommentTrace ? "title bold" : "title";
                                if (status == "V")
                                {
                                    bold += string.IsNullOrEmpty(bold) ? "colorGreen" : " colorGreen";
                                    if (commentBlob3 != null)
                                    {
                                        textStatus = locRM.GetString("bobutil_validcomment");
                                    }
                                    else
                                    {
                                        textStatus = locRM.GetString("bobutil_valid");
                                    }
                                }
                                else if (status == "R")
                                {
                                    bold += string.IsNullOrEmpty(bold) ? "colorRed" : " colorRed";
                                    if (commentBlob3 != null)
                                    {
                                        textStatus = locRM.GetString("bobutil_refusecomment");
                                    }
                                    else
                                    {
                                        textStatus = locRM.GetString("bobutil_refuse");
                                    }
                                }
                                else if (status == "C")
                                {
                                    if (commentBlob3 != null)
                                    {
                                        textStatus = locRM.GetString("bobutil_comment");
                                    }
                                    else
                                    {
                                        isValid = false;
                                    }
                                }

                                if (isValid)
                                {
                                    if (commentBlob3 != null)
                                    {
                                        textStatus = textStatus + "</p><p class='comment'>&nbsp;" + commentTxt.Replace("\n", "<br />") + "</p>";
                                    }
                                    else
                                    {
                                        textStatus += "</p>";
                                    }
                                    commentHtml += "<div class='line clearfix'><p class='" + bold + "'>(" + createdOn.ToString(dateFormat) + ")&nbsp;" + user + "&nbsp;" + textStatus + "</div>";
                                    commentHtml += "<div class='separator'></div>";
                                }

                                // Cleared even when the row produced no line, so a skipped "C" row
                                // uses up the bold styling.
                                editCommentTrace = false;
                            }
                            readerWrite.Close();
                        }
                        else if (!string.IsNullOrEmpty(getData(reader, "T_CREATEDBY")))
                        {
                            // In joined mode each joined row carries at most one trace entry. Rows
                            // without a trace creator add nothing.
                            string user = DecodeUserCode(string.IsNullOrEmpty(getData(reader, "T_BACKUP")) ? getData(reader, "T_CREATEDBY") : getData(reader, "T_BACKUP"));
                            DateTime createdOn = reader.IsDBNull(reader.GetOrdinal("T_CREATEDON")) ? DateTime.MinValue : reader.GetDateTime(reader.GetOrdinal("T_CREATEDON"));
                            string status = getData(reader, "T_ACTIONID");
                            byte[] commentBlob3 = reader.IsDBNull(reader.GetOrdinal("T_COMMENTS")) ? null : reader.GetBytes(reader.GetOrdinal("T_COMMENTS"));
                            string commentTxt = "";

                            bool isValid = true;
                            if (commentBlob3 != null)
                            {
                                commentTxt = localEncoding.GetString(commentBlob3);
                                commentTxt = MelvazoUtils.ReplaceChar(commentTxt, false);
                            }
                            string textStatus = "";
                            string bold = editCommentTrace ? "title bold" : "title";
                            if (status == "V")
                            {
                                bold += string.IsNullOrEmpty(bold) ? "colorGreen" : " colorGreen";
                                if (commentBlob3 != null)
                                {
                                    textStatus = locRM.GetString("bobutil_validcomment");
                                }
                                else
                                {
                                    textStatus = locRM.GetString("bobutil_valid");
                                }
                            }
                            else if (status == "R")
                            {
                                bold += string.IsNullOrEmpty(bold) ? "colorRed" : " colorRed";
                                if (commentBlob3 != null)
                                {
                                    textStatus = locRM.GetString("bobutil_refusecomment");
                                }
                                else
                                {
                                    textStatus = locRM.GetString("bobutil_refuse");
                                }
                            }
                            else if (status == "W")
                            {
                                if (commentBlob3 != null)
                                {
                                    textStatus = locRM.GetString("bobutil_cancelcomment");
                                }
                                else
                                {
                                    textStatus = locRM.GetString("bobutil_cancel");
                                }
                            }
                            else if (status == "C")
                            {
                                if (commentBlob3 != null)
                                {
                                    textStatus = locRM.GetString("bobutil_comment");
                                }
                                else
                                {
                                    isValid = false;
                                }
                            }
                            else
                            {
                                // Unknown action codes are skipped in this mode. The encrypted
                                // branch above instead has no case for W and renders W lines
                                // without a label.
                                isValid = false;
                            }

                            if (isValid)
                            {
                                if (commentBlob3 != null)
                                {
                                    textStatus = textStatus + "</p><p class='comment'>&nbsp;" + commentTxt.Replace("\n", "<br />") + "</p>";
                                }
                                else
                                {
                                    textStatus += "</p>";
                                }
                                commentHtml += "<div class='line clearfix'><p class='" + bold + "'>(" + createdOn.ToString(dateFormat) + ")&nbsp;" + user + "&nbsp;" + textStatus + "</div>";
                                commentHtml += "<div class='separator'></div>";
                            }
                        }
                    }
                    // After the loop, the last document is completed or removed by the same rule
                    // as at each DOCID change.
                    if (string.IsNullOrEmpty(node.guid) && companyNodes != null)
                    {
                        companyNodes.Remove(node);
                        if (companyNodes.Count == 0 && tree != null && tree.Count != 0)
                        {
                            tree.Remove(node.companyName);
                        }
                    }
                    else
                    {
                        commentHtml += "</div>";
                        node.comment = commentHtml;
                    }
                    reader.Close();
                    // Only the encrypted path opened its own connection; the joined path ran on
                    // the shared Connection, which stays open.
                    if (isEncrypt)
                    {
                        cmd.Connection.Close();
                    }
                    // The dictionary is rebuilt with its entries inserted in ascending
                    // company-code order.
                    tree = tree
                                .OrderBy(v => v.Key)
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                catch (System.Exception x)
                {
                    Logger.Error.ErrorFormat("MelvazoDbUtils getTree: " + x.Message + ": " + x.StackTrace);
                    Logger.Instance.ErrorFormat("GETTREE | Error handling tables : {0} and {1} and {2}", application.Tables[4], application.Tables[1], application.Tables[0]);
                    return null;
                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    if (readerWrite != null && !readerWrite.IsClosed)
                    {
                        readerWrite.Close();
                    }
                    cmd = null;
                    cmdWrite = null;
                    reader = null;
                    readerWrite = null;
                }
            }

            return tree;
        }

        /// <summary>
        /// Returns a two-element array [PATH, FILENAME] for the document from Tables[0], both ""
        /// when nothing matches, or null on error. It matches DOCID case-insensitively through a
        /// reader filter, on a separate connection when the dossier is encrypted.
        /// </summary>
        internal string[] GetInfoFile(MelvazoApplication application, string guid)
        {
            AdsCommand cmd = Connection.CreateCommand();
            AdsExtendedReader readerWrite = null;

            string fileName = "";
            string filePath = "";
            string[] res = new string[2];


            try
            {
                if (isEncrypt)
                {
                    cmd = new AdsCommand(application.Tables[0], new AdsConnection(this.BuildConnectionString()));
                    cmd.Connection.Open();
                }
                else
                {
                    cmd = new AdsCommand(application.Tables[0], Connection);
                }
                
                cmd.CommandType = CommandType.TableDirect;

                readerWrite = cmd.ExecuteExtendedReader();
                readerWrite.Filter = string.Format("UPPER(DOCID)='{0}'", EscapeSql(guid.ToUpper()));

                // Each matching record overwrites the previous values, so with several matches the
                // last one read wins.
                while (readerWrite.Read())
                {
                    fileName = this.getData(readerWrite, "FILENAME");
                    filePath = this.getData(readerWrite, "PATH");
                }

                res[0] = filePath;
                res[1] = fileName;
                
                readerWrite.Close();

                if (isEncrypt)
                {
                    cmd.Connection.Close();
                    cmd.Connection.Dispose();
                }
                
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils GetInfoFile: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("GETINFOFILE | Error working in table: {0}", application.Tables[0]);
                return null;
            }
            finally
            {
                cmd = null;
                readerWrite = null;
            }
            return res;
        }

        /// <summary>
        /// Returns the PRIVATE flag of the document from Tables[0], matched case-insensitively. A
        /// missing document, a NULL flag or any error all give false.
        /// </summary>
        internal bool DocIsPrivate(MelvazoApplication application, string guid)
        {
            AdsCommand cmd = Connection.CreateCommand();
            AdsExtendedReader reader = null;
            bool res = false;

            try
            {
                if (isEncrypt)
                {
                    cmd = new AdsCommand(application.Tables[0], new AdsConnection(this.BuildConnectionString()));
                    cmd.Connection.Open();
                }
                else
                {
                    cmd = new AdsCommand(application.Tables[0], Connection);
                }

                cmd.CommandType = CommandType.TableDirect;

                reader = cmd.ExecuteExtendedReader();
                reader.Filter = string.Format("UPPER(DOCID)='{0}'", EscapeSql(guid.ToUpper()));

                if (reader.Read())
                {
                    res = this.getBool(reader, "PRIVATE");
                }

                return res;
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils DocIsPrivate: " + x.Message + ": " + x.StackTrace);
                Logger.Instance.ErrorFormat("DOCISPRIVATE | Error working in table: {0}", application.Tables[0]);
                return false;
            }
            finally
            {
                if (isEncrypt)
                {
                    cmd.Connection.Close();
                    cmd.Connection.Dispose();
                }
                cmd = null;

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
        }

        /// <summary>
        /// Produces the bytes to display from the file at path. Private files are first extracted
        /// with the native info value, which also determines their type. PDF files are returned as
        /// they are, and XML files yield their embedded base64 document. Anything else, or an
        /// unopenable file, yields a placeholder PDF from MelvazoUtils.createpdf.
        /// </summary>
        internal byte[] getPdf(MelvazoApplication application, string path, string type, bool isPrivate)
        {
            Stream stream = null;
            try
            {
                // An open failure is only logged: stream stays null and the placeholder branch at
                // the end is taken.
                stream = File.Open(path, FileMode.Open, FileAccess.Read);
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils getPdf open: " + x.Message + ": " + x.StackTrace);
                if (stream != null) stream.Close();
            }
            byte[] fileBytes = null;
            if (stream != null)
            {
                // After extraction the archive stream is replaced by the in-memory result, and the
                // type is taken from the extracted entry's extension: ".PDF" becomes "pdf".
                // Extraction failure sets the type to "", which leads to the placeholder.
                if (isPrivate) {
                    try
                    {
                        string newType = "";
                        MemoryStream ms = MelvazoUtils.ExtractZip(stream, this.CheckDsmAcqInfo(), out newType);

                        stream.Close();
                        stream.Dispose();
                        stream = ms;

                        type = newType.Replace(".", "").ToLower();
                    } catch (System.Exception x)
                    {
                        Logger.Error.ErrorFormat("MelvazoDbUtils getPdf pdf decryption failed " + x.Message + ": " + x.StackTrace);
                        type = "";
                    }
                }

                // type must be lower-case "pdf" or "xml" to match; the private branch normalizes
                // it, but a type passed by the caller is compared as given.
                if (type == "pdf")
                {
                    try
                    {
                        stream.Position = 0;
                        // Stream.Read may return fewer bytes than requested, so reading loops
                        // until it returns 0, with Noffset tracking how much has been filled. The
                        // int cast limits files to 2 GB.
                        int file_length = (int)stream.Length;
                        fileBytes = new byte[file_length];
                        int lu = 0;
                        int Noffset = 0;
                        while ((lu = stream.Read(fileBytes, Noffset, file_length - Noffset)) > 0)
                        {
                            Noffset += lu;
                        }
                    }
                    catch (System.Exception x)
                    {
                        Logger.Error.ErrorFormat("MelvazoDbUtils getPdf pdf: " + x.Message + ": " + x.StackTrace);
                    }
                    finally
                    {
                        stream.Close();
                        stream = null;
                    }
                }
                else if (type == "xml")
                {
                    // The XML reader scans the stream and never loads it whole. With XmlResolver
                    // null, external resources are not fetched.
                    System.Xml.XmlTextReader textReader = new System.Xml.XmlTextReader(stream);
                    textReader.XmlResolver = null;
                    try
                    {
                        string Base64binaryStream = "";
                        bool flag = false;
                        while (textReader.Read())
                        {
                            if (textReader.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                // Any element whose name contains EmbeddedDocumentBinaryObject,
                                // with or without a namespace prefix, arms the flag. The next text
                                // node is taken as the payload.
                                if (textReader.Name.Contains("EmbeddedDocumentBinaryObject"))
                                {
                                    flag = true;
                                }
                            }
                            if (flag)
                            {
                                if (textReader.NodeType == System.Xml.XmlNodeType.Text)
                                {
                                    Base64binaryStream = textReader.Value.Trim();
                                    // Base64 length must be a multiple of 4. For example, a
                                    // 10-character payload has remainder 2 and gets "==" appended,
                                    // giving 12.
                                    int mod4 = Base64binaryStream.Length % 4;
                                    if (mod4 > 0)
                                    {
                                        Base64binaryStream += new string('=', 4 - mod4);
                                    }
                                    fileBytes = new byte[Base64binaryStream.Length];
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(Base64binaryStream))
                        {
                            fileBytes = Convert.FromBase64String(Base64binaryStream);
                        }
                        else
                        {
                            // An XML file without an embedded document gets a distinct
                            // "notfoundxml" placeholder.
                            fileBytes = MelvazoUtils.createpdf("notfoundxml");
                        }
                    }
                    catch (System.Exception x)
                    {
                        Logger.Error.ErrorFormat("MelvazoDbUtils getPdf xml (" + type + "): " + x.Message + ": " + x.StackTrace);
                    }
                    finally
                    {
                        textReader.Close();
                        stream.Close();
                    }
                }
                else
                {
                    fileBytes = MelvazoUtils.createpdf("notfound");
                }
            }
            else
            {
                fileBytes = MelvazoUtils.createpdf("notfound");
            }
            return fileBytes;
        }

        // Get the File path for a doc by his ID
        internal string getPdf(string docid){
            // Returns an empty path when the document is missing or private, so private files are
            // never exposed by this lookup. DOCID is matched exactly. Example: dms "\\srv\box",
            // PATH "A\" and FILENAME "f.pdf" give "\\srv\box\A\f.pdf", so PATH is expected to end
            // with a backslash.
            string path = "";
            AdsCommand cmd;
            AdsDataReader readerWrite = null;
            cmd = new AdsCommand("SELECT * FROM DM_DOC WHERE DOCID=:docid", Connection);
            cmd.Parameters.Add(new AdsParameter("docid", docid));
            readerWrite = cmd.ExecuteReader();
            if (readerWrite.Read())
            {
                bool isprivate = getBool(readerWrite, "PRIVATE");
                if (!isprivate)
                {
                    string docPath = getData(readerWrite, "PATH");
                    string docFilename = getData(readerWrite, "FILENAME");
                    path = this.dms + "\\" + docPath + docFilename;
                }
            }
            return path;
        }

        /// <summary>
        /// Reads the screen language (pscrlang) from Tables[0]. When a backup user is given, that
        /// user's language is used instead of the caller's.
        /// </summary>
        internal string getUserLang(MelvazoApplication application, string pcid, string backupUser)
        {
            AdsCommand cmdWrite = new AdsCommand(string.Format("SELECT pscrlang FROM {0} E WHERE UPPER(PCID)=:PCID", application.Tables[0]), Connection);
            AdsParameter param;
            if (string.IsNullOrEmpty(backupUser))
            {
                param = new AdsParameter("PCID", pcid.ToUpper());
            }
            else
            {
                param = new AdsParameter("PCID", backupUser.ToUpper());
            }
            cmdWrite.Parameters.Add(param);

            return (string)cmdWrite.ExecuteScalar();
        }

        /// <summary>
        /// Lists every company ID from the connected database in ascending order. It is meaningful
        /// on an instance connected to the common database, where the COMPANY table lives.
        /// </summary>
        internal List<string> GetFolders()
        {
            List<string> list = new List<string>();

            AdsDataReader readerWrite = null;

            readerWrite = new AdsCommand(string.Format("SELECT * FROM COMPANY ORDER BY ID asc"), Connection).ExecuteReader();

            while (readerWrite.Read())
            {
                list.Add(getData(readerWrite, "ID"));
            }

            return list;
        }

        /// <summary>
        /// Returns null when no USERS row has exactly this code. Otherwise only Pcid and eMail are
        /// filled.
        /// </summary>
        internal User GetUser(string pcid)
        {
            User user = new User();

            AdsDataReader readerWrite = null;

            AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT * FROM USERS WHERE PCID=:pcid"), Connection);
            cmdRecord.Parameters.Add(new AdsParameter("pcid", pcid));
            readerWrite = cmdRecord.ExecuteReader();

            if (readerWrite.Read())
            {
                string email = getData(readerWrite, "PEMAIL");

                user.Pcid = pcid;
                user.eMail = email;

                return user;
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Turns a user code into display text using the cache, then the common database. The text
        /// is "first last (code)", or "last (code)" when the first name is empty: first name F,
        /// last name L and code U1 give "F L (U1)". Unknown codes come back unchanged and are not
        /// cached. A null code throws in ContainsKey.
        /// </summary>
        internal string DecodeUserCode(string pcid)
        {
            if (UserDecodeList.ContainsKey(pcid))
            {
                return UserDecodeList[pcid];
            }
            else
            {
                // The common-database instance is created once and kept in MELVAZOCommon, reusing
                // this instance's language and ini path so its culture settings match.
                if (MELVAZOCommon == null)
                {
                    MELVAZOCommon = new MelvazoDbUtils(this.melvazoCommonData, null, true, this.Language, this.iniPath);
                }

                AdsCommand cmdWrite = new AdsCommand();
                AdsDataReader readerWrite = null;

                cmdWrite = new AdsCommand(string.Format("SELECT PFIRSTNAME, PNAME FROM USERS WHERE PCID=:pcid"), MELVAZOCommon.Connection);
                
                cmdWrite.Parameters.Add(new AdsParameter("pcid", pcid));
                readerWrite = cmdWrite.ExecuteReader();
                if (readerWrite.Read())
                {
                    string user = ((string.IsNullOrEmpty(getData(readerWrite, "PFIRSTNAME")) ? "" : getData(readerWrite, "PFIRSTNAME") + " ") + getData(readerWrite, "PNAME") + " (" + pcid + ")");
                    readerWrite.Close();
                    UserDecodeList.Add(pcid, user);
                    return user;
                }
                readerWrite.Close();
                return pcid;
            }
        }

        /// <summary>
        /// Approvers are users flagged ISAPPROVAL 'Y', or admin approvers with a non-empty email,
        /// sorted by code.
        /// </summary>
        internal List<string> GetUsers()
        {
            List<string> list = new List<string>();

            AdsDataReader readerWrite = null;

            readerWrite = new AdsCommand(string.Format("SELECT * FROM USERS WHERE ISAPPROVAL='Y' OR (ISADMINAPPROVAL=True AND (PEMAIL IS NOT NULL AND PEMAIL <> '')) ORDER BY PCID asc"), Connection).ExecuteReader();
            
            while (readerWrite.Read())
            {
                list.Add(getData(readerWrite, "PCID"));
            }

            return list;
        }

        /// <summary>
        /// Codes of every user with a status row for the document, matched case-insensitively and
        /// sorted.
        /// </summary>
        internal List<string> GetUsers(string docId)
        {
            List<string> list = new List<string>();

            AdsDataReader readerWrite = null;

            string rqt= string.Format("SELECT CREATEDBY FROM DM_DOCAPPUSRSTATUS WHERE Upper(DOCID)=:DOCID ORDER BY CREATEDBY asc");
            AdsCommand cmd = new AdsCommand(rqt, Connection);
            cmd.Parameters.Add(new AdsParameter("DOCID", docId.ToUpper()));

            DateTime dtBefore = DateTime.Now;
            readerWrite = cmd.ExecuteReader();
            Logger.Request.Info(rqt + " | time : " + (DateTime.Now - dtBefore));
            
            while (readerWrite.Read())
            {
                list.Add(getData(readerWrite, "CREATEDBY"));
            }

            return list;
        }

        /// <summary>
        /// One entry per status row of the document, with status, level (a NULL level becomes "-1")
        /// and comment. Newlines in the comment become "{CR}", as in getTree.
        /// </summary>
        internal List<InfoDocUser> GetDocUsers(string docId)
        {
            Encoding localEncoding = Encoding.GetEncoding(1252);

            List<InfoDocUser> list = new List<InfoDocUser>();

            AdsDataReader readerWrite = null;

            AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT * FROM DM_DOCAPPUSRSTATUS WHERE UPPER(DOCID)=:DOCID ORDER BY CREATEDBY asc"), Connection);
            cmdRecord.Parameters.Add(new AdsParameter("DOCID", docId.ToUpper()));
            readerWrite = cmdRecord.ExecuteReader();

            while (readerWrite.Read())
            {
                InfoDocUser user = new InfoDocUser();
                user.Pcid = getData(readerWrite, "CREATEDBY");
                user.Status = getData(readerWrite, "STATUS");
                user.Level = getInt(readerWrite, "APPLEVEL").ToString();

                byte[] commentBlob3 = readerWrite.IsDBNull(readerWrite.GetOrdinal("COMMENTS")) ? null : readerWrite.GetBytes(readerWrite.GetOrdinal("COMMENTS"));

                if (commentBlob3 != null)
                {
                    user.Comment = localEncoding.GetString(commentBlob3).Replace("\n", "{CR}");
                }
                else
                {
                    user.Comment = "";
                }

                list.Add(user);
            }

            return list;
        }

        /// <summary>
        /// Approvers whose APPBACKUP equals pcid, that is, the users for whom pcid acts as backup.
        /// The match is exact, not upper-cased.
        /// </summary>
        internal List<string> GetBackups(string pcid)
        {
            List<string> list = new List<string>();

            AdsDataReader readerWrite = null;

            AdsCommand cmdRecord = new AdsCommand(string.Format("SELECT * FROM USERS WHERE (ISAPPROVAL='Y' OR (ISADMINAPPROVAL=True AND (PEMAIL IS NOT NULL AND PEMAIL <> ''))) AND APPBACKUP=:BACKUP ORDER BY PCID asc"), Connection);
            cmdRecord.Parameters.Add(new AdsParameter("BACKUP", pcid));
            readerWrite = cmdRecord.ExecuteReader();

            while (readerWrite.Read())
            {
                list.Add(getData(readerWrite, "PCID"));
            }

            return list;
        }

        /// <summary>
        /// Maps each requested company code to its name and email in one IN query. A code that
        /// appears twice in the result makes Add throw.
        /// </summary>
        internal Dictionary<string, Compan> GetNameSuppliers(List<string> listCid)
        {
            AdsDataReader readerWrite = null;

            string rqt = string.Format("SELECT CID,CNAME1,EMAILADDRESS FROM AC_COMPAN WHERE UPPER(CID)IN(" + MelvazoUtils.SplitListForIn(listCid) + ")");
            AdsCommand cmd2 = new AdsCommand(rqt, Connection);

            DateTime dtBefore = DateTime.Now;
            readerWrite = cmd2.ExecuteReader();
            Logger.Request.Info(rqt + " | time : " + (DateTime.Now - dtBefore));

            Dictionary<string, Compan> dic = new Dictionary<string,Compan>();

            while (readerWrite.Read())
            {
                Compan compan = new Compan() { cname = getData(readerWrite, "CNAME1"), mail = getData(readerWrite, "EMAILADDRESS") };
                string cid = getData(readerWrite, "CID");
                dic.Add(cid,compan);
            }

            // An empty code in the request gets an empty entry, because no company row is expected
            // to have an empty CID and callers can then look up "" safely.
            if (listCid.Contains(""))
            {
                Compan compan = new Compan() { cname = "", mail = "" };
                dic.Add("", compan);
            }

            return dic;
        }

        /// <summary>
        /// Returns an empty Compan with unset fields when the code is not found. Language must be
        /// set, since ToUpper is called on it.
        /// </summary>
        internal Compan GetNameSupplier(string cid)
        {
            AdsDataReader readerWrite = null;

            string rqt = string.Format("SELECT CNAME1,EMAILADDRESS FROM AC_COMPAN WHERE UPPER(CID)=:CID");
            AdsCommand cmd2 = new AdsCommand(rqt, Connection);
            cmd2.Parameters.Add(new AdsParameter("CID", cid.ToUpper()));

            DateTime dtBefore = DateTime.Now;
            readerWrite = cmd2.ExecuteReader();
            Logger.Request.Info(rqt + " | time : " + (DateTime.Now - dtBefore));

            Compan c = new Compan();
            if (readerWrite.Read())
            {
                // Both branches read CNAME1, so the name does not depend on the language.
                switch(this.Language.ToUpper())
                {
                    case "FR-BE":
                        c.cname = getData(readerWrite, "CNAME1");
                        break;
                    default:
                        c.cname = getData(readerWrite, "CNAME1");
                        break;
                }
                c.mail = getData(readerWrite, "EMAILADDRESS");
            }

            return c;
        }

        /// <summary>
        /// Returns whatever text the native GetUserStatus wrote for these credentials, or "" if it
        /// wrote nothing. The caller interprets the text.
        /// </summary>
        internal string CheckUserPassword(string pcid, string password)
        {
            // The buffer's capacity (512) is passed as the length limit so the native side cannot
            // write past it.
            StringBuilder sb = new StringBuilder(512);
            GetUserStatus(pcid, password, sb, sb.Capacity);
            return sb.ToString();
        }

        internal string CheckDsmAcqInfo()
        {
            StringBuilder sb = new StringBuilder(512);
            GetDsmAcqInfo(sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// The caller is granted access when flagged ISAPPROVAL 'Y', or when they are an admin
        /// approver with an email. When a backup user is given, that backup's ISAPPROVAL must also
        /// be 'Y'. A missing user or any other value denies access, and each outcome is logged.
        /// </summary>
        internal bool CheckUserApproval(MelvazoApplication application, string pcid, string backupUser)
        {

            string rqt = string.Format("SELECT ISAPPROVAL, ISADMINAPPROVAL, PEMAIL FROM {0} E WHERE UPPER(PCID)=:PCID", application.Tables[0]);
            AdsCommand cmd2 = new AdsCommand(rqt, Connection);

            AdsParameter param = new AdsParameter("PCID", pcid.ToUpper());
            cmd2.Parameters.Add(param);

            AdsDataReader reader = cmd2.ExecuteReader();
            if (reader.Read())
            {
                string swApproval = getData(reader, "ISAPPROVAL");

                string email = getData(reader, "PEMAIL");
                bool isAdminApproval = getBool(reader, "ISADMINAPPROVAL");

                // Example: ISAPPROVAL 'N' with ISADMINAPPROVAL true and an email passes, while 'N'
                // without an email does not.
                if ((!string.IsNullOrEmpty(swApproval) && swApproval.ToUpper() == "Y") || (isAdminApproval && !string.IsNullOrEmpty(email) && email.ToUpper() != ""))
                {
                    if (!string.IsNullOrEmpty(backupUser))
                    {
                        AdsCommand cmdWrite2 = new AdsCommand(rqt, Connection);

                        param = new AdsParameter("PCID", backupUser.ToUpper());
                        cmdWrite2.Parameters.Add(param);

                        // ExecuteScalar returns the first column, ISAPPROVAL, of the backup's row.
                        // Admin approval alone does not qualify a backup, and a missing or NULL
                        // value counts as "".
                        swApproval = (cmdWrite2.ExecuteScalar() as string) ?? "";

                        if (swApproval.ToUpper() == "Y")
                        {
                            Logger.Info.Info("CheckUserApproval: OK access backup");
                            return true;
                        }
                        else if(swApproval.ToUpper() == "N")
                        {
                            Logger.Info.Info("CheckUserApproval: Not access backup");
                            return false;
                        }
                        else
                        {
                            Logger.Info.Info("CheckUserApproval: Not access backup isApproval strange");
                            return false;
                        }
                    }
                    else
                    {
                        Logger.Info.Info("CheckUserApproval: OK access");
                        return true;
                    }
                }
                else if (string.IsNullOrEmpty(swApproval) || swApproval.ToUpper() == "N")
                {
                    // Denial is logged with a separate message for an empty or 'N' flag versus any
                    // other value.
                    Logger.Info.Info("CheckUserApproval: Not access");
                    return false;
                }
                else
                {
                    Logger.Info.Info("CheckUserApproval: Not access isApproval strange");
                    return false;
                }
            }
            else
            {
                Logger.Info.Info("CheckUserApproval: no result return");
                return false;
            }
        }

        /// <summary>
        /// No backup user means nothing to check. Otherwise the caller's APPBACKUP must equal
        /// backupUser, ignoring case; a missing or NULL value never matches a non-empty backupUser.
        /// </summary>
        internal bool CheckUserBackup(MelvazoApplication application, string pcid, string backupUser)
        {
            if (string.IsNullOrEmpty(backupUser))
            {
                Logger.Info.Info("CheckUserBackup: OK access backup empty");
                return true;
            }


            string rqt = string.Format("SELECT APPBACKUP FROM {0} E WHERE UPPER(PCID)=:PCID", application.Tables[0]);
            AdsCommand cmd2 = new AdsCommand(rqt, Connection);

            AdsParameter param = new AdsParameter("PCID", pcid.ToUpper());
            cmd2.Parameters.Add(param);

            // as string turns both a missing row (null) and a NULL column (DBNull) into "".
            string backup = ((cmd2.ExecuteScalar() as string) ?? "").ToUpper();
            if (backup == backupUser.ToUpper())
            {
                Logger.Info.Info("CheckUserBackup: OK access");
                return true;
            }
            Logger.Info.Info("CheckUserBackup: Not access");
            return false;
        }

        /// <summary>
        /// Adds pcid as an approver of the document at its current level and returns "OK", or
        /// "ERROR" on a database error.
        /// </summary>
        internal string AddApprobUser(MelvazoApplication application, string pcid, string docid)
        {
            AdsCommand command = new AdsCommand();
            // getCurrentLevelDocument returns 1 for a missing document and -1 for a NULL level,
            // and the new row's APPLEVEL takes that value as returned.
            int currentAppLevel = this.getCurrentLevelDocument(application, docid);

            command = new AdsCommand(string.Format("INSERT INTO {0} (DOCID, CREATEDBY, MODIFIEDON, APPLEVEL) VALUES (:DOCID, :CREATEDBY, :MODIFIEDON, :APPLEVEL)", application.Tables[1]), Connection);

            command.Parameters.Add(new AdsParameter("DOCID", docid));
            command.Parameters.Add(new AdsParameter("CREATEDBY", pcid.ToUpper()));
            command.Parameters.Add(new AdsParameter("MODIFIEDON", DateTime.Now));
            command.Parameters.Add(new AdsParameter("APPLEVEL", currentAppLevel));

            try
            {
                command.ExecuteNonQuery();
                
                // Update status file
                if (getDocStatus(application, docid).ToUpper() == "V")
                {
                    // A document already fully validated goes back to partial ("P"), because the
                    // new approver has not decided yet.
                    AdsCommand cmdUpStatus = new AdsCommand(string.Format("UPDATE {0} SET STATUS='P' WHERE DOCID=:DOCID", application.Tables[0]), Connection);
                    cmdUpStatus.Parameters.Add(new AdsParameter("DOCID", docid));

                    cmdUpStatus.ExecuteNonQuery();
                }

                Logger.Info.Info("AddApprobUser: OK " + docid + " | " + pcid);
                return "OK";
            }
            catch (System.Exception x)
            {
                Logger.Error.Error("AddApprobUser", x);
                return "ERROR";
            }
        }

        /// <summary>
        /// Lists every cost-allocation definition as ID and first heading. The IDs give the
        /// "cost_&lt;ID&gt;" column names read in GetAccountingInfo.
        /// </summary>
        internal List<AccountingInfoConfigCostInfo> GetAccountingInfoCostInfos(MelvazoApplication application)
        {
            List<AccountingInfoConfigCostInfo> l = new List<AccountingInfoConfigCostInfo>();

            // ORDER is bracketed because it is an SQL keyword used as a column name.
            AdsDataReader reader = new AdsCommand("SELECT * FROM AC_CODEF ORDER BY [ORDER]", Connection).ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    l.Add(new AccountingInfoConfigCostInfo(getData(reader, "CODE"), getData(reader, "HEADING1")));
                }
            }
            finally
            {
                reader.Close();
            }

            return l;
        }

        /// <summary>
        /// Returns the journal, fiscal year and number linked to the document in DM_INVDOC, matched
        /// case-insensitively. An empty docid, or no row, gives an info object whose Dbk stays
        /// unset, which callers check before going further.
        /// </summary>
        internal AccountingInfoAvailable GetAccountInfoInvDoc(MelvazoApplication application, string docid)
        {
            AccountingInfoAvailable info = new AccountingInfoAvailable();

            if (string.IsNullOrEmpty(docid))
            {
                Logger.Info.Info("GetAccountInfoInvDoc: not docid");
                return info;
            }

            string rqt = "SELECT * \r\n" +
                                 "FROM DM_INVDOC\r\n" +
                                 "WHERE UPPER(DOCID) = :DOCID";
            AdsCommand cmd = new AdsCommand(rqt, Connection);
            AdsParameter docId = new AdsParameter("DOCID", docid.ToUpper());

            cmd.Parameters.Add(docId);

            AdsDataReader reader = cmd.ExecuteReader();
            // HasRows is checked after Read only as an extra guard; Read already returns false
            // when there is no row.
            if (reader.Read() && reader.HasRows)
            {
                info.Dbk = getData(reader, "DBK");
                info.FYear = getData(reader, "FYEAR");
                info.DocNo = getInt(reader, "DOCNO");
            }

            return info;
        }

        /// <summary>
        /// Available is true when the accounting history (AC_AHISTO) holds at least one line for
        /// the document's journal, year and number. It stays unset when the document has no invoice
        /// link.
        /// </summary>
        internal AccountingInfoAvailable GetAccountInfoAvailable(MelvazoApplication application, string docid)
        {
            AccountingInfoAvailable info = this.GetAccountInfoInvDoc(application, docid);

            if (!string.IsNullOrEmpty(info.Dbk))
            {
                string dbk = info.Dbk;
                string fyear = info.FYear;
                int docno = info.DocNo;

                AdsParameter hdbk = new AdsParameter("HDBK", dbk.ToUpper());
                AdsParameter hfyear = new AdsParameter("HFYEAR", fyear.ToUpper());
                AdsParameter hdocno = new AdsParameter("HDOCNO", docno);

                AdsCommand cmd = new AdsCommand("SELECT TOP 1 *\r\n" +
                                     "FROM AC_AHISTO\r\n" +
                                     "WHERE UPPER(HDBK) = :HDBK AND\r\n" +
                                     "      UPPER(HFYEAR) = :HFYEAR AND\r\n" +
                                     "      HDOCNO = :HDOCNO", Connection);

                cmd.Parameters.Add(hdbk);
                cmd.Parameters.Add(hfyear);
                cmd.Parameters.Add(hdocno);

                AdsDataReader reader = cmd.ExecuteReader();

                info.Available = reader.HasRows;

                Logger.Info.Info("GetAccountInfoAvailable: result return");

                return info;
            }
            else
            {
                Logger.Info.Info("GetAccountInfoAvailable: docid not found");
                return info;
            }
        }

        /// <summary>
        /// Joins a value with a bracketed heading: ("600000", "Purchases") gives "600000
        /// (Purchases)", ("", "H") gives " (H)", and ("V", "") gives "V".
        /// </summary>
        private string StrParenthesis(string value, string heading)
        {
            return (!string.IsNullOrEmpty(value) ? value : "") + (!string.IsNullOrEmpty(heading) ? " (" + heading + ")" : "");
        }

        /// <summary>
        /// Collects the document's posted accounting data: one line per AC_AHISTO row with account
        /// and VAT details, header data from AC_CHISTO for customer or supplier lines, and
        /// cost-allocation lines from AC_COHIST when cost definitions exist. A document without an
        /// invoice link returns an empty info.
        /// </summary>
        internal AccountingInfo GetAccountingInfo(MelvazoApplication application, string docid)
        {
            AccountingInfo info = new AccountingInfo();

            AccountingInfoAvailable dblk_fyear_docno = this.GetAccountInfoInvDoc(application, docid);

            if (!string.IsNullOrEmpty(dblk_fyear_docno.Dbk))
            {
                string dbk = dblk_fyear_docno.Dbk;
                string fyear = dblk_fyear_docno.FYear;
                int docno = dblk_fyear_docno.DocNo;

                AdsParameter hdbk = new AdsParameter("HDBK", dbk.ToUpper());
                AdsParameter hfyear = new AdsParameter("HFYEAR", fyear.ToUpper());
                AdsParameter hdocno = new AdsParameter("HDOCNO", docno);

                AdsCommand cmd = new AdsCommand("SELECT AHISTO.*,\r\n" +
                                              "       ACCOUN.HEADING1 ACCOUN_HEADING1,\r\n" +
                                              "       VAT.VNAT1, VAT.VNAT2, VAT.VCOMPUTE, VAT.HEADING1 VAT_HEADING1\r\n" +
                                              "FROM AC_AHISTO AHISTO \r\n" +
                                              "     LEFT JOIN AC_ACCOUN ACCOUN ON UPPER(AHISTO.HID) = UPPER(ACCOUN.AID)\r\n" +
                                              "     LEFT JOIN AC_VAT VAT ON UPPER(AHISTO.HVATCODE) = UPPER(VAT.VSTORED)\r\n" +
                                              "WHERE UPPER(HDBK) = :HDBK AND\r\n" +
                                              "      UPPER(HFYEAR) = :HFYEAR AND\r\n" +
                                              "      HDOCNO = :HDOCNO\r\n" +
                                              "ORDER BY UPPER(HDBK),UPPER(HFYEAR),HDOCNO,HORDERNO", Connection);

                cmd.Parameters.Add(hdbk);
                cmd.Parameters.Add(hfyear);
                cmd.Parameters.Add(hdocno);

                AdsDataReader reader = cmd.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        string htype = this.getData(reader, "HTYPE");
                        // For each customer or supplier line the header query runs again and
                        // overwrites the header fields, so the last such line determines them.
                        if (htype == "CUS" || htype == "SUP")
                        {
                            AdsCommand cmd2 = new AdsCommand("SELECT CHISTO.*,COMPAN.CID,COMPAN.CNAME1\r\n" +
                                         "FROM AC_CHISTO CHISTO \r\n" +
                                         "     LEFT JOIN AC_COMPAN COMPAN ON UPPER(CHISTO.HID) = UPPER(COMPAN.CID)\r\n" +
                                         "WHERE UPPER(HDBK) = :HDBK AND\r\n" +
                                         "      UPPER(HFYEAR) = :HFYEAR AND\r\n" +
                                         "      HDOCNO = :HDOCNO\r\n" +
                                         "ORDER BY UPPER(HDBK),UPPER(HFYEAR),HDOCNO,HORDERNO", Connection);

                            cmd2.Parameters.Add(hdbk);
                            cmd2.Parameters.Add(hfyear);
                            cmd2.Parameters.Add(hdocno);
                            AdsDataReader reader2 = cmd2.ExecuteReader();
                            try
                            {
                                // Only the first header row is used.
                                if (reader2.Read() && reader2.HasRows)
                                {
                                    info.Dbk = this.getData(reader2, "HDBK");
                                    info.FYear = this.getData(reader2, "HFYEAR");
                                    info.Year = this.getInt(reader2, "HYEAR");
                                    info.Month = this.getInt(reader2, "HMONTH");
                                    info.DocNo = this.getInt(reader2, "HDOCNO");
                                    info.DocDate = this.getDate(reader2, "HDOCDATE");
                                    info.DueDate = this.getDate(reader2, "HDUEDATE");
                                    info.CompanId = this.getData(reader2, "HID");
                                    info.CompanName = this.getData(reader2, "CNAME1");
                                    info.Currency = this.getData(reader2, "HCURRENCY");
                                    info.DiscRate = this.getDecimal(reader2, "HDISRATE");
                                    info.DiscDate = this.getDate(reader2, "HDISDATE");
                                    info.RemInt = this.getData(reader2, "HREMINT");
                                    info.RemExt = this.getData(reader2, "HREMEXT");
                                    info.Amount = this.getDecimal(reader2, "HAMOUNT");
                                    info.CurrAmount = this.getDecimal(reader2, "HCURAMN");
                                    info.DiscAmount = this.getDecimal(reader2, "HDISAMOUNT");

                                    // Amounts are stored signed, and only their size is shown.
                                    // Example: Amount -121.00 with DiscAmount 2.42 gives Amount
                                    // 121.00 and AmountToPay 118.58. Rounding to 2 decimals uses
                                    // banker's rounding, so 0.125 becomes 0.12.
                                    if (info.Amount.HasValue)
                                    {
                                        info.Amount = Math.Abs(info.Amount.Value);
                                        info.AmountToPay = info.Amount;
                                        if (info.CurrAmount.HasValue)
                                        {
                                            info.CurrAmount = Math.Abs(info.CurrAmount.Value);
                                        }

                                        if (info.DiscAmount.HasValue)
                                        {
                                            info.AmountToPay = Math.Round(info.AmountToPay.Value - Math.Abs(info.DiscAmount.Value), 2, MidpointRounding.ToEven);
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Info.Info("GetAccountingInfo: no chisto info");
                                }
                            }
                            finally
                            {
                                reader2.Close();
                            }
                        }

                        // Every history line, including customer and supplier lines, becomes a
                        // detail line showing its account and VAT code with headings.
                        AccountingInfoLine line = new AccountingInfoLine();
                        line.Account = this.StrParenthesis(this.getData(reader, "HID"), this.getData(reader, "ACCOUN_HEADING1"));
                        line.Amount = this.getDecimal(reader, "HAMOUNT");
                        line.Base = this.getDecimal(reader, "HBASE");
                        line.Tax = this.getDecimal(reader, "HTAX");
                        line.TaxND = this.getDecimal(reader, "HTAXND");
                        line.VatId = this.getData(reader, "HVATCODE");
                        line.VatNat = this.StrParenthesis(this.getData(reader, "VNAT1"), this.getData(reader, "VAT_HEADING1"));
                        line.VatRate = this.getDecimal(reader, "VCOMPUTE");
                        info.Lines.Add(line);
                    }

                }
                finally
                {
                    reader.Close();
                }

                // Cost lines are read only when at least one cost definition exists, since their
                // columns are named after those definitions.
                List<AccountingInfoConfigCostInfo> cis = this.GetAccountingInfoCostInfos(application);
                if (cis.Count > 0)
                {
                    AdsCommand cmd3 = new AdsCommand("SELECT COHIST.*,\r\n" +
                                              "       ACCOUN.HEADING1 ACCOUN_HEADING1\r\n" +
                                              "FROM AC_COHIST COHIST\r\n" +
                                              "     LEFT JOIN AC_ACCOUN ACCOUN ON UPPER(COHIST.HID) = UPPER(ACCOUN.AID)\r\n" +
                                              "WHERE UPPER(HDBK) = :HDBK AND\r\n" +
                                              "      UPPER(HFYEAR) = :HFYEAR AND\r\n" +
                                              "      HDOCNO = :HDOCNO\r\n" +
                                              "ORDER BY UPPER(HDBK),UPPER(HFYEAR),HDOCNO,HORDERNO", Connection);

                    cmd3.Parameters.Add(hdbk);
                    cmd3.Parameters.Add(hfyear);
                    cmd3.Parameters.Add(hdocno);
                    AdsDataReader reader3 = cmd3.ExecuteReader();
                    try
                    {
                        while (reader3.Read())
                        {
                            AccountingInfoCostLine info2 = new AccountingInfoCostLine();
                            info2.Account = this.StrParenthesis(this.getData(reader3, "HID"), this.getData(reader3, "ACCOUN_HEADING1"));
                            info2.Amount = this.getDecimal(reader3, "HAMOUNT");

                            for (int j = 0; j < cis.Count; j++)
                            {
                                AccountingInfoCostLineDetail info3 = new AccountingInfoCostLineDetail();
                                // Example: a definition with ID "1" is read from column "cost_1"
                                // of AC_COHIST.
                                info3.Name = "cost_" + cis[j].Id;

                                int hField = reader3.GetOrdinal(info3.Name);
                                // The detail is added even when its column is NULL, with Value
                                // left unset, so each cost line has one detail per definition, in
                                // definition order.
                                if(hField >= 0)
                                if (!reader3.IsDBNull(hField))
                                {
                                    
                                    // String values are section codes. Their AC_COSECT heading is
                                    // appended when found, for example "P10 (Project)". Lookup
                                    // errors are ignored and keep the bare code.
                                    if (reader3.GetFieldType(hField) == typeof(string))
                                    {
                                        info3.Value = this.getData(reader3, info3.Name);

                                        if (!string.IsNullOrEmpty(info3.Value))
                                        {
                                            try
                                            {
                                                string rqt = "SELECT COSECT.HEADING1\r\n" +
                                                                     "FROM AC_COSECT COSECT\r\n" +
                                                                     "WHERE UPPER(ASECTION) = :ASECTION AND\r\n" +
                                                                     "      UPPER(AID) = :AID";
                                                AdsParameter Asection = new AdsParameter("ASECTION", cis[j].Id.ToUpper());
                                                AdsParameter code = new AdsParameter("AID", info3.Value.ToUpper());

                                                AdsCommand cmd23 = new AdsCommand(rqt, Connection);

                                                cmd23.Parameters.Add(Asection);
                                                cmd23.Parameters.Add(code);

                                                AdsDataReader reader23 = cmd23.ExecuteReader();
                                                while (reader23.Read())
                                                {
                                                    info3.Value = this.StrParenthesis(info3.Value, this.getData(reader23, "HEADING1"));
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    else if (reader3.GetFieldType(hField) == typeof(DateTime))
                                    {
                                        // Dates use the thread's short date format, and doubles
                                        // their default ToString, so both depend on
                                        // CurrentCulture.
                                        info3.Value = this.getDate(reader3, info3.Name).ToShortDateString();
                                    }
                                    else if (reader3.GetFieldType(hField) == typeof(double))
                                    {
                                        info3.Value = this.getDecimal(reader3, info3.Name).ToString();
                                    }
                                }
                                info2.Details.Add(info3);
                            }

                            info.CostLines.Add(info2);
                        }
                    }
                    finally
                    {
                        reader3.Close();
                    }
                }

                Logger.Info.Info("GetAccountingInfo: result return");

                return info;
            }
            else
            {
                Logger.Info.Info("GetAccountingInfo: docid not found");
                return info;
            }
        }

        /// <summary>
        /// Returns the cost definitions and whether pre-posting is active. That requires both
        /// AHISTOTEMP and CHISTOTEMP to be true in the first AC_ACTCFG row; a missing row or a NULL
        /// flag counts as off.
        /// </summary>
        internal AccountingInfoConfig GetAccountInfoConfig(MelvazoApplication application)
        {
            AccountingInfoConfig info = new AccountingInfoConfig();
            info.CostInfos.AddRange(this.GetAccountingInfoCostInfos(application).ToArray());

            AdsCommand cmd = new AdsCommand("SELECT AHISTOTEMP,CHISTOTEMP FROM AC_ACTCFG", Connection);
            AdsDataReader reader = cmd.ExecuteReader();

            if (
                reader.Read() &&
                this.getBool(reader, "AHISTOTEMP") &&
                this.getBool(reader, "CHISTOTEMP")
                )
            {
                info.PrePostActive = true;
                Logger.Info.Info("GetAccountInfoConfig: PrePost enabled");
            }
            else
            {
                info.PrePostActive = false;
                // No or reader rows : default (false)
                Logger.Info.Info("GetAccountInfoConfig: no result or PrePost disabled");
            }

            return info;
        }

        /// <summary>
        /// Checks that the document table has CURRENTAPPLEVEL and the status table has APPLEVEL by
        /// running queries that need those columns. Any error, including an unrelated one, returns
        /// false.
        /// </summary>
        internal bool isMelvazoUpToDate(MelvazoApplication application)
        {
            AdsCommand cmd = null;
            try
            {
                cmd = new AdsCommand(string.Format("SELECT CURRENTAPPLEVEL FROM {0}", application.Tables[0]), Connection);
                cmd.ExecuteScalar();
                cmd = new AdsCommand(string.Format("SELECT APPLEVEL FROM {0}", application.Tables[1]), Connection);
                cmd.ExecuteScalar();
                return true;
            }
            catch (System.Exception x)
            {
                return false;
            }
        }

        /// <summary>
        /// Same probe for ISADMINAPPROVAL in the user table. It returns false on any error.
        /// </summary>
        internal bool isCommonUpToDate(MelvazoApplication application)
        {
            AdsCommand cmd = null;
            try
            {
                cmd = new AdsCommand(string.Format("SELECT ISADMINAPPROVAL FROM {0}", application.Tables[0]), Connection);
                cmd.ExecuteScalar();
                return true;
            }
            catch (System.Exception x)
            {
                return false;
            }
        }

        /// <summary>
        /// Stamps LASTREAD with the current time on the caller's status row. This clears the bold
        /// and unread marker in getTree. DOCID and CREATEDBY are matched exactly, so they must be
        /// passed in stored case; the result is true when at least one row changed.
        /// </summary>
        internal bool SetRead(string docId, string pcid)
        {
            try
            {
                AdsCommand cmd2 = new AdsCommand("UPDATE DM_DOCAPPUSRSTATUS SET LASTREAD=:lastread WHERE DOCID=:docid AND CREATEDBY=:createdby", Connection);
                cmd2.Parameters.Add(new AdsParameter("lastread", DateTime.Now));
                cmd2.Parameters.Add(new AdsParameter("docid", docId));
                cmd2.Parameters.Add(new AdsParameter("createdby", pcid));

                if (cmd2.ExecuteNonQuery() >= 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.Error("Error in the SetRead", x);
                return false;
            }
        }

        /// <summary>
        /// Builds the circuit choices for a combo box: a leading "{ALL}" entry, which getTree's
        /// CIRCUIT filter treats as no restriction, followed by every APPCIRCUIT entry from
        /// AC_TABLES. Read errors are logged and the list built so far is returned.
        /// </summary>
        internal List<ComboValue> GetCircuits()
        {
            AdsDataReader readerWrite = null;

            List<ComboValue> li = new List<ComboValue>();

            string heading = "";
            // LanguageMelvazo is set only when the constructor received a language, so this switch
            // needs one. Unknown codes fall back to the French label.
            switch (this.LanguageMelvazo.ToUpper())
            {
                case "NLB":
                    heading = "Alle";
                    break;
                case "DEB":
                    heading = "Alle";
                    break;
                case "ENB":
                    heading = "All";
                    break;
                case "FRB":
                default:
                    heading = "Tous";
                    break;
            }

            // Same heading choice as getTree, so combo labels match the circuit names shown on
            // nodes; an empty heading falls back to the code.
            string heading2 = "";
            if (this.LanguageMelvazo == this.LanguageFolder)
            {
                heading2 = "HEADING1";
            }
            else
            {
                heading2 = "HEADING2";
            }

            li.Add(new ComboValue() { Id = "{ALL}", Value = heading });
            try
            {
                readerWrite = new AdsCommand(string.Format("SELECT * FROM AC_TABLES WHERE UPPER(TNAME)='APPCIRCUIT'"), Connection).ExecuteReader();

                while (readerWrite.Read())
                {
                    ComboValue v = new ComboValue();
                    v.Id = getData(readerWrite, "TCODE");
                    v.Value = getData(readerWrite, heading2);
                    if (string.IsNullOrEmpty(v.Value))
                    {
                        v.Value = v.Id;
                    }
                    li.Add(v);
                }
            }
            catch (System.Exception x)
            {
                Logger.Error.ErrorFormat("MelvazoDbUtils UpdateWorkFlowFile trace: " + x.Message + ": " + x.StackTrace);
            }
            finally
            {
                if (readerWrite != null) readerWrite.Close();
            }

            return li;
        }
    }
}
