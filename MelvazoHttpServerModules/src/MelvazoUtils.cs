/*
 * Maps drive-letter paths to network shares through an ads.ini file, builds one-page message PDFs,
 * escapes text, unpacks the first entry of a zip, quotes strings for SQL IN lists and maps
 * language codes to culture names. SmtpUtils loads the default mail account from the MAILACCT
 * table at the connection path given to its constructor and keeps it in private fields. The
 * account is loaded lazily and only once it succeeds, and SendMail then uses those fields with
 * MailKit. MelvazoManager holds a static registry of MelvazoApplication entries keyed by code.
 */
using Advantage.Data.Provider;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using MailKit.Net.Smtp;
using MailKit;
using MailKit.Security;
using MimeKit;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;

namespace Melvazo.HttpServer.Modules
{
	public static class MelvazoUtils
	{
		/// <summary>
		/// Runs once before the first use of any member, so the resolver is already in place when
		/// createpdf builds its XFont.
		/// </summary>
		static MelvazoUtils()
		{
			// Calibri, which createpdf asks for, is missing on Linux: PDFsharp then takes a font it finds.
			GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
		}

		[DllImport("kernel32.dll")]
		private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);

		/// <summary>
		/// Rewrites a drive-letter path using the share listed for that drive in the [DRIVES]
		/// section of ads.ini under iniPath. For example, "d:\data\x.add" with D:=\\srv\share gives
		/// "\\srv\share\data\x.add". A null or empty path, a missing ini file or a drive with no
		/// entry returns path unchanged.
		/// </summary>
		public static string GetUNCPath(string path, string iniPath)
		{
			if (!String.IsNullOrEmpty(path))
			{
				string result = "";

				// The separator is added only when missing, so "C:\cfg" and "C:\cfg\" both resolve
				// to C:\cfg\ads.ini.
				if (iniPath.EndsWith("\\"))
				{
					iniPath = iniPath + "ads.ini";
				}
				else
				{
					iniPath = iniPath + "\\ads.ini";
				}

				if (File.Exists(iniPath))
				{
					StringBuilder retVal = new StringBuilder(1000);
					// Remove(2) keeps the first two characters ("d:") as the upper-cased key, so
					// path needs at least three characters or one of the Remove calls throws.
					GetPrivateProfileString("DRIVES", path.Remove(2).ToUpper(), "", retVal, retVal.Capacity, iniPath);
					if (!String.IsNullOrEmpty(retVal.ToString()))
					{
						// Remove(0, 3) drops the drive and its backslash, which is replaced by the
						// one appended after the share.
						result = retVal.ToString() + "\\" + path.Remove(0, 3);
					}
					else
					{
						result = path;
					}
				}
				else
				{
					result = path;
				}

				return result;
			}

			return path;
		}

		/// <summary>
		/// Returns the bytes of a one-page PDF carrying a message picked by type, or logs and
		/// returns null if anything fails. An unrecognised type leaves the message empty and yields
		/// a blank page.
		/// </summary>
		public static byte[] createpdf(string type)
		{
			MemoryStream ms = new MemoryStream();

			try
			{
				// The strings come from the Resources.Resource table of an assembly loaded by the
				// name Resources; if that assembly cannot be loaded, the catch returns null.
				Assembly assembly = Assembly.Load("Resources");
				ResourceManager rm = new ResourceManager("Resources.Resource", assembly);
				string MessageStr = "";

				if (type == "delete")
				{
					MessageStr = rm.GetString("bobutil_pdf_delete");
				}
				else if (type == "notfound")
				{
					MessageStr = rm.GetString("bobutil_pdf_notfound");
				}
				else if (type == "noaccess")
				{
					MessageStr = rm.GetString("bobutil_pdf_noaccess");
				}
				else if (type == "noselect")
				{
					MessageStr = rm.GetString("bobutil_pdf_noselect");
				}
				else if (type == "private")
				{
					MessageStr = rm.GetString("bobutil_pdf_private");
				}
				else if (type == "notfoundxml")
				{
					MessageStr = rm.GetString("bobutil_pdf_notfound_xml");
				}
				else if (type == "edge")
				{
					MessageStr = "A problem with Microsoft EDGE occured. Please, try again later or use another browser.";
				}

				PdfDocument pdf = new PdfDocument();
				PdfPage page = pdf.AddPage();
				XGraphics gfx = XGraphics.FromPdfPage(page);
				XFont font = new XFont("Calibri", 28);

				XTextFormatter tf = new XTextFormatter(gfx);
				tf.Alignment = XParagraphAlignment.Center;
				// The rectangle starts 50 points down and spans the page width, so the centred
				// text wraps at the page edge.
				tf.DrawString(MessageStr, font, XBrushes.Black, new XRect(0, 50, page.Width, page.Height), XStringFormats.TopLeft);

				pdf.Save(ms);

				// ToArray copies the buffer before the finally block closes the stream, so the
				// returned array stays usable.
				return ms.ToArray();
			}
			catch (Exception ex)
			{
				Logger.Info.Info("createpdf: ", ex);
				return null;
			}
			finally
			{
				ms.Close();
			}
		}

