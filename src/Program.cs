/*
 * Serves as the command-line entry point of a Windows Forms tool that either extracts attachments
 * from a PDF or connects to a Firebird or PostgreSQL database to run e-Factura and e-Transport
 * work. Main decodes the connection argument into the static CONN_ fields and turns the other
 * switches into the static VAR_IS_ flags and the token flags. It then tests the database
 * connection and loads settings, and only after that handles tokens or calls RunOperations. State
 * is shared through static fields of this partial class, so the connection fields must be set
 * before any database call. FB_DataReader and PG_DataReader each run one command in its own
 * transaction and return its rows as a DataTable.
 */
using System;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Xml.XPath;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using Newtonsoft.Json;

using iTextSharp.text;
using iTextSharp.text.pdf;


namespace eFactura
{
  static partial class Program
  {
    private const int MAX_RETRIES = 5;
    private const string APP_NAME = "e-Factura";
    private const string DEBUG_FILE = "eFactura.debug";
    private const string TEST_FILE = "eFactura.test";

    private const int LISTA_COUNTER_MAX = 360;
    private const int DELAY_BETWEEN_REQUESTS = 650;

    /// <summary>
    /// Current tokens per service; Main replaces them when a new token is obtained and passes them
    /// by ref when refreshing or revoking.
    /// </summary>
    private static Token TOKEN_EFACTURA;
    private static Token TOKEN_ETRANSPORT;

    private static string ERROR_MESSAGEBOX_MSG = ""; // MessageBox la final - mesajele acumulate

    // PARAMETRII PASATI - TIP BD, DATE CONECTARE, UID...
    public static TipBazaDate CONN_TYPE;
    /// <summary>
    /// Set by Main from the decoded first argument; the Firebird path leaves CONN_SERVER and
    /// CONN_PORT unset.
    /// </summary>
    public static string CONN_CUI;
    public static string CONN_DB;
    public static string CONN_USER;
    public static string CONN_PWD;
    public static string CONN_SERVER;
    public static string CONN_PORT;
    public static string CONN_CONNECTION_STRING;
    /// <summary>
    /// Run id taken from a /UID switch; it must be exactly 32 characters long before RunOperations
    /// is called.
    /// </summary>
    private static string UNIQUE_RANDOM_ID;
    /// <summary>
    /// Mode flags reset and then set from command-line switches in Main.
    /// </summary>
    private static bool VAR_IS_EFACTURA;
    private static bool VAR_IS_ETRANSPORT;
    private static bool VAR_IS_UPLOAD;
    private static bool VAR_IS_LISTA;
    private static bool VAR_IS_EFACTURA_VALIDARE;
    private static bool VAR_IS_EFACTURA_TRANSFORMARE;
    private static bool VAR_IS_SILENT;
    private static bool VAR_IS_TEST;

    #region Main
    [STAThread]
    static void Main(string[] args)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      // PDF extraction is checked first and needs exactly three arguments; it ignores the database
      // argument entirely and returns whether or not extraction ran.
      if ((args.Length == 3) && (args[0].ToUpper() == "/PDF_EXTRACT"))
      {
        string sourcePath = NormalizePathArg(args[1]);
        string destPath = NormalizePathArg(args[2]);

        if ((sourcePath.Trim().Length > 0) && (destPath.Trim().Length > 0) && File.Exists(sourcePath))
          PDF_SaveAttachments(sourcePath, destPath);
        else
          LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");

        return;
      }

      if (args.Length < 2)
      {
        LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
        return;
      }

      // For a 40-character argument, Substring(16, 8) keeps characters 16 to 23; an argument of 32
      // or fewer characters would leave nothing and is rejected before START is logged.
      if (args[0].Length > 32)
      {
        args[0] = args[0].Substring(16, args[0].Length - 32);   // 16 nr aleator + 16 nr aleator
        LogError("[" + MethodBase.GetCurrentMethod().Name + " - START]");
      }
      else
      {
        LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
        return;
      }

