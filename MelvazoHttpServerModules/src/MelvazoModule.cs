/*
 * Serves the HTTP side of a document approval workflow. Process sends paths under
 * sdata/melvazo50/if to ProcessSDataMelvazo and paths under file to ProcessFile, which picks a
 * handler by HTTP method and by the second path segment. Most handlers read query or form values
 * and open a MelvazoDbUtils on the common data (no folder, flag true), on one named folder (flag
 * false), or on both. They answer through the two Response helpers and close each MelvazoDbUtils
 * in a finally block. Login checks the password, the user's approval and whether both data stores
 * are up to date, then issues a code from AccessCode; checkLogin and the tree request recompute
 * that code with the same per-process AccessKey and compare it. The Language field is shared state
 * on the instance: getUserLang overwrites it, and handlers that get no lang parameter fall back to
 * it.
 */
using HttpServer;
using HttpServer.Sessions;
using HttpServer.HttpModules;
using HttpServer.SDATA;
using MailKit.Net.Smtp;
using MailKit;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

using Melvazo.HttpServer.Modules.Data;

namespace Melvazo.HttpServer.Modules {

    public class MelvazoModule : HttpModule {
        /// <summary>
        /// Loaded by assembly name once, when the type is first initialized. If it cannot be found,
        /// the type initializer fails and no MelvazoModule can be built. locRM reads the localized
        /// strings from it under the base name Resources.Resource.
        /// </summary>
        private static Assembly resourceAssembly = Assembly.Load("Resources");
        // Key of the access codes that Login gives; each start draws a new one.
        private static readonly byte[] AccessKey = new HMACMD5().Key;

        /// <summary>
        /// Win32 INI reader. It copies the value of key in section of filePath into retVal, at most
        /// size characters including the terminating null, and falls back to def when the key is
        /// absent. GetDefaultLang calls it on MelvazoIni.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Static, so every instance sees the log value passed to the most recently constructed
        /// one.
        /// </summary>
        public static string LOG { get; set; }
        /// <summary>
        /// Fallback culture for handlers that receive no lang parameter and for those that never
        /// read one. getUserLang overwrites it, so later requests on this instance inherit the last
        /// language resolved there.
        /// </summary>
        private string Language = "fr-BE";
        /// <summary>
        /// Path of the INI file whose VERSION/DefaultLang entry GetDefaultLang reads.
        /// </summary>
        private string MelvazoIni = "";
        /// <summary>
        /// Passed unchanged to each MelvazoDbUtils created in this class.
        /// </summary>
        private string ConfigIni = "";
        /// <summary>
        /// GetString is called with no culture argument, so the text follows the current thread's
        /// UI culture and not the request's lang parameter.
        /// </summary>
        ResourceManager locRM = new ResourceManager("Resources.Resource", resourceAssembly);
        //************************************************************
        // Init 
        //************************************************************
        public MelvazoModule(JObject config, string log, string melvazoIni, string configIni) {
            // The paths are stored before Configure runs, and Configure runs before the converters
            // are built. Configure swallows its own errors, so a bad configuration still yields an
            // instance whose MelvazoCommonData and FilesDirectory may be null.
            LOG = log;
            MelvazoIni = melvazoIni;
            ConfigIni = configIni;
            Configure(config);
            // The query-expression converter is built from the model converter, so the model
            // converter has to exist first.
            ModelConverter = new SDataModelConverter();
            QueryExpressionConverter = new SDataQueryExpressionConverter(ModelConverter);
        }

        /// <summary>
        /// Connection text for the shared data. It is passed to every MelvazoDbUtils and to
        /// SmtpUtils in sendMail.
        /// </summary>
        private string MelvazoCommonData { get; set; }
        /// <summary>
        /// Taken from the top-level www entry of the configuration.
        /// </summary>
        private string FilesDirectory { get; set; }

        private SDataQueryExpressionConverter QueryExpressionConverter { get; set; }
        private SDataModelConverter ModelConverter { get; set; }

        //=======================
        // Config
        //=======================
        void Configure(JObject config) {
            try {
                JObject melvazo = (JObject)config["melvazo"];
                MelvazoCommonData = (string)melvazo["melvazoCommonData"];
                // "Data Source=" is 12 characters, so Remove(0, 12) keeps the text from the first
                // backslash and the new prefix adds a second one in front. Example: Data
                // Source=\srv\share\db becomes Data Source=\\srv\share\db, a UNC-style path.
                if (MelvazoCommonData.StartsWith(@"Data Source=\")) {
                    MelvazoCommonData = @"Data Source=\" + MelvazoCommonData.Remove(0, 12);
                }
                FilesDirectory = (string)config["www"];
            } catch (Exception e) {
                // A failure is written twice: the message with its stack trace goes to the error
                // log, and a short notice goes to the main log. Properties assigned before the
                // throw keep their values.
                Logger.Error.ErrorFormat("CONFIGURE: " + e.Message + ": " + e.StackTrace);
                Logger.Instance.ErrorFormat("Error retrieving data config.json");
            }
        }

        //**********************************************
        // Public functions
        //**********************************************
        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session) {
            // Wraps the raw request so its path segments, method, form and query values can be
            // read through one object.
            var req = new SDataRequest(request);
            // Checked first, so a path under sdata/melvazo50/if never reaches the file routes.
            if (req.StartsLike("sdata", "melvazo50", "if")) {
                Logger.Instance.DebugFormat("{0} {1}", req.Method, req.Uri);
                return ProcessSDataMelvazo(req, response, session, request);
            } else if( req.StartsLike( "file")) {
                Logger.Instance.DebugFormat("{0} {1}", req.Method, req.Uri);
                return ProcessFile(req, response, session, request );
            }  
            // The request is not one of this module's paths; returning false leaves it unhandled
            // here.
            return false;
        }

        /// <summary>
        /// Routes by HTTP method, then by the second path segment. The segment names are written
        /// here as the client must send them; IsLike decides how exactly they are matched.
        /// </summary>
        private bool ProcessFile(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req ) {
            try {
                // POST routes take their main input from the form body: login, sending mail and
                // adding an approver.
                if ( request.Method == "POST") {
                    if( request.IsLike( "file", "login")) {
                        return Login(request, response, session, req);
                    } else if (request.IsLike("file", "sendmail")) {
                        return sendMail(request, response, session, req);
                    } else if (request.IsLike("file", "addapprob")) {
                        return addApprobationUser(request, response, session, req);
                    }
                } else if (request.Method == "GET") {
                    // GET routes either read data or trigger actions. accept, refuse and comment
                    // all go to ProcessFileFlow and differ only in the action string passed.
                    if (request.IsLike("file", "tree")) {
                        return ProcessFileTree(request, response, session, req);
                    } else if (request.IsLike("file", "GetDefaultLang")) {
                        return GetDefaultLang(request, response, session, req);
                    } else if (request.IsLike("file", "getFolders")) {
                        return GetFolders( request, response, session, req);
                    } else if (request.IsLike("file", "getUsers")) {
                        return GetUsers( request, response, session, req);
                    } else if (request.IsLike("file", "getBackups")) {
                        return GetBackups( request, response, session, req);
                    } else if (request.IsLike("file", "checkLogin")) {
                        return getAccess(request, response, session, req);
                    } else if (request.IsLike("file", "accept")) {
                        return ProcessFileFlow( request, response, session, req, "VALID");
                    } else if (request.IsLike("file", "refuse")) {
                        return ProcessFileFlow(request, response, session, req, "REFUSE");
                    } else if (request.IsLike("file", "comment")) {
                        return ProcessFileFlow(request, response, session, req, "COMMENT");
                    } else if (request.IsLike("file", "pdf")) {
                        return ProcessPdf(request, response, session, req);
                    } else if (request.IsLike("file", "lang")) {
                        return getUserLang(request, response, session, req);
                    } else if (request.IsLike("file", "restart")) {
                        return RestartServer(request, response, session, req);
                    } else if (request.IsLike("file", "version")) {
                        return GetVersion(request, response, session, req);
                    } else if (request.IsLike("file", "getUsersApprob")) {
                        return GetUsersApprob(request, response, session, req);
                    } else if (request.IsLike("file", "getInfoUsersApprob")) {
                        return GetInfoUsersApprob(request, response, session, req);
                    } else if (request.IsLike("file", "getCircuit")) {
                        return GetCircuit(request, response, session, req);
                    } else if (request.IsLike("file", "getAccountInfo")) {
                        return GetAccountingInfo(request, response, session, req);
                    } else if (request.IsLike("file", "getAccountInfoAvailable")) {
                        return GetAccountInfoAvailable(request, response, session, req);
                    } else if (request.IsLike("file", "getAccountInfoConfig")) {
                        return getAccountInfoConfig(request, response, session, req);
                    }
                   
                } else if (request.Method == "PUT") {
                    // The only PUT route marks a document as read.
                    if (request.IsLike("file", "setRead")) {
                        return SetRead(request, response, session, req);
                    }
                }
            } catch (Exception e) {
                // Any exception that a handler lets escape ends up here. The handler's finally
                // blocks have already closed its MelvazoDbUtils, and the request is reported as
                // not handled.
                Logger.Error.Error("GLOBAL CATCH! ", e);
            }
            // Reached for unknown method and segment pairs and after the catch above.
            return false;
        }

