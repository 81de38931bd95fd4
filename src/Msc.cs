/*
 * Collects shared string constants for paths, connection strings and XML names, together with two
 * helpers for reporting failures. HandleException writes an exception's full text to FileLog and
 * by default rethrows it. WriteExecutionResult serialises a success or error outcome as an
 * indented XML document. WriteMessage nests one message element for each exception in the
 * inner-exception chain. The nested DumpTransformer class groups folder names, attribute names and
 * composed element names for dump layouts.
 */
using System;
using System.IO;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class Msc
	{
		public const string emptyConst = "";
		public const string colonConst = ":";
		public const string dollarConst = "$";
		public const string backSlashConst = "\\";
		public const string blankConst = " ";
		public const string semicolonConst = ";";
		public const string asterixConst = "*";
		public const string doubleBackSlashConst = "\\\\";
		public const string PMMTempFolder = "PMMtemp";
		/// <summary>
		/// Ends in a forward slash; MigratorConfig.DumpTempDir joins it after PMMTempFolder.
		/// </summary>
		public const string backupSubFolder = "migrator backup/";
		public const string backupObjectsSubFolder = "objects/";
		public const string backupDataBasesSubFolder = "databases/";
		public const string backupArchivesSubFolder = "archives";
		public const string backupHostingServiceSubFolder = "hosting service/";
		public const string newLineConst = "\n"; // \n - [0xa]n
		public const string carriageReturnConst = "\r"; // \r - [0xd]r
		public const string serverConst = "SERVER=";
		public const string dataBaseConst = "database=";
		public const string uidConst = "UID=";
		public const string pwdConst = "PWD=";
		public const string accountslistConst = "accountslist";
		public const string accountConst = "account";
		public const string OnlyHostingConst = "only-phosting";
		public const string domainConst = "domain";
		public const string nameConst = "name";
		public const string contactConst = "contact";
		public const string sharedConst = "shared";
		public const string exclusiveConst = "exclusive";
		public const string ipConst = "ip";
		public const string sourceConst = "source";
		public const string scoutResultConst = "scout-result";
		public const string osInfoConst = "os-info";
		public const string osConst = "os";
		public const string remoteFsConst = "remote-fs";
		public const string detectedPanelConst = "detected-panel";
		public const string agentConst = "agent";
		public const string accountsXslFileName = "accounts.xsl";
		public const string nativeAccountsXslFileName = "native_accounts.xsl";

		/// <summary>
		/// With the defaults the exception is both logged and rethrown. NewTranslator.GetString
		/// passes false and true to log it without rethrowing.
		/// </summary>
		public static void HandleException(Exception ex, bool throwFurther = true, bool writeLog = true)
		{
			if (writeLog)
			{
				// The exception text sits between dashed rule lines, each on its own line, so one
				// handled exception can be told apart from surrounding entries.
				string logStr = "\r\n-----------------------------Exception_handled--------------------------------\r\n" + ex.ToString() + "\r\n------------------------------------------------------------------------------";
				FileLog.AddLog( logStr );
			}

			if (throwFurther)
				throw ex;
		}

		private static void WriteMessage(System.Xml.XmlTextWriter xml, Exception ex)
		{
			xml.WriteStartElement("message");
			xml.WriteAttributeString("severity", "error");
			xml.WriteStartElement("description");
			xml.WriteString(ex.Message);
			xml.WriteEndElement();

			// The resolution element is written only when the exception's Data carries a
			// "resolution" entry.
			if ((ex.Data != null) && ex.Data.Contains("resolution"))
			{
				xml.WriteStartElement("resolution");
				xml.WriteString((string)ex.Data["resolution"]);
				xml.WriteEndElement();
	        }

	        // Recursion happens before this message's closing tag is written, so each inner
	        // exception's message element ends up inside its outer one; a chain of three gives
	        // three nested levels.
	        ex = ex.InnerException;
    
			if (ex != null)
			{
				WriteMessage(xml, ex);
			}
    
			xml.WriteEndElement();
		}

		public static void WriteExecutionResult(StreamWriter writer, Exception ex)
		{
			// The XML writer wraps the caller's StreamWriter and is flushed but never closed, so
			// the stream stays open for the caller.
			System.Xml.XmlTextWriter xml = new System.Xml.XmlTextWriter(writer);
			xml.Formatting = System.Xml.Formatting.Indented;

			xml.WriteStartDocument();
			xml.WriteStartElement("execution-result");
			if (ex == null)
			{
				xml.WriteAttributeString("status", "success");
			}
			else
			{
				xml.WriteAttributeString("status", "error");
				WriteMessage(xml, ex);
			}
			// WriteEndDocument closes any element still open, including execution-result and any
			// nested message elements.
			xml.WriteEndDocument();
			xml.Flush();
		}

        public class DumpTransformer
        {
            public const String CgiBinDirectory = "cgi-bin";
            public const String HttpDocsDirectory = "httpdocs";
            public const String HttpsDocsDirectory = "httpsdocs";
            public const String ErrorDocsDirectory = "error_docs";
            public const String PrivateDirectory = "private";
            public const String WebUsersDirectory = "web_users";
            /// <summary>
            /// Verbatim literal whose value holds a backslash, giving the two-level path anon_ftp
            /// then pub.
            /// </summary>
            public const String AnonFtpDirectory = @"anon_ftp\pub";
            public const String SubdomainsDirectory = "subdomains";
            public const String DomainFile = "Mapping.xml";

            public const string AttributeName = "name";
            public const string AttributeRootDir = "root_dir";
            public const string AttributeHType = "htype";
            public const string AttributeWwwRoot = "wwwroot";
            public const string HTypeVrt = "vrt_hst";
            public const string HTypeSub = "sub_hst";

            public const string Domains = "domains";
            public const string Domain = "domain";
            /// <summary>
            /// Composite names join a prefix and a folder name with an underscore; for example,
            /// DomainPrivateFiles is "domain_private_files".
            /// </summary>
            public const string DomainHttpDocs = Domain + "_" + HttpDocsDirectory;
            public const string DomainHttpsDocs = Domain + "_" + HttpsDocsDirectory;
            public const string DomainPrivate = Domain + "_" + PrivateDirectory;
            public const string DomainPrivateFiles = DomainPrivate + "_files";
            public const string DomainErrorDocs = Domain + "_" + ErrorDocsDirectory;
            /// <summary>
            /// Spelled "domain_cgi_bin" with underscores rather than built from CgiBinDirectory,
            /// which contains a hyphen.
            /// </summary>
            public const string DomainCgiBin = Domain + "_cgi_bin";

            public const string Subdomain = "subdomain";
            public const string SubdomainHttpDocs = Subdomain + "_" + HttpDocsDirectory;
            public const string SubdomainHttpsDocs = Subdomain + "_" + HttpsDocsDirectory;
            public const string SubdomainPrivate = Subdomain + "_" + PrivateDirectory;
            public const string SubdomainErrorDocs = Subdomain + "_" + ErrorDocsDirectory;
            public const string SubdomainCgiBin = Subdomain + "_cgi_bin";

            public const string WebUsersHttpdocs = "web_users_" + HttpDocsDirectory;
            public const string AnonFtp = "anon_ftp";
        }

	}
}