		/// <summary>
		/// Escapes double quotes and French and German quotation marks as HTML entities. When
		/// isHtml is false, angle brackets are escaped too, so "a&lt;b" becomes "a&amp;lt;b" and no
		/// tag can form.
		/// </summary>
		public static string ReplaceChar(string text, bool isHtml)
		{

			// Attributes are double quoted. Unquoted attribute values are not allowed.
			text = text.Replace("\"", "\\\"");
			// The first Replace has already turned each quote into backslash-quote, so this emits
			// backslash followed by &quot; for every original double quote.
			text = text.Replace("\"", "&quot;");

			// French symbol
			text = text.Replace("«", "&laquo;");
			text = text.Replace("»", "&raquo;");

			// German symbol
			text = text.Replace("“", "&ldquo;");
			text = text.Replace("”", "&rdquo;");
			text = text.Replace("„", "&bdquo;");

			if (!isHtml)
			{
				// Tags must be nested properly e.g. <b><u>text<u/><b/>.
				text = text.Replace("<", "&lt;");
				text = text.Replace(">", "&gt;");
			}

			return text;
		}

		/// <summary>
		/// Reads only the first entry of the archive into a new MemoryStream and reports its
		/// extension, e.g. ".pdf" for "report.pdf". A null or empty password leaves the archive
		/// password unset. The caller owns the returned stream.
		/// </summary>
		public static MemoryStream ExtractZip(Stream streamZip, string password, out string ext)
		{
			MemoryStream stream = new MemoryStream();

			using (ZipFile sourceZip = ZipFile.Read(streamZip))
			{
				if (!string.IsNullOrEmpty(password))
				{
					sourceZip.Password = password;
				}
				ext = Path.GetExtension(sourceZip[0].FileName);
				sourceZip[0].Extract(stream);
			}

			// Extraction leaves the position at the end, so rewinding lets the caller read from
			// the first byte.
			stream.Seek(0, SeekOrigin.Begin);

			return stream;
		}


		/// <summary>
		/// Joins the items as single-quoted SQL literals separated by commas and doubles any
		/// embedded quote, so ["a", "O'Neil"] gives 'a','O''Neil'. An empty list gives an empty
		/// string.
		/// </summary>
		public static string SplitListForIn(List<string> strList)
		{
			string str = "";
			foreach (var item in strList)
			{
				// After the first item str holds at least '' and is never empty again, so only the
				// first item lacks the leading comma.
				if (string.IsNullOrEmpty(str))
				{
					str = str + "'" + item.Replace("'","''") + "'";
				}
				else
				{
					str = str + ",'" + item.Replace("'", "''") + "'";
				}
				
			}
			return str;
		}