        private bool Login(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            // The user name is upper-cased, so it is checked and echoed in upper case. pass64 is
            // the Base64 form of the password's UTF-8 bytes and is decoded here before the check.
            string username = request.Form["username"].Value.ToUpper();
            string pass64 = request.Form["pass64"].Value != null ? Encoding.UTF8.GetString(Convert.FromBase64String(request.Form["pass64"].Value)) : null;
            string folder = request.Form["folder"].Value;
            string docid = request.Form["docid"].Value;
            // Compared with ON in any case further down. When it matches, the signed-in user acts
            // for the user chosen in listUserBackup.
            string hasBackup = request.Form["chkBackup"].Value;
            string userBackup = request.Form["listUserBackup"].Value != null ? request.Form["listUserBackup"].Value.ToUpper() : null;
            string rc = "";

            // The common-data utilities are opened before the try so that finally can close them.
            // The folder utilities are opened only once approval has passed, which is why finally
            // closes them only when they are set.
            MelvazoDbUtils melvazoDbUtils = new MelvazoDbUtils(MelvazoCommonData, null, true, Language, ConfigIni);
            MelvazoDbUtils dbUtils = null;
            try {
                // CheckUserPassword returns OK, INVALIDPASSWORD, or some other message text that
                // is shown to the user as it stands.
                rc = melvazoDbUtils.CheckUserPassword(username, pass64);
                if (rc == "OK") {
                    MelvazoApplication application = MelvazoManager.GetApplication("common");
                    string pcid = "";
                    string backup = "";
                    // Backup login: pcid becomes the user being stood in for, and backup becomes
                    // the user who actually signed in. Example: user B ticks the box and picks A,
                    // giving pcid A and backup B. Without the box, pcid is B and backup is null.
                    if (hasBackup != null && hasBackup.ToUpper() == "ON") {
                        pcid = userBackup;
                        backup = username;
                    } else {
                        pcid = username;
                        backup = null;
                    }
                    // Melvazo common up to date
                    if (melvazoDbUtils.isCommonUpToDate(application)) {
                        // Uers approved
                        if (melvazoDbUtils.CheckUserApproval(application, pcid, backup)) {
                            // Melvazo DB up to date
                            MelvazoApplication fApplication = MelvazoManager.GetApplication("file");
                            // The checks run in order: common data up to date, approval of pcid
                            // with its backup, then the folder's data up to date. The first step
                            // that fails decides which 403 message is sent.
                            dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, Language, ConfigIni);
                            if (dbUtils.isMelvazoUpToDate(fApplication)) {
                                // cd value
                                string sCd = AccessCode(docid, pcid);
                                // The backup field is added to the reply only for a backup login.
                                string _backup = string.IsNullOrEmpty(backup) ? "" : ", backup: \"" + backup + "\"";
                                // The reply is a JavaScript-style object with unquoted keys. msg
                                // joins user, document, folder and code with the | character, and
                                // cd carries the same code for the later checkLogin and tree
                                // requests.
                                Response(response, HttpStatusCode.OK, "{success: true, msg: \"" + username + "|" + docid + "|" + folder + "|" + sCd + "\", docid: \"" + docid + "\", pcid: \"" + pcid + "\", folder: \"" + folder + "\", cd: \"" + sCd + "\"" + _backup + "}", Encoding.UTF8, MimeType.Json);
                                Logger.Info.Info("Login: Access");
                            } else {
                                Response(response, HttpStatusCode.Forbidden, "{success: false, msg: \"BOBNOTUPTODATE\"}", Encoding.UTF8, MimeType.Json);
                                Logger.Info.Info("Login: Melvazo is not up to date");
                            }
                        } else {
                            Response(response, HttpStatusCode.Forbidden, "{success: false, msg: \"NO APPROVAL\"}", Encoding.UTF8, MimeType.Json);
                            Logger.Info.Info("Login: Not User approval | username: " + username);
                        }
                    } else {
                        Response(response, HttpStatusCode.Forbidden, "{success: false, msg: \"BOBNOTUPTODATE\"}", Encoding.UTF8, MimeType.Json);
                        Logger.Info.Info("Login: Melvazo common is not up to date");
                    }
                } else if (rc == "INVALIDPASSWORD") {
                    Response(response, HttpStatusCode.Forbidden, "{success: false, msg: \"NO ACCESS\"}", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("Login: Not Access | username: " + username);
                } else {
                    // Any other result is treated as a message to show. Its line breaks become <br
                    // /> so the text stays on one JSON line and renders as HTML line breaks.
                    rc = rc.Replace("\r\n", "<br />").Replace("\n", "<br />");
                    Response(response, HttpStatusCode.Forbidden, string.Format("{{success: false, msg: \"{0}\"}}", rc), Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("Login: Not Access Validity | username: " + username);
                }
            } catch (PathNetworkException exception) {
                // Raised when a configured path cannot be reached; the path is sent back so it can
                // be checked. Other exceptions reach ProcessFile's catch after finally has run.
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("Login: Ko, verify the following path: " + exception.PathError);
            } finally {
                // Both utilities are closed whichever branch ran, including after an exception.
                melvazoDbUtils.Close();
                if (dbUtils != null) {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool sendMail(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("sendMail: Start");
            // The mail fields come from the form body, while pcid, docid, folder and lang come
            // from the query string.
            string mailTo = request.Form["mailTo"].Value;
            string mailSubject = request.Form["mailSubject"].Value;
            string mailBody = request.Form["mailBody"].Value;

            string pcid = "";
            string docid = "";
            string folder = "";
            string lang = "";
            request.Parameters.TryGetValue("pcid", out pcid);
            request.Parameters.TryGetValue("docid", out docid);
            request.Parameters.TryGetValue("folder", out folder);
            // lang falls back to the instance Language when the parameter is absent.
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }

            // All three mail fields are required. If one is missing, the reply is 400 with a
            // localized message and no database is opened.
            if (string.IsNullOrEmpty(mailTo) || string.IsNullOrEmpty(mailSubject) || string.IsNullOrEmpty(mailBody)) {
                Response(response, HttpStatusCode.BadRequest, locRM.GetString("bobmodule_sendmail_fieldrequired"), Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("sendMail: mailTo = " + mailTo);
                return true;
            }
            // common
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, null, true, lang, ConfigIni);
            // file
            MelvazoDbUtils fileDbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
            // Both utilities are created before the try so that finally closes them on success and
            // on failure alike.
            try {
                List<string> mailTos = new List<string>();
                string subject = "";
                string body = "";
                List<string> attachments = new List<string>();

                // mailTo goes in as a single entry, so SmtpUtils receives a list with one item.
                mailTos.Add(mailTo);
                subject = mailSubject;
                body = mailBody;

                // Get user information
                User user = dbUtils.GetUser(pcid);
                // A known user adds their own address to the subject. Example: subject Invoice and
                // a user whose eMail is E give Invoice (from E). An unknown pcid leaves the
                // subject as typed.
                if(user != null) {
                    subject = subject + " (from " + user.eMail + ")";
                }
                
                // The document's file path from the folder data becomes the only attachment. An
                // empty or null path sends the mail with no attachment.
                string path = fileDbUtils.getPdf(docid);
                if (!string.IsNullOrEmpty(path)) {
                    attachments.Add(path);
                }

                // SmtpUtils gets the common data connection text, from which it works out its mail
                // settings.
                SmtpUtils smtpUtil = new SmtpUtils(MelvazoCommonData);
                smtpUtil.SendMail(mailTos, subject, body, attachments);

                SubmitJson submitJson = new SubmitJson();
                submitJson.success = true;
                submitJson.msg = locRM.GetString("bobmodule_sendmail_success");
                Response(response, HttpStatusCode.OK, JsonConvert.SerializeObject(submitJson), Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("Mail send to '" + mailTo);

            } catch (Exception exception) {
                // On any failure the client gets a 500 with the localized error text, and the
                // exception goes to the error log.
                SubmitJson submitJson = new SubmitJson();
                submitJson.success = false;
                submitJson.msg = "Error during sending email";
                Response(response, HttpStatusCode.InternalServerError, locRM.GetString("bobmodule_sendmail_errorsendmail"), Encoding.UTF8, MimeType.Json);
                Logger.Error.Error("sendMail: error during sending email", exception);
            } finally {
                // Closed in the same order they were opened.
                dbUtils.Close();
                fileDbUtils.Close();
            }

            return true;
        }

        private bool addApprobationUser(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("addApprobationUser: Start");
            string userApprob = "";
            string docid = "";
            string folder = "";
            string lang = "";

            // userApprob comes from the form body; docid, folder and lang come from the query
            // string.
            userApprob = request.Form["userApprob"].Value;
            request.Parameters.TryGetValue("docid", out docid);
            request.Parameters.TryGetValue("folder", out folder);
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }

            // A missing approver reuses the mail form's "field required" text and gets a 400.
            if (string.IsNullOrEmpty(userApprob)) {
                Response(response, HttpStatusCode.BadRequest, locRM.GetString("bobmodule_sendmail_fieldrequired"), Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("addApprobationUser: docid = " + docid);
                return true;
            }

            // The file application is required. Without it the reply is 404 with a short HTML
            // text, before any database is opened.
            MelvazoApplication application = MelvazoManager.GetApplication("file");
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("ProcessFileTree: Bad Application");
                return true;
            }

            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
            try {
                // Only the exact result OK counts as success; anything else gives a 500.
                // Exceptions are not caught here: they reach ProcessFile's catch after finally has
                // closed dbUtils.
                if (dbUtils.AddApprobUser(application, userApprob, docid) == "OK") {
                    SubmitJson submitJson = new SubmitJson();
                    submitJson.success = true;
                    submitJson.msg = locRM.GetString("bobmodule_addapprob_success");
                    Response(response, HttpStatusCode.OK, JsonConvert.SerializeObject(submitJson), Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("Approbation user successfully added '" + userApprob + "'");
                } else {
                    Response(response, HttpStatusCode.InternalServerError, locRM.GetString("bobmodule_addapprob_error"), Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("Approbation user not added '" + userApprob + "'");
                }
            } finally {
                dbUtils.Close();
            }
            return true;
        }

        private bool GetCircuit(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetCircuit: Start");
            string folder = "";
            request.Parameters.TryGetValue("folder", out folder);

            // Without a folder nothing is written to the response, yet true is returned, so the
            // request counts as handled.
            if (!string.IsNullOrEmpty(folder)) {
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, Language, ConfigIni);
                try {
                    List<ComboValue> circuits = dbUtils.GetCircuits();
                    // The list is wrapped in an object, {"circuits": [...]}, where each item is a
                    // serialized ComboValue.
                    string json = "{\"circuits\": ";
                    json += JsonConvert.SerializeObject(circuits) + "}"; ;
                    Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GeInfotUsersApprob: Ok");
                } catch (Exception exception) {
                    Response(response, HttpStatusCode.InternalServerError, "Error getting circuit", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetCircuit: Error getting circuit", exception);
                } finally {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool GetAccountInfoAvailable(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetAccountInfoAvailable: Start");
            string folder = "";
            string docId = "";
            string lang = "";

            request.Parameters.TryGetValue("folder", out folder);
            // The query key here is docId with a capital I, unlike the docid used by sendMail and
            // addApprobationUser.
            request.Parameters.TryGetValue("docId", out docId);
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }

            // The application check comes before the folder check, so a missing file application
            // gives 404 even when no folder was sent.
            MelvazoApplication application = MelvazoManager.GetApplication("file");
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("GetAccountingInfo: Bad Application");
                return true;
            }
            // An empty folder writes nothing and still returns true.
            if (!string.IsNullOrEmpty(folder)) {
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
                try {
                    AccountingInfoAvailable data = dbUtils.GetAccountInfoAvailable(application, docId);
                    // The object is serialized as GetAccountInfoAvailable returned it; a null
                    // result becomes the JSON text null.
                    string json = JsonConvert.SerializeObject(data);
                    Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetAccountInfoAvailable: Ok");
                } catch (Exception exception) {
                    Response(response, HttpStatusCode.InternalServerError, "GetAccountInfoAvailable error", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetAccountInfoAvailable: Error getting info", exception);
                } finally {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool GetAccountingInfo(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetAccountingInfo: Start");
            string folder = "";
            string docId = "";
            string lang = "";

            request.Parameters.TryGetValue("folder", out folder);
            request.Parameters.TryGetValue("docId", out docId);
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }

            // Same order as GetAccountInfoAvailable: application first, then folder. Only the
            // DbUtils call and the log text differ.
            MelvazoApplication application = MelvazoManager.GetApplication("file");
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("GetAccountingInfo: Bad Application");
                return true;
            }
            if (!string.IsNullOrEmpty(folder)) {
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
                try {
                    AccountingInfo data = dbUtils.GetAccountingInfo(application, docId);
                    string json = JsonConvert.SerializeObject(data);
                    Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetAccountingInfo: Ok");
                } catch (Exception exception) {
                    // A failure becomes a 500 with a fixed text, and the exception goes to the
                    // info log, not the error log.
                    Response(response, HttpStatusCode.InternalServerError, "GetAccountingInfo error", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetAccountingInfo: Error getting info", exception);
                } finally {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool getAccountInfoConfig(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("getAccountInfoConfig: Start");
            string folder = "";
            request.Parameters.TryGetValue("folder", out folder);
            // The application is fetched before the folder is checked, so a missing application is
            // reported first.
            MelvazoApplication application = MelvazoManager.GetApplication("file");

            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("getAccountInfoConfig: Bad Application");
                return true;
            }

            if (!string.IsNullOrEmpty(folder)) {
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, Language, ConfigIni);
                try {
                    // Asks for the folder-wide configuration; no document id is involved.
                    AccountingInfoConfig circuits = dbUtils.GetAccountInfoConfig(application);
                    string json = JsonConvert.SerializeObject(circuits);
                    Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("getAccountInfoConfig: Ok");
                } catch (Exception exception) {
                    Response(response, HttpStatusCode.InternalServerError, "Error getting getAccountInfoConfig", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("getAccountInfoConfig", exception);
                } finally {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool GetInfoUsersApprob(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GeInfotUsersApprob: Start");
            string docId = "";
            string folder = "";
            request.Parameters.TryGetValue("docId", out docId);
            request.Parameters.TryGetValue("folder", out folder);
            // Both docId and folder are required; otherwise nothing is written and true is
            // returned.
            if (!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(folder)) {
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, Language, ConfigIni);
                try {
                    List<InfoDocUser> users =  dbUtils.GetDocUsers(docId);
                    // A null or empty user list writes no response, yet the Ok line is still
                    // logged and true is returned.
                    if( users != null && users.Count > 0) {
                        // Reply shape: {"users": [...]}, where each item is a serialized
                        // InfoDocUser.
                        string json = "{\"users\": ";
                        json += JsonConvert.SerializeObject(users) + "}"; ;
                        Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                    }
                    Logger.Info.Info("GeInfotUsersApprob: Ok");
                } catch (Exception exception) {
                    Response(response, HttpStatusCode.InternalServerError, "Error getting approbation users", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GeInfotUsersApprob: Error getting approbation users", exception);
                } finally {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool GetUsersApprob(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetUsersApprob: Start");
            string docId = "";
            string folder = "";
            request.Parameters.TryGetValue("docId", out docId);
            request.Parameters.TryGetValue("folder", out folder);
            // Needs both docId and folder; otherwise the response is left untouched.
            if(!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(folder)){
                MelvazoDbUtils dbUtilsC = new MelvazoDbUtils(MelvazoCommonData, null, true, Language, ConfigIni);
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, Language, ConfigIni);
                try {
                    // The candidates are all users from the common data minus those the document
                    // already has. Example: common users A, B and C with document user B leave A
                    // and C. List.Remove drops one occurrence for each match.
                    List<String> users = dbUtilsC.GetUsers();
                    foreach (string userExist in dbUtils.GetUsers(docId)) {
                        if (users.Contains(userExist)) {
                            users.Remove(userExist);
                        }
                    }
                    // Built by hand: each user becomes {name: "X", value: "X"} with unquoted keys,
                    // and the entries are joined by commas.
                    string json = "{\"users\": [";
                    string tabUser = "";
                    foreach (string user in users) {
                        tabUser += "{name: \"" + user + "\", value: \"" + user + "\"},";
                    }
                    // Drops the trailing comma. When no user is left the array stays empty, giving
                    // {"users": []}.
                    json += !string.IsNullOrEmpty(tabUser) ? tabUser.Remove(tabUser.Length - 1) : "";
                    json += "]}"; ;
                    Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetUsersApprob: Ok");
                } catch (Exception exception) {
                    Response(response, HttpStatusCode.InternalServerError, "Error getting approbation users", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("GetUsersApprob: Error getting approbation users", exception);
                } finally {
                    dbUtilsC.Close();
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool GetVersion(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetVersion: Start");
            string version = "";

            try {
                // Reads the file version of the assembly this code runs in and sends it as bare
                // text with the JSON content type.
                version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                Response(response, HttpStatusCode.OK, version, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetVersion: Ok");
            } catch (PathNetworkException exception) {
                Response(response, HttpStatusCode.InternalServerError, "Fail", Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetVersion: Error", exception);
            }
            return true;
        }

        private bool GetFolders(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetFolders: Start");
            // Folder names come from the common data (no folder, flag true).
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, null, true, Language, ConfigIni);
            try {
                List<string> folders = dbUtils.GetFolders();
                // Hand-built, in the same shape as GetUsers: {"folders": [{name: "F", value: "F"},
                // ...]}.
                string json = "{\"folders\": [";
                foreach (string folder in folders) {
                    json += "{name: \"" + folder + "\", value: \"" + folder + "\"},";
                }
                // The trailing comma is removed only when at least one folder was written; with no
                // folders the result is {"folders": []}.
                if (folders.Count > 0)
                    json = json.Remove(json.Length - 1);
                json += "]}"; ;
                Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetFolders: Ok");
            } catch (PathNetworkException exception) {
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetFolders: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtils.Close();
            }

            return true;
        }

        private bool GetUsers(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetUsers: Start");
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, null, true, Language, ConfigIni);
            try {
                // Uses the full list from GetUsers() with no per-document filter, unlike
                // GetUsersApprob.
                List<string> users = dbUtils.GetUsers();
                string json = "{\"users\": [";
                foreach (string user in users) {
                    json += "{name: \"" + user + "\", value: \"" + user + "\"},";
                }
                // Example: users A and B build {"users": [{name: "A", value: "A"},{name: "B",
                // value: "B"}]} once the last comma is removed.
                if (users.Count > 0)
                    json = json.Remove(json.Length - 1);
                json += "]}"; ;
                Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetUsers: Ok");
            } catch (PathNetworkException exception) {
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetUsers: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtils.Close();
            }

            return true;
        }

        private bool GetBackups(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetBackups: Start");
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, null, true, Language, ConfigIni);
            try {
                string pcid = "";
                // pcid selects whose backup users are listed. It is read inside the try, so
                // finally closes dbUtils even if reading it fails.
                request.Parameters.TryGetValue("pcid", out pcid);
                List<string> backups = dbUtils.GetBackups(pcid);
                string json = "{\"backups\": [";
				string tabBackup ="";
                foreach (string backup in backups) {
                    tabBackup += "{name: \"" + backup + "\", value: \"" + backup + "\"},";
                }
				// The trailing comma is removed only when at least one backup was written;
				// otherwise the result is {"backups": []}.
				if( !String.IsNullOrEmpty(tabBackup))
					tabBackup = tabBackup.Remove(tabBackup.Length - 1);
                json = json + tabBackup + "]}";
                Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetBackups: Ok");
            } catch (PathNetworkException exception) {
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("GetBackups: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtils.Close();
            }

            return true;
        }

        private bool GetDefaultLang(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("GetDefaultLang: Start");
            // The capacity of 10 bounds the read: GetPrivateProfileString writes at most 9
            // characters plus the terminating null.
            StringBuilder language = new StringBuilder(10);
            // Reads DefaultLang in the VERSION section of MelvazoIni, with an empty default when
            // the key or the file is missing.
            GetPrivateProfileString("VERSION", "DefaultLang", "", language, language.Capacity, MelvazoIni);
            if (language.ToString() != "") {
                string languageCode = "";
                // Three-letter codes map to lower-case culture names, and FRB or any unknown code
                // gives fr-be. Example: NLB gives nl-be and DEB gives de-de.
                switch (language.ToString()) {
                    case "NLB": languageCode = "nl-be"; break;
                    case "ENB": languageCode = "en-us"; break;
                    case "DEB": languageCode = "de-de"; break;
                    case "FRB":
                    default: languageCode = "fr-be"; break;
                }
                Response(response, HttpStatusCode.OK, languageCode, Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("GetDefaultLang: melvazo.ini lang \"" + language.ToString() + "\", convert lang \"" + languageCode + "\"");
            } else {
                // When nothing was read, the reply is the same fr-be default, with a different log
                // line.
                Response(response, HttpStatusCode.OK, "fr-be", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("GetDefaultLang: No find in melvazo.ini default fr-be");
            }
            return true;
        }

        private bool getAccess(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("getAccess: Start");
            string docId = "";
            string pcid = "";
            string cd = "";
            string folder = "";
            string bckUser = "";
            string lang = "";

            request.Parameters.TryGetValue("docId", out docId);
            request.Parameters.TryGetValue("pcid", out pcid);
            request.Parameters.TryGetValue("cd", out cd);
            request.Parameters.TryGetValue("folder", out folder);
            request.Parameters.TryGetValue("bckUser", out bckUser);  // Nullable
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }

            // Approval and backup are checked against the common application; the up-to-date check
            // uses the file application.
            MelvazoApplication application = MelvazoManager.GetApplication("common");
            // Both utilities are opened up front, before any parameter is checked, and finally
            // closes both.
            MelvazoDbUtils dbUtilsC = new MelvazoDbUtils(MelvazoCommonData, null, true, lang, ConfigIni);
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
            try {
                // Evaluated left to right with short-circuiting. An empty docId, pcid or cd skips
                // the database, and CheckUserBackup runs only after CheckUserApproval has
                // succeeded. Failing any of these gives the Url Parameters Missed text.
                if (docId != "" && pcid != "" && cd != "" && dbUtilsC.CheckUserApproval(application, pcid, bckUser) && dbUtilsC.CheckUserBackup(application, pcid, bckUser)) {
                    if (dbUtils.isMelvazoUpToDate(MelvazoManager.GetApplication("file"))) {
                        // Recomputes the code that Login issued. It matches only for the same
                        // docId and pcid, and only while the process that issued it is still
                        // running, since AccessKey is drawn anew at each start.
                        if (AccessCode(docId, pcid) == cd) {
                            // Every outcome in this block answers 200 with a plain text body, so
                            // the client tells them apart by the text: Access, No Access,
                            // BOBNOTUPTODATE or Url Parameters Missed.
                            Response(response, HttpStatusCode.OK, "Access", Encoding.UTF8, MimeType.Html);
                            Logger.Info.Info("getAccess: Access");
                        } else {
                            Response(response, HttpStatusCode.OK, "No Access", Encoding.UTF8, MimeType.Html);
                            Logger.Info.Info("getAccess: No Access");
                        }
                    } else {
                        Response(response, HttpStatusCode.OK, "BOBNOTUPTODATE", Encoding.UTF8, MimeType.Html);
                        Logger.Info.Info("getAccess: Melvazo is not up to date");
                    }
                } else {
                    Response(response, HttpStatusCode.OK, "Url Parameters Missed", Encoding.UTF8, MimeType.Html);
                    Logger.Info.Info("getAccess: Url Parameters Missed");
                }
            } catch (PathNetworkException exception) {
                // Only a path error escapes with a 500; the body names the unreachable path.
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("getAccess: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtilsC.Close();
                dbUtils.Close();
            }

            return true;
        }


        private bool getUserLang(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("getUserLang: Start");

            // Without the common application the reply is 404 and no database is opened.
            MelvazoApplication application = MelvazoManager.GetApplication("common");
            string userLang = null;

            /*language is in user table*/
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("getUserLang: Bad Application");
                return true;
            }
            string pcid = "";
            string bckUser = "";

            // Opened with a fixed fr-BE, not the instance Language.
            MelvazoDbUtils dbUtilsC = new MelvazoDbUtils(MelvazoCommonData, null, true, "fr-BE", ConfigIni);
            try {
                // bckUser is optional and passed on to the lookup exactly as read.
                request.Parameters.TryGetValue("bckUser", out bckUser);

                // pcid is required; without it the reply is the Bad language format text with
                // status 200.
                if (request.Parameters.TryGetValue("pcid", out pcid)) {

                    // A failed lookup is logged and treated as no language, so the reply falls
                    // back to fr-BE.
                    try {
                        userLang = dbUtilsC.getUserLang(application, pcid, bckUser);
                    } catch (Exception exception) {
                        Logger.Error.ErrorFormat("MelvazoModule getUserLang: " + exception.Message + ": " + exception.StackTrace);
                    }

                    // Maps the stored code to a culture and also stores it in Language, which
                    // changes the default for later requests on this instance. Example: NLB gives
                    // nl-BE, and an unknown code gives fr-BE. Unlike GetDefaultLang, these names
                    // keep an upper-case region.
                    if (userLang != null) {
                        if (userLang == "FRB") {
                            userLang = "fr-BE";
                            Language = userLang;
                        } else if (userLang == "NLB") {
                            userLang = "nl-BE";
                            Language = userLang;
                        } else if (userLang == "DEB") {
                            userLang = "de-DE";
                            Language = userLang;
                        } else if (userLang == "ENB") {
                            userLang = "en-US";
                            Language = userLang;
                        } else {
                            userLang = "fr-BE";
                            Language = userLang;
                        }
                        Response(response, HttpStatusCode.OK, userLang, Encoding.UTF8, MimeType.Html);
                        Logger.Info.Info("getUserLang: " + userLang);
                    } else {
                        // No language was stored: the reply is fr-BE and Language is left as it
                        // was.
                        Response(response, HttpStatusCode.OK, "fr-BE", Encoding.UTF8, MimeType.Html);
                        Logger.Info.Info("getUserLang: fr-BE");
                    }
                } else {
                    Response(response, HttpStatusCode.OK, "Bad language format", Encoding.UTF8, MimeType.Html);
                    Logger.Info.Info("getUserLang: Bad language format");
                }
            } catch (PathNetworkException exception) {
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("getUserLang: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtilsC.Close();
            }
            return true;
        }

        private bool ProcessFileFlow(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req, string action) {
            Logger.Info.Info("ProcessFileFlow: Start");
            // The file application is needed for all three actions, accept, refuse and comment.
            MelvazoApplication application = MelvazoManager.GetApplication("file");
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("ProcessFileFlow: Bad Application");
                return true;
            }

            string docId = "";
            string comment = "";
            string pcid = "";   //owner
            string folder = "";
            string bckuser = ""; //Nullable
            string filterW = "";
            string filterV = "";
            string filterP = "";
            string filterR = "";
            string lang = "";
            string viewMode = "";
            bool viewModeGlobal = false;

            request.Parameters.TryGetValue("docId", out docId);
            request.Parameters.TryGetValue("comment", out comment);
            request.Parameters.TryGetValue("pcid", out pcid);
            request.Parameters.TryGetValue("folder", out folder);
            request.Parameters.TryGetValue("bckuser", out bckuser);  // Nullable
            request.Parameters.TryGetValue("filterW", out filterW);
            request.Parameters.TryGetValue("filterV", out filterV);
            request.Parameters.TryGetValue("filterR", out filterR);
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }
            // pressed selects the view mode passed on to UpdateWorkFlowFile.
            request.Parameters.TryGetValue("pressed", out viewMode);
            if (!String.IsNullOrEmpty(filterW)) {
                filterP = filterW.ToUpper() == "TRUE" ? "true" : "false";
            }
            if (!String.IsNullOrEmpty(filterV)) {
                filterV = filterV.ToUpper() == "TRUE" ? "true" : "false";
            }
            if (!String.IsNullOrEmpty(filterR)) {
                filterR = filterR.ToUpper() == "TRUE" ? "true" : "false";
            }
            // An absent or empty pressed counts as true; otherwise only TRUE, in any case, is
            // true. Example: pressed=false gives false, and no pressed gives true.
            viewModeGlobal = String.IsNullOrEmpty(viewMode) ? true : viewMode.ToUpper() == "TRUE" ? true : false;

            // A null comment becomes empty text. The client sends line breaks as {CR}, which are
            // turned back into newline characters here. Example: ok{CR}thanks becomes ok, a
            // newline, then thanks.
            comment = (comment ?? "").Replace("{CR}", "\n");
            // The literal text undefined is treated as no backup user.
            if (bckuser == "undefined") {
                bckuser = "";
            }
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
            try {
                // Both a connection string and a dms path must exist before the workflow is
                // touched; otherwise the reply is 500 with an empty body.
                if (dbUtils.BuildConnectionString() != null && dbUtils.dms != null) {
                    try {
                        Tree tree = null;
                        // VALID and REFUSE call the same update with true or false as the
                        // decision, while COMMENT only stores the comment. Any other action leaves
                        // tree null and answers 500.
                        if (action == "VALID") {
                            tree = dbUtils.UpdateWorkFlowFile(application, pcid, docId, comment, true, bckuser, viewModeGlobal);
                        } else if (action == "REFUSE") {
                            tree = dbUtils.UpdateWorkFlowFile(application, pcid, docId, comment, false, bckuser, viewModeGlobal);
                        } else if (action == "COMMENT") {
                            tree = dbUtils.UpdateCommentFile(application, pcid, docId, comment, bckuser);
                        }
                        // The updated Tree is serialized as the reply; null means the database
                        // step did not produce one.
                        if (tree != null) {
                            string json = JsonConvert.SerializeObject(tree);
                            Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                            Logger.Info.Info("ProcessFileFlow: Feed OK: " + json);
                        } else {
                            Response(response, HttpStatusCode.InternalServerError, string.Empty, Encoding.UTF8, MimeType.Json);
                            Logger.Info.Info("ProcessFileFlow: Error DB");
                        }
                    } catch (Exception exception) {
                        // This inner catch takes any exception from the update,
                        // PathNetworkException included. The outer catch therefore only sees
                        // failures raised by the guard above.
                        Logger.Error.ErrorFormat("MelvazoModule ProcessFileFlow: " + exception.Message + ": " + exception.StackTrace);
                        Response(response, HttpStatusCode.InternalServerError, string.Empty, Encoding.UTF8, MimeType.Json);
                    }
                } else {
                    Response(response, HttpStatusCode.InternalServerError, string.Empty, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("ProcessFileFlow: Error path for access tables");
                }
            } catch (PathNetworkException exception) {
                // Here the message is serialized, so the body is a quoted JSON string rather than
                // the raw text other handlers send.
                Response(response, HttpStatusCode.InternalServerError, JsonConvert.SerializeObject("Please verify the following path: " + exception.PathError), Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("ProcessFileFlow: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtils.Close();
            }
            return true;
        }

        private bool ProcessFileTree(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("ProcessFileTree: Start");

            // The file application is checked before any parameter is read.
            MelvazoApplication application = MelvazoManager.GetApplication("file");
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("ProcessFileTree: Bad Application");
                return true;
            }

            string todo = "";
            string docId = "";
            string pcid = "";
            string folder = "";
            string cid = "";
            string access = "";
            string cd = "";
            string filterW = "";
            string filterV = "";
            string filterP = "";
            string filterR = "";
            string filterType = "";
            string filterText = "";
            string lang = "";
            bool filterWaiting = true;
            bool filterValidate = true;
            bool filterRefusse = true;

            request.Parameters.TryGetValue("todo", out todo);
            request.Parameters.TryGetValue("docId", out docId);
            request.Parameters.TryGetValue("pcid", out pcid);
            request.Parameters.TryGetValue("folder", out folder);
            request.Parameters.TryGetValue("cid", out cid);  // client ou fournisseur
            request.Parameters.TryGetValue("access", out access);
            request.Parameters.TryGetValue("cd", out cd);
            request.Parameters.TryGetValue("filterW", out filterW);
            request.Parameters.TryGetValue("filterV", out filterV);
            request.Parameters.TryGetValue("filterP", out filterP);
            request.Parameters.TryGetValue("filterR", out filterR);
            request.Parameters.TryGetValue("filterType", out filterType);
            request.Parameters.TryGetValue("filterText", out filterText);
            // Null filter values become empty strings, so GetJsonTree can upper-case filterText
            // without a null check.
            if (String.IsNullOrEmpty(filterType)) {
                filterType = "";
            }
            if (String.IsNullOrEmpty(filterText)) {
                filterText = "";
            }
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }
            // Each status filter defaults to true when absent; otherwise only TRUE, in any case,
            // is true. Waiting, validated and refused documents are therefore all included unless
            // the client turns one of them off.
            filterWaiting = String.IsNullOrEmpty(filterW) ? true : filterW.ToUpper() == "TRUE" ? true : false;
            filterValidate = String.IsNullOrEmpty(filterV) ? true : filterV.ToUpper() == "TRUE" ? true : false;
            filterRefusse = String.IsNullOrEmpty(filterR) ? true : filterR.ToUpper() == "TRUE" ? true : false;


            string json = null;
            // Data is read only when access is exactly true and cd equals the code Login issued
            // for this docId and pcid. Any other case falls through to the empty reply.
            if (access == "true" && AccessCode(docId, pcid) == cd) {
                try {
                    // docId is passed twice: once as the document to read and once as the one to
                    // focus in the tree.
                    json = GetJsonTree(application, pcid, todo, folder, cid, docId, filterWaiting, filterValidate, filterRefusse, filterType, filterText, lang, docId);
                } catch (PathNetworkException exception) {
                    Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("ProcessFileTree: Ko, verify the following path: " + exception.PathError);
                } catch (Exception exception) {
                    // Other failures are only logged; json stays null and the client gets the
                    // empty reply below.
                    Logger.Error.ErrorFormat("MelvazoModule ProcessFileTree: " + exception.Message + ": " + exception.StackTrace);
                }
            }
            // A null result, whether from refused access, an error or no data, is answered with
            // 200 and an empty body rather than an error code.
            if (json == null) {
                Response(response, HttpStatusCode.OK, string.Empty, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("ProcessFileTree: feed empty");
            } else {
                Response(response, HttpStatusCode.OK, json, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("ProcessFileTree: feed ok: " + json);
            }
            return true;
        }

        private bool ProcessPdf(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("ProcessPdf: Start");

            MelvazoApplication application = MelvazoManager.GetApplication("file");
            if (application == null) {
                Response(response, HttpStatusCode.NotFound, "Mauvaise application", Encoding.UTF8, MimeType.Html);
                Logger.Info.Info("ProcessPdf: Bad Application");
                return true;
            }

            string filename = "";
            string docId = "";
            string folder = "";
            string typeFile = "";
            string lang = "";
            request.Parameters.TryGetValue("docId", out docId);
            request.Parameters.TryGetValue("folder", out folder);
            // type=ok streams the stored file; any other value is handed to
            // MelvazoUtils.createpdf, which builds the bytes instead.
            request.Parameters.TryGetValue("type", out typeFile);
            if (!request.Parameters.TryGetValue("lang", out lang)) {
                lang = Language;
            }
            MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, lang, ConfigIni);
            try {
                // Same guard as ProcessFileFlow: both the connection string and the dms path must
                // exist.
                if (dbUtils.BuildConnectionString() != null && dbUtils.dms != null) {
                    // The private flag is read first and passed to getPdf together with the full
                    // path.
                    bool _private = dbUtils.DocIsPrivate(application, docId);
                    string[] paths = dbUtils.GetInfoFile(application, docId);
                    // The two parts are joined with no separator and then placed under dms after a
                    // backslash. Example: dms D:\dms with parts in\ and a.pdf give
                    // D:\dms\in\a.pdf.
                    filename = paths[0] + paths[1];
                    filename = dbUtils.dms + @"\" + filename;
                    byte[] bytes = null;
                    if (typeFile == "ok") {
                        if (bytes == null) {
                            // Only .pdf, .xml and .zip are read, compared in lower case. Any other
                            // extension leaves bytes null, which leads to a 404.
                            string extention = Path.GetExtension(paths[1]);
                            if (extention.ToLower() == ".pdf") {
                                bytes = dbUtils.getPdf(application, filename, "pdf", _private);
                            } else if (extention.ToLower() == ".xml") {
                                bytes = dbUtils.getPdf(application, filename, "xml", _private);
                            } else if (extention.ToLower() == ".zip") {
                                bytes = dbUtils.getPdf(application, filename, "zip", _private);
                            }
                        }
                    } else {
                        bytes = MelvazoUtils.createpdf(typeFile);
                    }
                    // Both the 404 and the 200 replies carry the PDF content type, including for
                    // xml and zip files.
                    if (bytes == null) {
                        Response(response, HttpStatusCode.NotFound, string.Empty, Encoding.UTF8, MimeType.PDF);
                        Logger.Info.Info("ProcessPdf: feed empty");
                    } else {
                        Response(response, HttpStatusCode.OK, bytes, Encoding.UTF8, MimeType.PDF);
                        Logger.Info.Info("ProcessPdf: feed ok: " + bytes);
                    }
                } else {
                    Response(response, HttpStatusCode.InternalServerError, string.Empty, Encoding.UTF8, MimeType.PDF);
                    Logger.Info.Info("ProcessPdf: Error path for access tables");
                }
            } catch (PathNetworkException exception) {
                Response(response, HttpStatusCode.InternalServerError, "Please verify the following path: " + exception.PathError, Encoding.UTF8, MimeType.Json);
                Logger.Info.Info("ProcessPdf: Ko, verify the following path: " + exception.PathError);
            } finally {
                dbUtils.Close();
            }
            return true;
        }

        private bool RestartServer(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("RestartServer: Start");
            string pcid = "";
            string date = "";
            string pass = "";
            request.Parameters.TryGetValue("pcid", out pcid);
            request.Parameters.TryGetValue("date", out date);
            request.Parameters.TryGetValue("pass", out pass);
            // All three parameters are required; if any one is missing the reply is 403 No Access.
            if (!string.IsNullOrEmpty(pcid) && !string.IsNullOrEmpty(date) && !string.IsNullOrEmpty(pass)) {
                // The expected pass is the MD5 of pcid, the fixed text melvazo and date, written
                // as upper-case hex. Example: pcid P1 and date D hash the ASCII bytes of
                // P1melvazoD, and each byte prints as two digits (0x0A as 0A), for 32 characters
                // in all.
                string key = pcid + "melvazo" + date;
                byte[] bytes = Encoding.ASCII.GetBytes(key);
                byte[] hash = MD5.Create().ComputeHash(bytes);
                StringBuilder sb = new StringBuilder();
                for (int n = 0; n < hash.Length; n++) {
                    sb.Append(hash[n].ToString("X2"));
                }
                // pass is upper-cased before the comparison, so its case does not matter.
                if (sb.ToString() == pass.ToUpper()) {
                    Logger.Info.Info("RestartServer: Access success, restart at " + DateTime.Now);
                    // Runs cmd.exe to stop and then start a Windows service; && runs the start
                    // only if the stop succeeds. Process.Start does not wait for the command, so
                    // the reply is sent while it is still running.
                    string command = "/c net stop Sage-approval && net start Sage-approval";
                    ProcessStartInfo processInfo = new ProcessStartInfo("cmd.exe");
                    processInfo.Arguments = command;
                    System.Diagnostics.Process.Start(processInfo);
                    Response(response, HttpStatusCode.OK, "Success", Encoding.UTF8, MimeType.Html);
                    Logger.Info.Info("RestartServer: Success");
                    return true;
                }
            }
            Response(response, HttpStatusCode.Forbidden, "No Access", Encoding.UTF8, MimeType.Html);
            Logger.Info.Info("RestartServer: No Access");
            return true;
        }

        private bool SetRead(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest req) {
            Logger.Info.Info("SetRead: Start");
            // Form values are upper-cased and a null value stays null. All three are required;
            // otherwise nothing is written and true is returned.
            string docId = request.Form["docId"].Value != null ? request.Form["docId"].Value.ToUpper() : null;
            string folder = request.Form["folder"].Value != null ? request.Form["folder"].Value.ToUpper() : null;
            string pcid = request.Form["pcid"].Value != null ? request.Form["pcid"].Value.ToUpper() : null;
            if (!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(pcid)) {
                MelvazoDbUtils dbUtils = new MelvazoDbUtils(MelvazoCommonData, folder, false, Language, ConfigIni);
                try {
                    // SetRead returning true gives 200 OK and false gives 500 KO; an exception
                    // gives 500 ERROR and is logged.
                    if (dbUtils.SetRead(docId, pcid)) {
                        Response(response, HttpStatusCode.OK, "OK", Encoding.UTF8, MimeType.Json);
                        Logger.Info.Info("SetRead: OK");
                    } else {
                        Response(response, HttpStatusCode.InternalServerError, "KO", Encoding.UTF8, MimeType.Json);
                        Logger.Info.Info("SetRead: KO");
                    }
                } catch (Exception exception) {
                    Response(response, HttpStatusCode.InternalServerError, "ERROR", Encoding.UTF8, MimeType.Json);
                    Logger.Info.Info("SetRead ERROR", exception);
                } finally {
                    dbUtils.Close();
                }
            }
            return true;
        }

        private bool ProcessSDataMelvazo(SDataRequest request, IHttpResponse response, IHttpSession session, IHttpRequest _req) {
            if (request.Method == "PUT") {
                if (request.StartsLike("sdata", "melvazo50", "if", "companies()")) {
                }
            }
            return true;
        }


        private string GetJsonTree(MelvazoApplication application, string pcid, string todo, string dossier, string companyName, string guid, bool filterW, bool filterV, bool filterR, string filterType, string filterText, string lang, string guidFocus = null) {
            // Arguments as ProcessFileTree passes them: dossier is the folder, companyName is the
            // cid parameter and guid is the document id.
            MelvazoDbUtils melvazoDbUtils = null;

            try {
                melvazoDbUtils = new MelvazoDbUtils(MelvazoCommonData, dossier, false, lang, ConfigIni);
            } catch (PathNetworkException exception) {
                // A path error is passed up so that ProcessFileTree can answer with the path;
                // other construction errors are only logged.
                throw exception;
            } catch (Exception exception) {
                Logger.Error.ErrorFormat("GetJsonTree: " + exception.Message + ": " + exception.StackTrace);
            }

            // Same guard as the other folder handlers: without a connection string or a dms path
            // the method returns null.
            if (melvazoDbUtils.BuildConnectionString() != null && melvazoDbUtils.dms != null) {
                Dictionary<string, List<Tree>> lTree = null;
                try {
                    // The search text is upper-cased before it reaches getTree.
                    filterText = filterText.ToUpper();
                    lTree = melvazoDbUtils.getTree(application, pcid, todo, guid, companyName, filterW, filterV, filterR, filterType, filterText, guidFocus);
                    if (!String.IsNullOrEmpty(companyName)) {
                        todo = "";
                    }

                    // A null dictionary gives null, which the caller answers with an empty reply.
                    if (lTree != null)
                        return parseJson( lTree, melvazoDbUtils, todo, guidFocus);
                    return null;
                } catch (Exception exception) {
                    Logger.Error.ErrorFormat("MelvazoModule GetJsonTree: " + exception.Message + ": " + exception.StackTrace);

                    return null;
                } finally {
                    melvazoDbUtils.Close();
                }
            } else {
                return null;
            }
        }

        private string parseJson(Dictionary<string, List<Tree>> tree, MelvazoDbUtils melvazoDbUtils, string todo, string guidFocus) {
            // The root node is named files; its children array is appended below and the object is
            // then closed with }.
            string json = "{\"text\":\"files\",\"children\":";
            List<TreeJson> lTreeSup = new List<TreeJson>();
            List<Tree> lTreeNoSup = new List<Tree>();
            List<string> lcid = new List<string>();
            Dictionary<string, Compan> dicName = new Dictionary<string, Compan>();
            if (tree.Count > 0) {
                // Collects the dictionary keys for a single GetNameSuppliers lookup.
                foreach (KeyValuePair<string, List<Tree>> kvp in tree) {
                    if (!lcid.Contains(kvp.Key)) {
                        lcid.Add(kvp.Key);
                    }
                }
                dicName = melvazoDbUtils.GetNameSuppliers(lcid);
                if (!String.IsNullOrEmpty(todo)) {
                    foreach (KeyValuePair<string, List<Tree>> kvp in tree) {
                        int index = 0;
                        string name = "";
                        TreeJson treeSup = new TreeJson();
                        try {
                            // A key with no entry in dicName throws here and is caught below,
                            // which leaves the label as the bare key.
                            Compan com = dicName[kvp.Key];
                            // Example: key S01 with cname Alpha gives the label S01 (Alpha); an
                            // empty cname gives just S01.
                            name = String.IsNullOrEmpty(com.cname) ? "" : " (" + com.cname + ")";
                            if (!String.IsNullOrEmpty(com.mail)) {
                                string mail = com.mail;
                            }
                        } catch (Exception) {
                        }
                        treeSup.text = kvp.Key + name;
                        // expanded is set as the string false, not a boolean, and every folder
                        // node uses the same supplier icon class.
                        treeSup.expanded = "false";
                        treeSup.iconCls = "tree-folder-supplier";
                        treeSup.children = kvp.Value;
                        lTreeSup.Add(treeSup);
                        index++;
                    }
                    json += JsonConvert.SerializeObject(lTreeSup) + "}";
                } else {
                    foreach (KeyValuePair<string, List<Tree>> kvp in tree) {
                        lTreeNoSup.AddRange(kvp.Value);
                    }
                    json += JsonConvert.SerializeObject(lTreeNoSup) + "}";
                }
            } else {
                // With no keys the reply is {"text":"files","children":[]}.
                json += "[]}";
            }
            return json;
        }

        private List<Tree> getTree(List<Tree> tree, string guidFocus, string todo, int i, string companyMail) {
            // Marks each line in place and returns the same list. With guidFocus set, only the
            // line whose guid equals it gets focus true. Otherwise only the line reached while i
            // is 0 gets it, so a call with i = 0 focuses the first line.
            foreach (Tree ligne in tree) {
                if (!String.IsNullOrEmpty(guidFocus)) {
                    if (ligne.guid == guidFocus) {
                        ligne.focus = "true";
                    } else {
                        ligne.focus = "false";
                    }
                } else {
                    if (i == 0) {
                        ligne.focus = "true";
                    } else {
                        ligne.focus = "false";
                    }
                }
                if (todo == "true") {
                    if (ligne.userstatus == "V") {
                        ligne.iconCls = "tree-leaf-VALID";
                    } else if (ligne.userstatus == "R") {
                        ligne.iconCls = "tree-leaf-REFUSE";
                    } else if (ligne.userstatus == "W" || String.IsNullOrEmpty(ligne.userstatus)) {
                        ligne.iconCls = "tree-leaf-WAITING";
                    }
                } else {
                    if (ligne.userstatus == "V") {
                        ligne.iconCls = "tree-leaf-VALID";
                    } else if (ligne.userstatus == "R") {
                        ligne.iconCls = "tree-leaf-REFUSE";
                    } else if (ligne.userstatus == "P") {
                        ligne.iconCls = "tree-leaf-PARTIAL";
                    } else if (ligne.userstatus == "W") {
                        ligne.iconCls = "tree-leaf-WAITING";
                    }
                }
                // Each line is marked as a leaf.
                ligne.leaf = true;
                i++;

            }
            return tree;
        }

        private string addChildren(string guid, string name, string comment, string commentUser, string status, string statusUser, bool focus, string companyName, string circuitId, string appComment, string circuitName, string context, string todo) {
            string clsv = "";
            string css = "";
            string focusBranch = "";
            if (todo == "true") {
                if (statusUser == "V") {
                    clsv = "\"iconCls\":\"tree-leaf-VALID\",";
                } else if (statusUser == "R") {
                    clsv = "\"iconCls\":\"tree-leaf-REFUSE\",";
                } else if (statusUser == "W" || String.IsNullOrEmpty(statusUser)) {
                    clsv = "\"iconCls\":\"tree-leaf-WAITING\","; // statut waiting
                }
            } else {
                if (status == "V") {
                    // File has the global statut valid
                    clsv = "\"iconCls\":\"tree-leaf-VALID\",";
                } else if (status == "R") {
                    // File has the global statut refuse
                    clsv = "\"iconCls\":\"tree-leaf-REFUSE\",";
                } else if (status == "P") {
                    clsv = "\"iconCls\":\"tree-leaf-PARTIAL\",";
                } else if (status == "W") {
                    clsv = "\"iconCls\":\"tree-leaf-WAITING\",";
                }
            }
            // focus is written as the string true or false, not as a JSON boolean.
            if (focus) {
                focusBranch = "\"focus\":\"true\",";
            } else {
                focusBranch = "\"focus\":\"false\",";
            }
            if (appComment == null) {
                appComment = "";
            }
            // RTF text is turned into plain text through a WinForms RichTextBox. If parsing fails,
            // the raw RTF is kept and the error is logged.
            if (appComment.StartsWith("{\\rtf")) {
                try {
                    RichTextBox txtBox = new RichTextBox();
                    txtBox.Rtf = appComment;
                    appComment = txtBox.Text;
                } catch (Exception e) {
                    Logger.Error.Error("Rtf in the global comment is not parsed!", e);
                }
            }

            // MelvazoUtils.ReplaceChar runs with true before the line breaks are converted.
            appComment = MelvazoUtils.ReplaceChar(appComment, true);

            // \r\n is replaced before \n, so a Windows line break yields one <br /> tag and no
            // stray \r.
            appComment = appComment.Replace("\r\n", "<br />");
            appComment = appComment.Replace("\n", "<br />");

            // Double quotes in commentUser are escaped for the JSON string, and null becomes
            // empty.
            if (commentUser != null) {
                commentUser = commentUser.Replace("\"", "\\\"");
            } else {
                commentUser = "";
            }

            // An empty context is replaced by a localized notice wrapped in a div with class
            // contextBlock.
            if( string.IsNullOrEmpty( context)) {
                context = "<div class='contextBlock'>" + locRM.GetString("bobmodule_nocontext") + "</div>";
            }
            // Builds one leaf object that ends with a comma so it can be joined with others; css
            // is still empty at this point.
            string json = "{\"guid\":\"" + guid + "\",\"comment\":\"" + comment + "\",\"commentUser\":\"" + commentUser + "\",\"status\":\"" + status + "\",\"userstatus\":\"" + statusUser + "\",\"text\":\"" + name + "\"," + focusBranch + clsv + css + "\"companyName\":\"" + companyName + "\",\"circuitId\":\"" + circuitId + "\",\"circuitName\":\"" + circuitName + "\",\"context\":\""+ context + "\",\"appComment\":\"" + appComment + "\",\"leaf\":true},";
            return json;

        }

        //**** Use for test purpose ****
        private string GetJsonTreeFS() {
            // Fixed root directory. Its own last segment, files, marks the level whose files go
            // straight to the top of the tree in parseJsonFS.
            string rootDir = @"C:\Program Files (x86)\SageServer\HttpServerSetupMelvazo2\www\files";

            Stack<string> dirStack = new Stack<string>(20);
            Dictionary<string, FileInfo[]> tab = new Dictionary<string, FileInfo[]>();
            // A missing root throws ArgumentException before anything is read.
            if (!Directory.Exists(rootDir)) {
                throw new ArgumentException();
            }
            dirStack.Push(rootDir);

            // Depth-first walk with an explicit stack: each popped directory's files are stored
            // under its last path segment, then its subdirectories are pushed.
            while (dirStack.Count > 0) {
                string currentDir = dirStack.Pop();
                string[] arDir = currentDir.Split('\\');
                // Example: C:\a\files\x gives the key x.
                string folderName = arDir[arDir.Length - 1];
                string[] subDirs = null; ;
                try {
                    subDirs = Directory.GetDirectories(currentDir);
                } catch (UnauthorizedAccessException e) {
                    Logger.Instance.DebugFormat("ERROR DIRECTORY UnauthorizedAccessException: {0}", e.Message);
                } catch (DirectoryNotFoundException exception) {
                    Logger.Instance.DebugFormat("ERROR DIRECTORY DirectoryNotFoundException: {0}", exception.Message);
                }

                string[] files = null;
                try {
                    files = Directory.GetFiles(currentDir);
                } catch (UnauthorizedAccessException e) {
                    Logger.Instance.DebugFormat("ERROR FILE UnauthorizedAccessException: {0}", e.Message);
                } catch (DirectoryNotFoundException exception) {
                    Logger.Instance.DebugFormat("ERROR FILE DirectoryNotFoundException: {0}", exception.Message);
                }
                // One slot per file path. A FileInfo that cannot be built leaves its slot null
                // while i still advances, which keeps the slots aligned with files.
                FileInfo[] arFi = new FileInfo[files.Length];
                int i = 0;
                foreach (string filepath in files) {

                    try {
                        FileInfo fi = new FileInfo(filepath);
                        arFi[i] = fi;
                    } catch (FileNotFoundException exception) {
                        Logger.Instance.DebugFormat("ERROR FILEINFO FileNotFoundException: {0}", exception.Message);
                    }
                    i++;
                }
                // Dictionary.Add throws ArgumentException when two directories share the same last
                // segment.
                tab.Add(folderName, arFi);
                foreach (string str in subDirs) {
                    dirStack.Push(str);
                }
            }
            return parseJsonFS(tab);
        }

        private string parseJsonFS(Dictionary<string, FileInfo[]> tab) {
            // Written with unquoted keys and single-quoted values.
            string json = "{text:'files',children:[";
            foreach (KeyValuePair<string, FileInfo[]> kvp in tab) {
                string folderName = kvp.Key;
                FileInfo[] arFiles = kvp.Value;
                // The root folder's files become top-level leaves; every other folder becomes a
                // collapsed branch holding its files.
                if (folderName == "files") {
                    foreach (FileInfo fileInfo in arFiles) {
                        json += addChildrenFS(fileInfo);
                    }
                } else {
                    json += "{text:'" + folderName + "',cls:'first-level',expanded:false,children:[";
                    foreach (FileInfo fileInfo in arFiles) {
                        json += addChildrenFS(fileInfo);
                    }
                    // Strips the comma left by the branch's last leaf before the branch is closed.
                    json = json.Remove(json.Length - 1);
                    json += "]},";
                }
            }
            // Strips the comma left by the last top-level entry before the root is closed.
            json = json.Remove(json.Length - 1);
            json += "]}";
            return json;
        }

        private string addChildrenFS(FileInfo fileInfo) {
            // One leaf object named after the file, with an empty comment and a trailing comma for
            // joining.
            string html = "{comment:'',text:'" + fileInfo.Name + "',leaf:true},";
            return html;
        }

        /// <summary>
        /// The code that Login gives for a document and a user, and that checkLogin and the tree ask back.
        /// </summary>
        private static string AccessCode(string docId, string pcid) {
            // HMAC-MD5, keyed by AccessKey, over the ASCII bytes of docId, the text melvazo and
            // pcid. Example: docId D1 and pcid U1 hash D1melvazoU1, and the 16-byte result prints
            // as 32 hex digits.
            byte[] hash = new HMACMD5(AccessKey).ComputeHash(Encoding.ASCII.GetBytes(docId + "melvazo" + pcid));
            // BitConverter writes upper-case pairs joined by dashes, such as 1F-A0; removing the
            // dashes gives 1FA0, the form that is compared against cd.
            return BitConverter.ToString(hash).Replace("-", "");
        }

        private void Response(IHttpResponse response, HttpStatusCode status, string body, Encoding encoding, MimeType mimeType) {
            // Encodes the text with the same encoding that the charset in the content type names.
            Response(response, status, encoding.GetBytes(body), encoding, mimeType);
        }

        private void Response(IHttpResponse response, HttpStatusCode status, byte[] body, Encoding encoding, MimeType mimeType) {
            response.Status = status;
            // The content type is the MimeType value's text plus a charset taken from the
            // encoding's WebName, which is utf-8 for Encoding.UTF8.
            response.ContentType = mimeType + "; charset=" + encoding.WebName;
            // Writes to the body stream, so a second call on the same response appends to the body
            // rather than replacing it.
            response.Body.Write(body, 0, body.Length);
        }
    }
}