      try
      {
        bool connected = false;
        // The kept text is Base64 of a UTF-8 string whose fields are separated by {|#|}; invalid
        // Base64 throws into the outer catch, and a missing separator leaves connected false.
        string connParams = Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
        if (connParams.Contains("{|#|}"))
        {
          string[] arrConnParams = connParams.Split(new string[] { "{|#|}" }, StringSplitOptions.None);

          // A Firebird argument must have exactly five non-empty fields: type, CUI, database, user
          // and password; any other count leaves connected false.
          if (arrConnParams[0].ToUpper() == "FB")
          {
            if ((arrConnParams.Length == 5) && (arrConnParams[1].Length > 0) && (arrConnParams[2].Length > 0) && (arrConnParams[3].Length > 0) && (arrConnParams[4].Length > 0))
            {
              CONN_TYPE = TipBazaDate.Firebird;
              CONN_CUI = arrConnParams[1];
              CONN_DB = arrConnParams[2];
              CONN_USER = arrConnParams[3];
              CONN_PWD = arrConnParams[4];              
              CONN_CONNECTION_STRING = "database=" + CONN_DB + ";user=" + CONN_USER + ";password=" + CONN_PWD + ";Pooling=false;";
              // A database value without a forward slash is opened with the embedded server type
              // through the client library in the sibling Firebird folder; with a slash the
              // default server type is used.
              if (!CONN_DB.Contains("/"))
                CONN_CONNECTION_STRING += "ServerType=1;clientlibrary=..\\Firebird\\fbclient.dll;"; // Embedded
              connected = true;
            }
          }
          else if (arrConnParams[0].ToUpper() == "PG")
          {
            // PostgreSQL needs exactly seven non-empty fields in the order type, CUI, server,
            // database, port, user, password.
            if ((arrConnParams.Length == 7) && (arrConnParams[1].Length > 0) && (arrConnParams[2].Length > 0) && (arrConnParams[3].Length > 0) && (arrConnParams[4].Length > 0) && (arrConnParams[5].Length > 0) && (arrConnParams[6].Length > 0))
            {
              CONN_TYPE = TipBazaDate.PostgreSQL;
              CONN_CUI = arrConnParams[1];
              CONN_SERVER = arrConnParams[2];
              CONN_DB = arrConnParams[3];
              CONN_PORT = arrConnParams[4];
              CONN_USER = arrConnParams[5];
              CONN_PWD = arrConnParams[6];
              CONN_CONNECTION_STRING = "Server=" + CONN_SERVER + ";Port=" + CONN_PORT + ";Database=" + CONN_DB + ";UserId=" + CONN_USER + ";Password=" + CONN_PWD + ";Pooling=false;";
              connected = true;
            }
          }
        }

        if (connected)
        {
          // START PROGRAM
          VAR_IS_EFACTURA = false;
          VAR_IS_ETRANSPORT = false;
          VAR_IS_UPLOAD = false;
          VAR_IS_LISTA = false;
          VAR_IS_EFACTURA_VALIDARE = false;
          VAR_IS_EFACTURA_TRANSFORMARE = false;
          VAR_IS_SILENT = false;
          VAR_IS_TEST = false;

          // Test mode is turned on by a file named TEST_FILE in the working directory or by the
          // /TEST switch; neither can turn it off.
          if (File.Exists(TEST_FILE))
            VAR_IS_TEST = true;

          bool flg_Token_New = false;
          bool flg_Token_Refresh = false;
          bool flg_Token_Revoke = false;

          // Switches start at index 1 because index 0 holds the connection argument; every
          // comparison is case-insensitive through ToUpper.
          for (int i = 1; i < args.Length; i++)
          {
            // "/UID:NEW" (8 chars) generates a fresh 32-character id; "/UID:" followed by exactly
            // 32 characters (37 total) reuses the given id. Any other length leaves
            // UNIQUE_RANDOM_ID unset, which makes the Length check before RunOperations throw and end in
            // the catch.
            if ((args[i].Length == 8) && (args[i].ToUpper().Substring(0, 5) == "/UID:") && (args[i].ToUpper().Substring(5, 3) == "NEW"))
              UNIQUE_RANDOM_ID = RandomString(32);
            else
            {
              if ((args[i].Length == 37) && (args[i].ToUpper().Substring(0, 5) == "/UID:"))
                UNIQUE_RANDOM_ID = args[i].Substring(5, 32);
            }

            switch (args[i].ToUpper())
            {
              case "/E-FACTURA":
                VAR_IS_EFACTURA = true;
                break;
              case "/E-TRANSPORT":
                VAR_IS_ETRANSPORT = true;
                break;
              case "/ALL":
                VAR_IS_EFACTURA = true;
                VAR_IS_ETRANSPORT = true;
                break;
              // UPLOAD, LISTA and the two e-Factura checks exclude each other on a first-come
              // basis: a switch is ignored when a conflicting one came earlier, so /LISTA /UPLOAD
              // keeps only LISTA and /UPLOAD /LISTA keeps only UPLOAD. VALIDARE and TRANSFORMARE
              // may be combined.
              case "/UPLOAD":
                if (VAR_IS_LISTA || VAR_IS_EFACTURA_VALIDARE || VAR_IS_EFACTURA_TRANSFORMARE)
                  break;
                VAR_IS_UPLOAD = true;
                break;
              case "/LISTA":
                if (VAR_IS_UPLOAD || VAR_IS_EFACTURA_VALIDARE || VAR_IS_EFACTURA_TRANSFORMARE)
                  break;
                VAR_IS_LISTA = true;
                break;
              case "/E-FACTURA_VALIDARE":
                if (VAR_IS_UPLOAD || VAR_IS_LISTA)
                  break;
                VAR_IS_EFACTURA_VALIDARE = true;
                break;
              case "/E-FACTURA_TRANSFORMARE":
                if (VAR_IS_UPLOAD || VAR_IS_LISTA)
                  break;
                VAR_IS_EFACTURA_TRANSFORMARE = true;
                break;
              case "/SILENT":
                VAR_IS_SILENT = true;
                break;
              case "/TEST":
                VAR_IS_TEST = true;
                break;
              case "/TOKEN_NEW":
                flg_Token_New = true;
                break;
              case "/TOKEN_REFRESH":
                flg_Token_Refresh = true;
                break;
              case "/TOKEN_REVOKE":
                flg_Token_Revoke = true;
                break;
            }
          }

          // Any token switch clears the upload, list and check operations, so a token run never
          // reaches RunOperations.
          if (flg_Token_New | flg_Token_Refresh | flg_Token_Revoke)
          {
            VAR_IS_UPLOAD = false;
            VAR_IS_LISTA = false;
            VAR_IS_EFACTURA_VALIDARE = false;
            VAR_IS_EFACTURA_TRANSFORMARE = false;
          }

          // At most one token action is allowed per run: NEW together with REFRESH or REVOKE, or
          // REFRESH together with REVOKE, ends with an error before the database is touched.
          if ((flg_Token_New) && (flg_Token_Refresh | flg_Token_Revoke))
          {
            LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
            return;
          }

          if ((flg_Token_Refresh) && (flg_Token_Revoke))
          {
            LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
            return;
          }

          // The test-mode confirmation is shown even with /SILENT; any answer other than Yes ends
          // the run.
          if (VAR_IS_TEST && MessageBox.Show("ATENTIE! Aplicatia ruleaza in mod TEST." + Environment.NewLine + Environment.NewLine + "Doresti sa continui?", APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            return;

          // A database connection is made only for e-Factura, or for e-Transport on Firebird;
          // e-Transport alone on PostgreSQL falls to the incorrect-parameters branch.
          if ((VAR_IS_EFACTURA) || ((VAR_IS_ETRANSPORT) && (CONN_TYPE == TipBazaDate.Firebird)))
          {
            bool db_Connection = false;
            bool db_LoadSettings = false;

            if (CONN_TYPE == TipBazaDate.Firebird)
            {
              // The connection test receives UNIQUE_RANDOM_ID, which is still null if no valid
              // /UID switch was given; settings are loaded only after the test passes.
              if (FB_TestConnection(true, UNIQUE_RANDOM_ID))
              {
                db_Connection = true;
                if (FB_LoadSettings())
                  db_LoadSettings = true;
              }
            }
            else if (CONN_TYPE == TipBazaDate.PostgreSQL)
            {
              if (PG_TestConnection(true, UNIQUE_RANDOM_ID))
              {
                db_Connection = true;
                if (PG_LoadSettings())
                  db_LoadSettings = true;
              }
            }

            if (db_Connection)
            {
              LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Conexiune DB - OK!");

              if (db_LoadSettings)
              {
                // For a new token, the current access token is set aside, a new one is requested,
                // and the old one is revoked only after the new request returned HTTP 200; on any
                // other status the stored token stays as it was and nothing is revoked.
                if (flg_Token_New)
                {
                  Token tmp_Token_New = null;
                  Token tmp_Token_Old = null;

                  if (VAR_IS_EFACTURA)
                  {
                    tmp_Token_Old = null;
                    if (TOKEN_EFACTURA.access_token.Length > 0)
                      tmp_Token_Old = TOKEN_EFACTURA;

                    tmp_Token_New = Token_New(TipToken.eFactura);
                    if (tmp_Token_New.HttpStatusCode == 200)
                    {
                      TOKEN_EFACTURA = tmp_Token_New;
                      if (tmp_Token_Old != null)
                      {
                        Token_Revoke(ref tmp_Token_Old, TipToken.eFactura);
                        tmp_Token_Old = null;
                      }
                    }
                    else
                      LogError("[" + MethodBase.GetCurrentMethod().Name + "]: [" + "TOKEN_NEW - CERTIFICAT (E-FACTURA)" + "] ERROR (HttpStatusCode=" + tmp_Token_New.HttpStatusCode.ToString() + ")");
                  }

                  if (VAR_IS_ETRANSPORT)
                  {
                    tmp_Token_Old = null;
                    if (TOKEN_ETRANSPORT.access_token.Length > 0)
                      tmp_Token_Old = TOKEN_ETRANSPORT;

                    tmp_Token_New = Token_New(TipToken.eTransport);
                    if (tmp_Token_New.HttpStatusCode == 200)
                    {
                      TOKEN_ETRANSPORT = tmp_Token_New;
                      if (tmp_Token_Old != null)
                      {
                        Token_Revoke(ref tmp_Token_Old, TipToken.eTransport);
                        tmp_Token_Old = null;
                      }
                    }
                    else
                      LogError("[" + MethodBase.GetCurrentMethod().Name + "]: [" + "TOKEN_NEW - CERTIFICAT (E-TRANSPORT)" + "] ERROR (HttpStatusCode=" + tmp_Token_New.HttpStatusCode.ToString() + ")");
                  }

                  // Messages gathered in ERROR_MESSAGEBOX_MSG during the token requests are shown
                  // once unless /SILENT was given, then cleared in both cases.
                  if ((!VAR_IS_SILENT) && (ERROR_MESSAGEBOX_MSG.Length > 0))
                    MessageBox.Show(ERROR_MESSAGEBOX_MSG, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                  ERROR_MESSAGEBOX_MSG = String.Empty;
                }
                else if (flg_Token_Refresh)
                {
                  // A refresh runs only for a service whose stored token has a refresh token;
                  // passing it by ref lets Token_Refresh replace the stored one.
                  if ((VAR_IS_EFACTURA) && (TOKEN_EFACTURA.refresh_token.Length > 0))
                    Token_Refresh(ref TOKEN_EFACTURA, TipToken.eFactura);

                  if ((VAR_IS_ETRANSPORT) && (TOKEN_ETRANSPORT.refresh_token.Length > 0))
                    Token_Refresh(ref TOKEN_ETRANSPORT, TipToken.eTransport);
                }
                else if (flg_Token_Revoke)
                {
                  // A revoke runs only where an access token exists, again by ref on the stored
                  // token.
                  if ((VAR_IS_EFACTURA) && (TOKEN_EFACTURA.access_token.Length > 0))
                    Token_Revoke(ref TOKEN_EFACTURA, TipToken.eFactura);

                  if ((VAR_IS_ETRANSPORT) && (TOKEN_ETRANSPORT.access_token.Length > 0))
                    Token_Revoke(ref TOKEN_ETRANSPORT, TipToken.eTransport);
                }
                else
                {
                  // Operations need a 32-character run id and either e-Transport, or e-Factura
                  // with at least one of upload, list, validation or transformation; e-Factura
                  // with none of these is rejected.
                  if ((UNIQUE_RANDOM_ID.Length == 32) && ((VAR_IS_ETRANSPORT) || ((VAR_IS_EFACTURA) && (VAR_IS_UPLOAD || VAR_IS_LISTA || VAR_IS_EFACTURA_VALIDARE || VAR_IS_EFACTURA_TRANSFORMARE))))
                    RunOperations();
                  else
                    LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
                }

                // The STOP marker is logged only on the path where settings loaded.
                LogError("[" + MethodBase.GetCurrentMethod().Name + " - STOP]");
              }
              else
                LogError("[" + MethodBase.GetCurrentMethod().Name + "]: [" + "(DB)_LOADSETTINGS" + "] ERROR LOADING!");
            }
            else
              LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Conexiune DB - Eroare!");
          }
          else
            LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
        }
        else
          LogError("[" + MethodBase.GetCurrentMethod().Name + "]: Parametri incorecti!");
      }
      catch (Exception exp)
      {
        // Any exception thrown above, invalid Base64 included, is logged here and Main then
        // returns normally.
        LogError("[" + MethodBase.GetCurrentMethod().Name + " - Exception]: " + exp.Message);
      }
    }
    #endregion

    #region Functions
    /// <summary>
    /// Runs cmd on conn inside a new transaction at the given isolation level, loads all rows into
    /// a DataTable and commits before returning it; conn must already be open. If executing or
    /// loading fails, the error is logged with callSource and the suffix (2), a rollback is tried
    /// and its own failure ignored; if starting the transaction fails, the suffix is (1). Both
    /// failure paths return an empty DataTable, so callers get the same result as a query with no
    /// rows and only the log tells them apart.
    /// </summary>
    private static DataTable FB_DataReader(string callSource, ref FbConnection conn, FbCommand cmd, IsolationLevel isolationLevel)
    {
      DataTable dtReturn;
      FbTransaction fbTran;

      try
      {
        // The using block disposes the transaction on every exit, including the return after
        // commit.
        using (fbTran = conn.BeginTransaction(isolationLevel))
        {
          // The command's Connection and Transaction are overwritten here, so a command can be
          // reused with another connection.
          cmd.Connection = conn;
          cmd.Transaction = fbTran;

          try
          {
            dtReturn = new DataTable();
            dtReturn.Load(cmd.ExecuteReader());

            cmd.Transaction.Commit();

            return dtReturn;
          }
          catch (Exception exp)
          {
            LogError("[" + callSource + " - " + MethodBase.GetCurrentMethod().Name + " - Exception (2)]: " + exp.Message);

            try
            {
              cmd.Transaction.Rollback();
            }
            catch
            {
            }
          }
        }
      }
      catch (Exception exp)
      {
        LogError("[" + callSource + " - " + MethodBase.GetCurrentMethod().Name + " - Exception (1)]: " + exp.Message);
      }

      return new DataTable();
    }

    /// <summary>
    /// Follows the same steps and failure handling as FB_DataReader with Npgsql types; an empty
    /// DataTable again means either no rows or a logged failure.
    /// </summary>
    private static DataTable PG_DataReader(string callSource, ref NpgsqlConnection conn, NpgsqlCommand cmd, IsolationLevel isolationLevel)
    {
      DataTable dtReturn;
      NpgsqlTransaction pgTran;

      try
      {
        // The using block disposes the transaction whether the commit succeeded or the rollback
        // path ran.
        using (pgTran = conn.BeginTransaction(isolationLevel))
        {
          cmd.Connection = conn;
          cmd.Transaction = pgTran;

          try
          {
            dtReturn = new DataTable();
            dtReturn.Load(cmd.ExecuteReader());

            cmd.Transaction.Commit();

            return dtReturn;
          }
          catch (Exception exp)
          {
            LogError("[" + callSource + " - " + MethodBase.GetCurrentMethod().Name + " - Exception (2)]: " + exp.Message);

            try
            {
              cmd.Transaction.Rollback();
            }
            catch
            {
            }
          }
        }
      }
      catch (Exception exp)
      {
        LogError("[" + callSource + " - " + MethodBase.GetCurrentMethod().Name + " - Exception (1)]: " + exp.Message);
      }

      return new DataTable();
    }
    #endregion
  }
}