		/// <summary>
		/// Trims and upper-cases the code before matching, so " nlb" gives "nl-BE". FRB and every
		/// unknown code give "fr-BE", and a null argument throws.
		/// </summary>
		public static string MelvazoLangToCulture(string AMelvazoLang)
		{
			string result = "";
			switch (AMelvazoLang.ToUpper().Trim())
			{
				case "NLB":
					result = "nl-BE";
					break;

				case "DEB":
					result = "de-DE";
					break;

				case "ENB":
					result = "en-US";
					break;

				case "FRB":
				default:
					result = "fr-BE";
					break;

			}
			return result;
		}


	}


	public class SmtpUtils
	{

		/// <summary>
		/// Native export whose output GetSMTPPassword reads either as the password or as "KO|"
		/// followed by an error text.
		/// </summary>
		[DllImport("ApprovalUsers.dll", EntryPoint = "GetMailAuth", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern void GetMailAuthDLL(Int32 mailAcctId, StringBuilder errorMessage, Int32 errorMessageLength);

		[DllImport("kernel32.dll")]
		private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);
		
		/// <summary>
		/// These fields are filled by InitSmtpInfo and read by SendMail; CommonPath is passed as
		/// the ADS connection string.
		/// </summary>
		private string CommonPath = "";
		private string Server = "";
		private int Port;
		private string Username = "";
		private string Password = "";
		private int AuthType;
		private string From = "";
		/// <summary>
		/// This flag is set only after a load that raised no exception, so a failed load is retried
		/// on the next call.
		/// </summary>
		private bool SmtpInfoInitialized = false;

		/// <summary>
		/// A result whose first '|' part is "KO" is logged and becomes an empty password; any other
		/// result, including one without '|', is returned whole.
		/// </summary>
		private static string GetSMTPPassword(Int32 mailAcctId)
		{
			StringBuilder returnStr = new StringBuilder(512);
			GetMailAuthDLL(mailAcctId, returnStr, returnStr.Capacity);

			string[] words = returnStr.ToString().Split('|');
			if (words.Count() > 1 && words[0].Equals("KO"))
			{
				Logger.Mail.Error("GetSMTPPassword: " + (words[1] != "" ? words[1] : "unknown error"));
				return "";
			}

			Logger.Mail.Info("GetSMTPPassword: success");
			return returnStr.ToString();
		}

		/// <summary>
		/// Returns "" both when the reader has no rows and when the column is null; GetOrdinal
		/// still throws for an unknown column name.
		/// </summary>
		private string getStringData(AdsDataReader adsDbReader, string name)
		{
			if (adsDbReader.HasRows)
			{
				if (!adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)))
				{
					return (adsDbReader.GetString(adsDbReader.GetOrdinal(name)));
				}
				else
				{
					return "";
				}
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Returns 0 both when the reader has no rows and when the column is null.
		/// </summary>
		private int getIntData(AdsDataReader adsDbReader, string name)
		{
			if (adsDbReader.HasRows)
			{
				if (!adsDbReader.IsDBNull(adsDbReader.GetOrdinal(name)))
				{
					return (adsDbReader.GetInt32(adsDbReader.GetOrdinal(name)));
				}
				else
				{
					return 0;
				}
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Loads the default account once; after a successful load, later calls return at once.
		/// </summary>
		private void InitSmtpInfo()
		{
			if (SmtpInfoInitialized)
			{
				return;
			}

			AdsConnection _adsCon = new AdsConnection(CommonPath);
			try
			{
				_adsCon.Open();
				AdsCommand _adsComm = _adsCon.CreateCommand();
				_adsComm.CommandText = string.Format("SELECT * FROM MAILACCT WHERE [DEFAULT]");
				AdsDataReader adsDbReader;
				adsDbReader = _adsComm.ExecuteReader();
				// Only the first matching row is read. With no row, the fields stay empty and the
				// load still counts as done.
				if (adsDbReader.Read())
				{
					Server = getStringData(adsDbReader, "SMTP");
					// A missing or non-numeric port leaves Port at 0.
					int.TryParse(getStringData(adsDbReader, "SMTPPORT"), out Port);
					From = getStringData(adsDbReader, "EMAILADDRESS");
					// The sender comes from EMAILADDRESS, then from FROM under [OPTIONS] in
					// config.ini beside the executing assembly, then from a fixed address; errors
					// reading the ini are ignored.
					if (string.IsNullOrEmpty(From))
					{
						try
						{
							string exeDir = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Directory.FullName;
							StringBuilder retVal = new StringBuilder(300);
							GetPrivateProfileString("OPTIONS", "FROM", "", retVal, retVal.Capacity, Path.Combine(exeDir, "config.ini"));

							if (!String.IsNullOrEmpty(retVal.ToString()))
							{
								From = retVal.ToString();
							}

						}
						catch (Exception)
						{

						}
					}
					if (string.IsNullOrEmpty(From))
					{
						From = "noreply@mailer.example";
					}
					// OUTACCOUNT decides whether SendMail logs in and also selects the socket
					// options through AuthTypeToSecureSocketOptions.
					AuthType = getIntData(adsDbReader, "OUTACCOUNT");
					if (AuthType != 0)
					{
						Username = getStringData(adsDbReader, "OUTACCNAME");
						Password = GetSMTPPassword(getIntData(adsDbReader, "ACCOUNTID"));
						// The log records only whether a password was found, never its value.
						Logger.Mail.Debug("SMTP: " + Server + " | SMTP PORT: " + Port + " | SMTP USERNAME: " + Username + " | SMTP PASSWORD: " + (string.IsNullOrEmpty(Password) ? "no password detected" : "password detected"));
					}
					else
					{
						Logger.Mail.Debug("SMTP: " + Server + " | SMTP PORT: " + Port);
					}
				}
				adsDbReader.Close();
			}
			catch (Exception ex)
			{
				Logger.Mail.Error(ex);
				// Returning here skips setting the flag, so IsSmtpInfoFound reports false.
				return;
			}
			finally
			{
				_adsCon.Close();
				_adsCon.Dispose();
				// Pooled connections are flushed on every exit path, including after an error.
				AdsConnection.FlushConnectionPool();
			}
			SmtpInfoInitialized = true;
		}

		public SmtpUtils(string commonPath)
		{
			CommonPath = commonPath;
		}

		/// <summary>
		/// Triggers the lazy load, so it returns true only when a load has run without an
		/// exception.
		/// </summary>
		public bool IsSmtpInfoFound()
		{
			InitSmtpInfo();
			return SmtpInfoInitialized;
		}

		/// <summary>
		/// A value of 1 gives None, yet SendMail still authenticates because only 0 skips login. A
		/// value of 2 uses STARTTLS when the server offers it, and values outside 0–4 let MailKit
		/// choose.
		/// </summary>
		private SecureSocketOptions AuthTypeToSecureSocketOptions(int value)
		{
			switch (value)
			{
				case 0:
					return SecureSocketOptions.None;
				case 1:
					return SecureSocketOptions.None;
				case 2:
					return SecureSocketOptions.StartTlsWhenAvailable;
				case 3:
					return SecureSocketOptions.SslOnConnect;
				case 4:
					return SecureSocketOptions.SslOnConnect;
				default:
					return SecureSocketOptions.Auto;
			}
		}

		/// <summary>
		/// Sends body as both the plain-text and the HTML part to every address in to, and each
		/// address doubles as its own display name. The attachment list holds file paths that
		/// BodyBuilder reads from disk. A missing account is only logged and returns, while
		/// connection or send errors are logged and rethrown.
		/// </summary>
		public void SendMail(List<string> to, string subject, string body, List<string> attachment)
		{
			try
			{
				if (!IsSmtpInfoFound())
				{
					Logger.Mail.Error("No SMTP account loaded. You must add a default SMTP account.");
					return;
				}

				var message = new MimeMessage();
				MailboxAddress fromAddress = new MailboxAddress(From, From);
				message.From.Add(fromAddress);
				foreach (var item in to)
				{
					MailboxAddress toAddress = new MailboxAddress(item, item);
					message.To.Add(toAddress);
				}

				message.Subject = subject;

				var bodyBuilder = new BodyBuilder();
				bodyBuilder.TextBody = body;
				bodyBuilder.HtmlBody = body;

				if (attachment != null)
				{
					foreach (var item in attachment)
					{
						bodyBuilder.Attachments.Add(item);
					}
				}
				message.Body = bodyBuilder.ToMessageBody();

				using (var client = new SmtpClient())
				{
					client.Connect(Server, Port, AuthTypeToSecureSocketOptions(AuthType));
					if(AuthType != 0)
					{
						client.Authenticate(Username, Password);
					}
					client.Send(message);
					client.Disconnect(true);
				}
			}
			catch (Exception ex)
			{
				Logger.Mail.Error(ex);
				throw;
			}
		}
	}

	public class MelvazoManager
	{
		private static Dictionary<string, MelvazoApplication> applications;

		static MelvazoManager()
		{
			applications = new Dictionary<string, MelvazoApplication>();
			// Each key equals its application's code, and Tables lists the table names attached to
			// that application.
			applications.Add("file", new MelvazoApplication("file", "file", new List<string>() { "dm_doc", "dm_docappusrstatus", "AC_TABLES", "dm_doctrace", "dm_invdoc", "ac_chisto", "dm_doctemp" }));
			applications.Add("common", new MelvazoApplication("common", "common", new List<string>() { "users" })); 
		}

		public static Dictionary<string, MelvazoApplication> Applications
		{
			get { return applications; }
		}

		/// <summary>
		/// Returns null for an unknown code instead of throwing, so callers must check the result.
		/// </summary>
		public static MelvazoApplication GetApplication(string code)
		{
			if (applications.ContainsKey(code))
			{
				return applications[code];
			}
			return null;
		}

		/// <summary>
		/// Matches substrings of the code, so a code such as "xducs" also counts; a null
		/// application throws.
		/// </summary>
		public static bool HasBlobData(MelvazoApplication application)
		{
			if (application.Code.Contains("dadsu") ||application.Code.Contains("ducs") || application.Code.Contains("aed"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Values are fixed at construction, but the Tables list itself can still be changed through
	/// its reference.
	/// </summary>
	public class MelvazoApplication
	{
		public MelvazoApplication(string code, string description, List<string> tables)
		{
			Code = code;
			Description = description;
			Tables = tables;
		}

		public string Code { get; private set; }
		public string Description { get; private set; }
		public List<string> Tables { get; private set; }
	}

	/// <summary>
	/// Plain data holder with public setters and no behaviour of its own.
	/// </summary>
	public class MelvazoElement
	{
		public string Code { get; set; }
		public string Application { get; set; }
		public Company Company { get; set; }
		public Account Account { get; set; }
	}

	public class Company
	{
		public string Code { get; set; }
		public string Nom{ get; set; }
		public string CreateDate { get; set; }
		public string Language { get; set; }
	}
}
