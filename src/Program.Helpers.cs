/*
 * Shared plumbing for the ANAF e-Factura and e-Transport client: token and call-result types, a
 * log appender, HTTP helpers that hand back error responses instead of throwing, JSON and XML
 * readers that pull error text and the invoice standard out of replies, PDF attachment extraction,
 * and database access over Firebird or PostgreSQL. Each database helper gets a fresh connection
 * from DB_Command, chosen by CONN_TYPE, and disposes it before returning. DB_LoadSettings fills
 * the static SETARI_ fields and the two tokens that the operations read, so the API calls depend
 * on it having run. Failures are mostly logged and turned into false, empty strings or empty
 * tables rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using iTextSharp.text.pdf;

namespace eFactura
{
    /// <summary>
    /// Selects the connection class in DB_Command and the dialect of SQL built elsewhere, such as
    /// "execute procedure" against "select" and the token upsert syntax.
    /// </summary>
    public enum TipBazaDate { Firebird, PostgreSQL }

    /// <summary>
    /// The enum names are stored as text in efactura_token.tip and compared with ToString() when
    /// tokens are loaded, saved or deleted, so renaming a member orphans its stored row.
    /// </summary>
    public enum TipToken { eFactura, eTransport }

    /// <summary>
    /// Token OAuth ANAF, citit din raspunsul JSON al serviciului de autentificare sau din efactura_token.
    /// HttpStatusCode este statusul apelului care l-a produs (-1 fara raspuns), nu vine din JSON.
    /// </summary>
    public class Token
    {
        /// <summary>
        /// Field names are lowercase on purpose so JsonConvert maps the OAuth JSON keys onto them
        /// without attributes; only the first three strings are persisted in efactura_token.
        /// </summary>
        public string access_token = string.Empty;
        public string refresh_token = string.Empty;
        public string token_type = string.Empty;
        /// <summary>
        /// Filled by deserialization only; it is neither stored nor read back from the database, so
        /// tokens loaded by DB_LoadSettings always have 0 here.
        /// </summary>
        public long expires_in;
        [JsonIgnore]
        public int HttpStatusCode = -1;
    }

    /// <summary>
    /// IsOK starts false, so a result is a failure unless the producing code sets it.
    /// </summary>
    public class RESULT_ANAF_API_CALLS_NEW
    {
        public bool IsOK;
        public string ErrorMessage = string.Empty;
    }

    static partial class Program
    {
        /// <summary>
        /// A relative name, so the log lands in the process's current working directory.
        /// </summary>
        private const string LOG_FILE = "eFactura.log";

        // SETARI - din efactura_setari (un singur rand)
        private static string SETARI_CLIENT_ID = string.Empty;
        /// <summary>
        /// Client credentials sent with every OAuth request by ANAF_OAuth; they stay empty until
        /// DB_LoadSettings reads them.
        /// </summary>
        private static string SETARI_CLIENT_SECRET = string.Empty;
        private static string SETARI_REDIRECT_URI = string.Empty;
        /// <summary>
        /// Default base URLs, kept when efactura_setari has empty url_login or url_api; both end in
        /// a slash because paths are appended directly.
        /// </summary>
        private static string SETARI_URL_LOGIN = @"https://logincert.anaf.ro/";
        private static string SETARI_URL_API = @"https://api.anaf.ro/";
        /// <summary>
        /// Day window for the list calls; DB_LoadSettings sets 0 for a NULL column, and
        /// eFactura_lista refuses anything at or below 0.
        /// </summary>
        private static int SETARI_NR_ZILE;

        /// <summary>
        /// One shared generator, so calls in quick succession do not repeat the same time-based
        /// seed.
        /// </summary>
        private static readonly Random RANDOM = new Random();

        /// <summary>
        /// Rezultatul unui apel API: Is_OK ramane false pana il seteaza apelul; mesajele de eroare se pastreaza.
        /// </summary>
        private class API_CALL_RESPONSE
        {
            /// <summary>
            /// Errors accumulate in ErrorMessages; Is_OK is only ever forced back to false here,
            /// never set to true.
            /// </summary>
            public bool Is_OK = false;
            public List<string> ErrorMessages = new List<string>();

            private readonly string metoda;
            private readonly string sursa;
            private readonly string id_operatie;

            public API_CALL_RESPONSE(string metoda, string sursa, string id_operatie)
            {
                this.metoda = metoda;
                this.sursa = sursa;
                this.id_operatie = id_operatie;
            }

            public void AddErrorMessage(string mesaj, string cod, bool adaugaInMessageBox, bool setEroare)
            {
                // Stored form is "[metoda] mesaj (cod)", for example "[upload] XML invalid (E1)".
                ErrorMessages.Add("[" + metoda + "] " + mesaj + " (" + cod + ")");

                if (adaugaInMessageBox)
                    ERROR_MESSAGEBOX_MSG += "[" + sursa + " - " + id_operatie + "] " + mesaj + Environment.NewLine;

                if (setEroare)
                    Is_OK = false;
            }
        }

        #region Helpers
        private static void LogError(string text)
        {
            try
            {
                // Every failure to write is swallowed so logging can never break an operation; the
                // helper is also used for OK lines, not only errors.
                File.AppendAllText(LOG_FILE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static string RandomString(int length)
        {
            // The 62 ASCII letters and digits; a length of 0 gives an empty string.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            char[] result = new char[length];
            for (int i = 0; i < length; i++)
                result[i] = chars[RANDOM.Next(chars.Length)];

            return new string(result);
        }

        private static string NormalizePathArg(string path)
        {
            // Trims spaces, then surrounding quotes, then spaces again, so a command-line value
            // like  " C:\dir "  becomes C:\dir; null gives "".
            return (path ?? string.Empty).Trim().Trim('"').Trim();
        }

        private static string Truncate(string text, int maxLength)
        {
            // Null becomes "" so callers can pass raw database or response text straight into SQL
            // parameters.
            if (text == null)
                return string.Empty;

            return (text.Length <= maxLength) ? text : text.Substring(0, maxLength);
        }

        private static string RemoveDiacritics(string text)
        {
            // FormD splits a letter like "ș" into "s" plus a combining mark.
            string decomposed = (text ?? string.Empty).Normalize(NormalizationForm.FormD);

            // Dropping the NonSpacingMark characters and recomposing to FormC leaves the bare
            // letters, so "ștă" becomes "sta".
            return new string(decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Statusul HTTP al raspunsului din exceptie; -1 pentru time-out sau conexiune esuata (se reincearca); -2 altfel.
        /// </summary>
        private static int GetWebExceptionStatusCode(ref WebException webExp)
        {
            // A response present means the server answered, so its real status is returned even
            // for 4xx and 5xx.
            HttpWebResponse response = webExp.Response as HttpWebResponse;
            if (response != null)
                return (int)response.StatusCode;

            // -1 marks the transient cases that ANAF_API_CALL retries; every other failure without
            // a response is -2, which stops the retries.
            if ((webExp.Status == WebExceptionStatus.Timeout) || (webExp.Status == WebExceptionStatus.ConnectFailure))
                return -1;

            return -2;
        }

        /// <summary>
        /// Trimite cererea (cu body, daca exista) si intoarce raspunsul, si pe cel al unei erori HTTP (400, 401, 500...).
        /// Fara raspuns, WebException merge mai departe.
        /// </summary>
        private static HttpWebResponse HTTP_GetResponse(HttpWebRequest request, byte[] body)
        {
            if (body != null)
            {
                // ContentLength must be set before GetRequestStream; errors while writing the body
                // are outside the try and reach the caller.
                request.ContentLength = body.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Only a WebException carrying no response is rethrown, which callers map through
                // GetWebExceptionStatusCode.
                if (e.Response == null)
                    throw;

                // The caller owns the returned error response and disposes it like a normal one.
                return (HttpWebResponse)e.Response;
            }
        }
        #endregion

        #region JSON / XML
        private static bool JSON_IsValid(string json)
        {
            try
            {
                JToken token = JToken.Parse(json);

                // A bare JSON value such as "abc" or 5 parses but is rejected, because the readers
                // below index into objects.
                return (token is JObject) || (token is JArray);
            }
            catch
            {
                return false;
            }
        }

        private static string JSON_ReadField(string json, string field)
        {
            try
            {
                JToken value = JObject.Parse(json)[field];

                // Missing keys and JSON null both give "", so callers test Length instead of null;
                // a non-object document also ends up as "" through the catch.
                return ((value == null) || (value.Type == JTokenType.Null)) ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        // Textele campului "field" din elementele listei "array" (de ex. Messages[].message), despartite prin "; ".
        private static string JSON_ReadArrayField(string json, string array, string field)
        {
            try
            {
                JArray items = JObject.Parse(json)[array] as JArray;
                if (items == null)
                    return string.Empty;

                // Entries whose field is missing or empty are skipped, so
                // [{"message":"a"},{},{"message":"b"}] gives "a; b".
                return string.Join("; ", items.Select(item => (string)item[field]).Where(text => !string.IsNullOrEmpty(text)));
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string JSON_eFactura_NonAuth_Error(string json, int httpStatusCode)
        {
            // e-Factura replies put their error in "eroare" or in Messages[].message; the single
            // field wins when both are present.
            string eroare = JSON_ReadField(json, "eroare");
            if (eroare.Length == 0)
                eroare = JSON_ReadArrayField(json, "Messages", "message");

            return JSON_HttpError(json, httpStatusCode, eroare);
        }

        private static string JSON_eTransport_Error(string json, int httpStatusCode)
        {
            // e-Transport reverses the order: Errors[].errorMessage is tried before "eroare".
            string eroare = JSON_ReadArrayField(json, "Errors", "errorMessage");
            if (eroare.Length == 0)
                eroare = JSON_ReadField(json, "eroare");

            return JSON_HttpError(json, httpStatusCode, eroare);
        }

        // Fara alt text de eroare, un raspuns diferit de 200 isi spune eroarea in "message" sau "error".
        private static string JSON_HttpError(string json, int httpStatusCode, string eroare)
        {
            // With status 200, no error text means success and the generic fields are not
            // consulted; for example status 400 with {"message":"x"} and no eroare gives "x".
            if ((eroare.Length > 0) || (httpStatusCode == 200))
                return eroare;

            eroare = JSON_ReadField(json, "message");

            // "error" is the last fallback, as used by the OAuth replies handled in Token_Error.
            return (eroare.Length > 0) ? eroare : JSON_ReadField(json, "error");
        }

        /// <summary>
        /// Scoate BOM-ul UTF-8 din xml; radacina Invoice da FACT1, CreditNote da FCN; altceva sau XML invalid da "".
        /// </summary>
        private static string eFactura_XML_GetStandard(ref byte[] xml)
        {
            // The array is replaced through ref, so the caller keeps and uploads the bytes without
            // the BOM.
            if ((xml.Length >= 3) && (xml[0] == 0xEF) && (xml[1] == 0xBB) && (xml[2] == 0xBF))
                xml = xml.Skip(3).ToArray();

            try
            {
                switch (new XPathDocument(new MemoryStream(xml)).CreateNavigator().SelectSingleNode("/*").LocalName)
                {
                    case "Invoice":
                        return "FACT1";
                    case "CreditNote":
                        return "FCN";
                }
            }
            catch (XmlException)
            {
            }

            return string.Empty;
        }
        #endregion

        #region PDF
        /// <summary>
        /// Salveaza in destPath (creat daca lipseste) fiecare fisier din Names/EmbeddedFiles al PDF-ului, sub numele lui (UF, altfel F).
        /// </summary>
        private static void PDF_SaveAttachments(string sourcePath, string destPath)
        {
            try
            {
                // Created first, even when the PDF turns out to have no attachments.
                Directory.CreateDirectory(destPath);

                PdfReader reader = new PdfReader(sourcePath);
                PdfDictionary names = reader.Catalog.GetAsDict(PdfName.Names);
                // Names or EmbeddedFiles missing from the catalog means no attachments, and
                // nothing but the folder is created.
                PdfDictionary embeddedFiles = (names == null) ? null : names.GetAsDict(PdfName.Embeddedfiles);

                if (embeddedFiles != null)
                {
                    foreach (PdfObject fileRef in PdfNameTree.ReadTree(embeddedFiles).Values)
                    {
                        PdfDictionary fileSpec = (PdfDictionary)PdfReader.GetPdfObject(fileRef);
                        // UF holds the Unicode file name; F is the older fallback.
                        PdfString fileName = fileSpec.GetAsString(PdfName.Uf) ?? fileSpec.GetAsString(PdfName.F);
                        // The EF dictionary's F entry points to the stream holding the embedded
                        // file bytes.
                        PrStream fileStream = (PrStream)PdfReader.GetPdfObject(fileSpec.GetAsDict(PdfName.EF).Get(PdfName.F));

                        // GetFileName strips any directory part of the stored name, so every file
                        // is written directly in destPath; a repeated name overwrites the earlier
                        // file.
                        string destFile = Path.Combine(destPath, Path.GetFileName(fileName.ToUnicodeString()));
                        File.WriteAllBytes(destFile, PdfReader.GetStreamBytes(fileStream));

                        // Each saved path is logged as an ordinary line, not as an error.
                        LogError("[" + MethodBase.GetCurrentMethod().Name + "]: " + destFile);
                    }
                }

                reader.Close();
            }
            catch (Exception exp)
            {
                // Any failure, including a missing or unreadable PDF, is only logged; files
                // already written stay on disk.
                LogError("[" + MethodBase.GetCurrentMethod().Name + " - Exception]: " + exp.Message);
            }
        }
        #endregion

        #region DB
        /// <summary>
        /// Comanda pe o conexiune noua a bazei de date curente; valorile merg ca parametri @P0, @P1...
        /// </summary>
        private static DbCommand DB_Command(string sql, params object[] valori)
        {
            // The connection is created but not opened; whoever receives the command owns
            // cmd.Connection and must dispose it.
            DbConnection conn = (CONN_TYPE == TipBazaDate.Firebird) ? (DbConnection)new FbConnection(CONN_CONNECTION_STRING) : new NpgsqlConnection(CONN_CONNECTION_STRING);
            DbCommand cmd = conn.CreateCommand();

            cmd.CommandText = sql;
            for (int i = 0; i < valori.Length; i++)
            {
                DbParameter param = cmd.CreateParameter();
                // Names follow argument order, so the first value binds to @P0 and the third to
                // @P2, matching the placeholders written in the SQL.
                param.ParameterName = "@P" + i.ToString();
                param.Value = valori[i];
                cmd.Parameters.Add(param);
            }

            return cmd;
        }

        private static bool FB_ExecSQL(FbCommand cmd, string callSource)
        {
            // The command's own connection is replaced by this new one inside DB_ExecSQL, so the
            // caller does not need to set it.
            return DB_ExecSQL(new FbConnection(CONN_CONNECTION_STRING), cmd, callSource);
        }

        private static bool PG_ExecSQL(NpgsqlCommand cmd, string callSource)
        {
            return DB_ExecSQL(new NpgsqlConnection(CONN_CONNECTION_STRING), cmd, callSource);
        }

        private static bool DB_ExecSQL(string callSource, string sql, params object[] valori)
        {
            DbCommand cmd = DB_Command(sql, valori);

            // Passes the command's own connection so the using block below disposes the one
            // DB_Command created.
            return DB_ExecSQL(cmd.Connection, cmd, callSource);
        }

        /// <summary>
        /// Executa comanda pe conexiunea ei, in tranzactia ei; la eroare scrie in log, face rollback si intoarce false.
        /// </summary>
        private static bool DB_ExecSQL(DbConnection conn, DbCommand cmd, string callSource)
        {
            // The connection is disposed on both success and failure, so each call is a complete
            // open, execute and close cycle.
            using (conn)
            {
                DbTransaction tran = null;

                try
                {
                    conn.Open();
                    // Every statement runs in its own transaction and true is returned only after
                    // Commit, so a false result means nothing was kept.
                    tran = conn.BeginTransaction();

                    // The command is rebound here because FB_ExecSQL and PG_ExecSQL pass a command
                    // built without this connection.
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();

                    tran.Commit();

                    return true;
                }
                catch (Exception exp)
                {
                    LogError("[" + callSource + " - " + MethodBase.GetCurrentMethod().Name + " - Exception]: " + exp.Message);

                    try
                    {
                        // Rollback errors are swallowed so the original exception is the one
                        // logged and the result stays false.
                        if (tran != null)
                            tran.Rollback();
                    }
                    catch
                    {
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Randurile unui select prin FB_DataReader / PG_DataReader; la eroare un DataTable gol.
        /// </summary>
        private static DataTable DB_Select(string callSource, string sql, params object[] valori)
        {
            DbCommand cmd = DB_Command(sql, valori);

            try
            {
                // Opened here because the reader helpers receive a connection that is already
                // open.
                cmd.Connection.Open();

                FbConnection fbConn = cmd.Connection as FbConnection;
                if (fbConn != null)
                    return FB_DataReader(callSource, ref fbConn, (FbCommand)cmd, IsolationLevel.ReadCommitted);

                // Not Firebird is taken to mean PostgreSQL, matching the two choices DB_Command
                // can build.
                NpgsqlConnection pgConn = (NpgsqlConnection)cmd.Connection;
                return PG_DataReader(callSource, ref pgConn, (NpgsqlCommand)cmd, IsolationLevel.ReadCommitted);
            }
            catch (Exception exp)
            {
                LogError("[" + callSource + " - " + MethodBase.GetCurrentMethod().Name + " - Exception]: " + exp.Message);

                // An error and an empty result look the same to callers; DB_LoadSettings, for
                // example, returns false in both cases.
                return new DataTable();
            }
            finally
            {
                // Runs on every path, so the connection never outlives the select.
                cmd.Connection.Dispose();
            }
        }

        private static bool FB_TestConnection(bool showError, string uid)
        {
            // rdb$database is Firebird's one-row system table, the usual way to select a constant
            // there.
            return DB_TestConnection(@"select 1 from rdb$database", showError, uid);
        }

        private static bool PG_TestConnection(bool showError, string uid)
        {
            return DB_TestConnection(@"select 1", showError, uid);
        }

        private static bool DB_TestConnection(string sql, bool showError, string uid)
        {
            DbCommand cmd = DB_Command(sql);

            try
            {
                using (cmd.Connection)
                {
                    cmd.Connection.Open();
                    // ExecuteScalar proves the server accepts a query, not just a connection.
                    cmd.ExecuteScalar();
                }

                LogError("[" + MethodBase.GetCurrentMethod().Name + "] [UID: " + uid + "]: OK");

                return true;
            }
            catch (Exception exp)
            {
                LogError("[" + MethodBase.GetCurrentMethod().Name + " - Exception] [UID: " + uid + "]: " + exp.Message);

                // A dialog appears only when asked for and the run is not silent; the log entry is
                // written either way.
                if (showError && !VAR_IS_SILENT)
                    MessageBox.Show(exp.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
        }

        // Citirea setarilor e aceeasi pe ambele baze de date: DB_Select alege FB_DataReader sau PG_DataReader.
        private static bool FB_LoadSettings()
        {
            return DB_LoadSettings();
        }

        private static bool PG_LoadSettings()
        {
            return DB_LoadSettings();
        }

        /// <summary>
        /// Randul din efactura_setari si token-urile din efactura_token; false cand nu exista setari.
        /// </summary>
        private static bool DB_LoadSettings()
        {
            // Only the first row is used if the table holds more than one.
            DataTable setari = DB_Select(MethodBase.GetCurrentMethod().Name, @"select client_id, client_secret, redirect_uri, url_login, url_api, nr_zile from efactura_setari");
            if (setari.Rows.Count == 0)
                return false;

            DataRow row = setari.Rows[0];
            SETARI_CLIENT_ID = row["client_id"].ToString();
            SETARI_CLIENT_SECRET = row["client_secret"].ToString();
            SETARI_REDIRECT_URI = row["redirect_uri"].ToString();
            // Empty URL columns keep the built-in defaults instead of leaving an empty base for
            // the API and login paths.
            if (row["url_login"].ToString().Length > 0)
                SETARI_URL_LOGIN = row["url_login"].ToString();
            if (row["url_api"].ToString().Length > 0)
                SETARI_URL_API = row["url_api"].ToString();
            // A NULL day count becomes 0, which makes eFactura_lista return -1 without calling the
            // API.
            SETARI_NR_ZILE = (row["nr_zile"] == DBNull.Value) ? 0 : Convert.ToInt32(row["nr_zile"]);

            DataTable tokens = DB_Select(MethodBase.GetCurrentMethod().Name, @"select tip, access_token, refresh_token, token_type from efactura_token");
            // Both tokens are reset first, so a tip with no row, or a failed token select, leaves
            // an empty token whose access_token fails the length checks before any call.
            TOKEN_EFACTURA = new Token();
            TOKEN_ETRANSPORT = new Token();
            foreach (DataRow token in tokens.Rows)
            {
                Token tmp_Token = new Token { access_token = token["access_token"].ToString(), refresh_token = token["refresh_token"].ToString(), token_type = token["token_type"].ToString() };

                // Rows are matched by enum name; unknown tips are ignored and for a repeated tip
                // the last row read wins.
                if (token["tip"].ToString() == TipToken.eFactura.ToString())
                    TOKEN_EFACTURA = tmp_Token;
                else if (token["tip"].ToString() == TipToken.eTransport.ToString())
                    TOKEN_ETRANSPORT = tmp_Token;
            }

            return true;
        }
        #endregion
    }
}
