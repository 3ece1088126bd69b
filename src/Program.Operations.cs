/*
 * Drives the ANAF web calls for one run: RunOperations picks uploads, message lists or validation
 * and transformation from the VAR_IS_ flags and the database rows, and each call goes through
 * ANAF_API_CALL, which sends the request, records it in anaf_api_calls, retries time-outs and 403
 * responses, and lets a per-operation callback interpret the reply and store the outcome. The
 * OAuth part gets, refreshes and revokes tokens through ANAF_OAuth and keeps efactura_token in
 * step with the in-memory Token. The calls rely on the SETARI_ values and tokens that
 * DB_LoadSettings fills, and they report problems through the log and the shared
 * ERROR_MESSAGEBOX_MSG text shown at the end of RunOperations.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;

namespace eFactura
{
    static partial class Program
    {
        #region RunOperations
        /// <summary>
        /// e-Factura: upload pentru fiecare rand in asteptare, lista, sau validare / transformare pentru randurile UID-ului rularii.
        /// e-Transport, doar pe Firebird: lista, altfel upload pentru fiecare rand in asteptare. Erorile adunate se arata o data la final.
        /// </summary>
        private static void RunOperations()
        {
            // The method name doubles as the callSource label written in database error log lines.
            string callSource = MethodBase.GetCurrentMethod().Name;

            if (VAR_IS_EFACTURA)
            {
                if (VAR_IS_UPLOAD)
                {
                    // Pending rows are those without tip_raspuns; a successful or failed reply
                    // stored through pr_efactura_raspuns is what takes a row out of this
                    // selection.
                    foreach (DataRow row in DB_Select(callSource, @"select id_efactura, xml from efactura where tip_raspuns is null order by id_efactura").Rows)
                        eFactura_upload(TOKEN_EFACTURA, row["id_efactura"].ToString(), row["xml"].ToString());
                }
                else if (VAR_IS_LISTA)
                    eFactura_lista(TOKEN_EFACTURA, CONN_CUI, SETARI_NR_ZILE);
                else if (VAR_IS_EFACTURA_VALIDARE || VAR_IS_EFACTURA_TRANSFORMARE)
                {
                    // Only the rows tagged with this run's UNIQUE_RANDOM_ID are processed, so
                    // separate runs sharing the table do not pick up each other's requests.
                    foreach (DataRow row in DB_Select(callSource, @"select id_operatie, standard, fara_validare, xml from efactura_validare where uid = @P0 order by id_operatie", UNIQUE_RANDOM_ID).Rows)
                    {
                        // A NULL fara_validare counts as false.
                        bool faraValidare = (row["fara_validare"] != DBNull.Value) && Convert.ToBoolean(row["fara_validare"]);

                        if (VAR_IS_EFACTURA_VALIDARE)
                            eFactura_XML2PDF_sau_ValidareXML(TOKEN_EFACTURA, row["id_operatie"].ToString(), true, row["standard"].ToString(), faraValidare, row["xml"] as byte[]);

                        if (VAR_IS_EFACTURA_TRANSFORMARE)
                            eFactura_XML2PDF_sau_ValidareXML(TOKEN_EFACTURA, row["id_operatie"].ToString(), false, row["standard"].ToString(), faraValidare, row["xml"] as byte[]);
                    }
                }
            }

            // e-Transport is handled only on Firebird; on PostgreSQL these flags do nothing here.
            if (VAR_IS_ETRANSPORT && (CONN_TYPE == TipBazaDate.Firebird))
            {
                if (VAR_IS_LISTA)
                    eTransport_lista(TOKEN_ETRANSPORT, CONN_CUI, SETARI_NR_ZILE);
                else
                {
                    foreach (DataRow row in DB_Select(callSource, @"select id_etransport, tip_trimitere, xml from etransport where tip_raspuns is null order by id_etransport").Rows)
                        eTransport_upload_v2(row["tip_trimitere"].ToString(), TOKEN_ETRANSPORT, row["xml"].ToString(), row["id_etransport"].ToString());
                }
            }

            if ((!VAR_IS_SILENT) && (ERROR_MESSAGEBOX_MSG.Length > 0))
                MessageBox.Show(ERROR_MESSAGEBOX_MSG, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Cleared even in silent mode, so errors from one run are never shown in the next.
            ERROR_MESSAGEBOX_MSG = String.Empty;
        }
        #endregion

        #region ANAF_API
        /// <summary>
        /// Inregistreaza apelul (UID-ul rularii, functia) in anaf_api_calls; IsOK spune daca inregistrarea a reusit.
        /// </summary>
        private static RESULT_ANAF_API_CALLS_NEW ANAF_API_CALLS_NEW(Token myToken, string functie)
        {
            RESULT_ANAF_API_CALLS_NEW result = new RESULT_ANAF_API_CALLS_NEW();

            // One row per attempt, keyed by the run UID and the ANAF command path; a failed insert
            // is reported through IsOK instead of an exception.
            result.IsOK = DB_ExecSQL(MethodBase.GetCurrentMethod().Name, @"insert into anaf_api_calls (uid, functie) values (@P0, @P1)", UNIQUE_RANDOM_ID, functie);
            if (!result.IsOK)
                result.ErrorMessage = "Apelul API nu a putut fi inregistrat in baza de date!";

            return result;
        }

        /// <summary>
        /// Apel API cu re-incercarile din eTransport_upload_v2: raspunsul 200/404 il interpreteaza "raspuns" (-1 cand nu e
        /// folosibil), alt status se intoarce asa cum e. Se reincearca doar -1 si 403, de cel mult MAX_RETRIES ori.
        /// </summary>
        private static int ANAF_API_CALL(Token myToken, string comandaANAF, string ANAF_URL, byte[] body, string logHeader, Func<int, string, int> raspuns)
        {
            // Starts at -1 so that an exception other than WebException on the first try leaves a
            // retryable value.
            int nRetvalHttpStatus = -1;

            var nTries = 0;

            do
            {
                int httpStatusCode = -1;
                string responseAsString = string.Empty;

                try
                {
                    HttpWebRequest requestAPI = (HttpWebRequest)WebRequest.Create(ANAF_URL);

                    // No body means GET; any body, even empty, means POST with text/plain.
                    requestAPI.Method = (body == null) ? "GET" : "POST";
                    requestAPI.ContentType = (body == null) ? "*/*" : "text/plain";

                    requestAPI.Headers.Add("Cache-Control", "no-store");
                    requestAPI.Headers.Add("Pragma", "no-cache");
                    // Trim drops the leading space when token_type is empty, leaving just the
                    // access token.
                    requestAPI.Headers.Add("Authorization", (myToken.token_type + " " + myToken.access_token).Trim());

                    using (HttpWebResponse httpWebResponse = HTTP_GetResponse(requestAPI, body))
                    {
                        // The call is recorded only after a response arrived; if recording fails
                        // the reply is not read and httpStatusCode stays -1, so the attempt is
                        // retried.
                        RESULT_ANAF_API_CALLS_NEW result = ANAF_API_CALLS_NEW(myToken, comandaANAF);

                        if (result.IsOK)
                        {
                            httpStatusCode = (int)httpWebResponse.StatusCode;

                            LogError(logHeader + ": HttpStatusCode = " + httpStatusCode.ToString());

                            using (var reader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                            {
                                responseAsString = reader.ReadToEnd();
                            }

                            LogError(logHeader + ":" + Environment.NewLine + (responseAsString.Length > 0 ? responseAsString : "<EMPTY>"));
                        }
                        else
                            LogError(logHeader + ": HttpStatusCode = " + httpStatusCode.ToString() + " (" + result.ErrorMessage + ")");
                    }

                    // Only 200 and 404 replies go to the callback, which may turn them into a
                    // negative error code or -1; any other status, such as 401 or 500, is returned
                    // unchanged.
                    nRetvalHttpStatus = ((httpStatusCode == 200) || (httpStatusCode == 404)) ? raspuns(httpStatusCode, responseAsString) : httpStatusCode;
                }
                catch (WebException webExp)
                {
                    LogError(logHeader + " [WebException]: " + webExp.Message);

                    // A time-out or failed connection gives -1 and is retried; other network
                    // failures give -2 and end the loop.
                    nRetvalHttpStatus = GetWebExceptionStatusCode(ref webExp);

                    LogError(logHeader + " [WebException]: HttpStatusCode = " + nRetvalHttpStatus.ToString());
                }
                catch (Exception exp)
                {
                    // Any other exception, including one thrown by the callback, keeps the
                    // previous value, which at this point is always -1 or 403, so it is retried as
                    // well.
                    LogError(logHeader + " [Exception]: " + exp.Message);
                }

                // The pause follows every attempt, including the last one and successful ones.
                System.Threading.Thread.Sleep(DELAY_BETWEEN_REQUESTS);

                // Only -1 and 403 loop again; for example with MAX_RETRIES = 3 and three time-outs
                // the request is sent three times and -1 is returned.
                if ((nRetvalHttpStatus != -1) && (nRetvalHttpStatus != 403))
                    break;

                nTries++;
            } while (nTries < MAX_RETRIES);

            return nRetvalHttpStatus;
        }
        #endregion

        #region eFactura_upload
        /// <summary>
        /// Trimite o factura; raspunsul XML da prin pr_efactura_raspuns 'id_incarcare' cu index_incarcare, sau 'eroare' cu
        /// mesajele. Intoarce valorile ca eTransport_upload_v2.
        /// </summary>
        private static int eFactura_upload(Token myToken, string id_efactura, string XML)
        {
            // The environment path segment comes from VAR_IS_TEST and is also the function name
            // recorded in anaf_api_calls.
            string comandaANAF = (VAR_IS_TEST ? "test" : "prod") + @"/FCTEL/rest/upload";
            byte[] xmlBody = Encoding.UTF8.GetBytes(XML);
            // The standard query value is CN only for a CreditNote root; an Invoice, an unknown
            // root or invalid XML all go out as UBL.
            string ANAF_URL = SETARI_URL_API + comandaANAF + @"?standard=" + (eFactura_XML_GetStandard(ref xmlBody) == "FCN" ? "CN" : "UBL") + @"&cif=" + CONN_CUI;
            string logHeader = "[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [ID e-Factura: " + id_efactura + "]";
            // Firebird calls the procedure with execute procedure, PostgreSQL through select.
            string sqlRaspuns = ((CONN_TYPE == TipBazaDate.Firebird) ? "execute procedure " : "select ") + @"pr_efactura_raspuns(@P0, @P1, @P2)";

            // Checked before any request, so empty input returns -1 without recording a call or
            // writing a reply.
            if ((myToken.access_token.Length <= 0) || (XML.Length <= 0) || (id_efactura.Length <= 0))
                return -1;

            return ANAF_API_CALL(myToken, comandaANAF, ANAF_URL, xmlBody, logHeader, (httpStatusCode, responseAsString) =>
            {
                XPathNavigator header;
                try
                {
                    header = new XPathDocument(new StringReader(responseAsString)).CreateNavigator().SelectSingleNode("/*");
                }
                catch (XmlException)
                {
                    // A reply that is not XML becomes -1, which ANAF_API_CALL retries.
                    return -1;
                }

                string index_incarcare = header.GetAttribute("index_incarcare", string.Empty);

                // Success needs both ExecutionStatus "0" and a non-empty index_incarcare; the
                // upload index is stored as response type 'id_incarcare'.
                if ((header.GetAttribute("ExecutionStatus", string.Empty) == "0") && (index_incarcare.Length > 0))
                {
                    LogError(logHeader + ": OK (index_incarcare=" + index_incarcare + ")");

                    DB_ExecSQL(logHeader, sqlRaspuns, Convert.ToInt64(id_efactura), "id_incarcare", index_incarcare);

                    return httpStatusCode;
                }

                // Collects errorMessage attributes from every element named Errors at any depth,
                // in any namespace, joined with "; ".
                string responseCode = string.Join("; ", header.Select("//*[local-name()='Errors']/@errorMessage").Cast<XPathNavigator>().Select(error => error.Value));

                LogError(logHeader + ": ERROR (" + responseCode + ")");

                // Capped at 10000 characters before it is stored as response type 'eroare'.
                DB_ExecSQL(logHeader, sqlRaspuns, Convert.ToInt64(id_efactura), "eroare", Truncate(responseCode, 10000));

                // The sign carries the outcome: a rejected upload answered with 200 returns -200,
                // a 404 returns -404.
                return httpStatusCode * -1;
            });
        }
        #endregion

        #region eFactura_lista
        /// <summary>
        /// Lista mesajelor e-Factura din ultimele nrZile zile pentru cif, scrisa in eFactura.lista; ca eTransport_lista.
        /// </summary>
        private static int eFactura_lista(Token myToken, string cif, int nrZile)
        {
            string comandaANAF = (VAR_IS_TEST ? "test" : "prod") + @"/FCTEL/rest/listaMesajeFactura";
            // The day count and cif are passed as the zile and cif query values.
            string ANAF_URL = SETARI_URL_API + comandaANAF + @"?zile=" + nrZile.ToString() + @"&cif=" + cif;
            string logHeader = "[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]";

            // A zero or negative day window, such as the 0 DB_LoadSettings sets for NULL, returns
            // -1 without a call.
            if ((myToken.access_token.Length <= 0) || (cif.Length <= 0) || (nrZile <= 0))
                return -1;

            return ANAF_API_CALL(myToken, comandaANAF, ANAF_URL, null, logHeader, (httpStatusCode, responseAsString) =>
            {
                // A reply that is not a JSON object or array gives -1 and is retried.
                if (!JSON_IsValid(responseAsString))
                    return -1;

                string responseCode = JSON_eFactura_NonAuth_Error(responseAsString, httpStatusCode);
                // The no-messages notice counts as success, compared in lower case; with nrZile =
                // 60 it must contain "nu exista mesaje in ultimele 60 zile".
                bool isOK = (responseCode.Length == 0) || responseCode.ToLower().Contains(@"nu exista mesaje in ultimele " + nrZile.ToString() + " zile");

                LogError(logHeader + (isOK ? ": OK" : ": ERROR (" + responseCode + ")"));

                // The raw reply is written to eFactura.lista in the working directory on success
                // and on error alike, replacing the previous file.
                System.IO.File.WriteAllText("eFactura.lista", responseAsString);

                // Error replies return the negated status, for example -200.
                return isOK ? httpStatusCode : httpStatusCode * -1;
            });
        }
        #endregion

        #region Token
        /// <summary>
        /// Token nou: autorizarea cu certificatele valide cu cheie privata din Personal da un cod (in Location, fara redirect),
        /// schimbat apoi pe token. La 200 token-ul se salveaza; altfel un Token cu statusul (-1 fara raspuns).
        /// </summary>
        private static Token Token_New(TipToken tipToken)
        {
            string logHeader = "[" + MethodBase.GetCurrentMethod().Name + "] [" + tipToken.ToString() + "]";

            try
            {
                // Client id and redirect URI are escaped because they travel as query values.
                HttpWebRequest requestAPI = (HttpWebRequest)WebRequest.Create(SETARI_URL_LOGIN + @"anaf-oauth2/v1/authorize?response_type=code&client_id=" + Uri.EscapeDataString(SETARI_CLIENT_ID) + @"&redirect_uri=" + Uri.EscapeDataString(SETARI_REDIRECT_URI) + @"&token_content_type=jwt");
                // Redirects are not followed so the code can be read from the Location header of
                // the redirect response itself.
                requestAPI.AllowAutoRedirect = false;

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Every certificate of the current user that is valid now and has a private key is
                // offered to the server.
                foreach (X509Certificate2 certificat in store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false))
                {
                    if (certificat.HasPrivateKey)
                        requestAPI.ClientCertificates.Add(certificat);
                }
                store.Close();

                int httpStatusCode;
                string code = string.Empty;

                using (HttpWebResponse httpWebResponse = HTTP_GetResponse(requestAPI, null))
                {
                    httpStatusCode = (int)httpWebResponse.StatusCode;

                    string location = httpWebResponse.Headers["Location"] ?? string.Empty;
                    // Takes the part after '?' and looks for code=; for example a Location ending
                    // "cb?code=a%2Bb&state=s" yields the code "a+b".
                    foreach (string param in location.Substring(location.IndexOf('?') + 1).Split('&'))
                    {
                        if (param.StartsWith("code="))
                            code = Uri.UnescapeDataString(param.Substring(5));
                    }
                }

                if (code.Length == 0)
                    return Token_Error(tipToken, logHeader, httpStatusCode, "Autorizare ANAF fara cod!");

                // Exchanges the code for a token through Token_Request, which also saves it.
                return Token_Request(tipToken, logHeader, @"grant_type=authorization_code&code=" + Uri.EscapeDataString(code) + @"&redirect_uri=" + Uri.EscapeDataString(SETARI_REDIRECT_URI) + @"&token_content_type=jwt");
            }
            catch (Exception exp)
            {
                // Network and certificate store errors end up as a Token whose HttpStatusCode is
                // -1.
                return Token_Error(tipToken, logHeader, -1, exp.Message);
            }
        }

        private static void Token_Refresh(ref Token myToken, TipToken tipToken)
        {
            // Uses the stored refresh_token; the new token is saved to efactura_token by
            // Token_Request.
            Token tmp_Token = Token_Request(tipToken, "[" + MethodBase.GetCurrentMethod().Name + "] [" + tipToken.ToString() + "]", @"grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(myToken.refresh_token));

            // The token is replaced only on 200, so a failed refresh keeps the old token and
            // leaves only the error that Token_Error recorded.
            if (tmp_Token.HttpStatusCode == 200)
                myToken = tmp_Token;
        }

        /// <summary>
        /// Revoca token-ul; la 200 sterge randul lui din efactura_token (doar daca e tot acest token) si il goleste.
        /// </summary>
        private static void Token_Revoke(ref Token myToken, TipToken tipToken)
        {
            string logHeader = "[" + MethodBase.GetCurrentMethod().Name + "] [" + tipToken.ToString() + "]";
            string responseAsString;

            // Revokes the access token, not the refresh token.
            int httpStatusCode = ANAF_OAuth(@"revoke", @"token=" + Uri.EscapeDataString(myToken.access_token), out responseAsString);
            if (httpStatusCode != 200)
            {
                // On failure the token is kept both in memory and in the database.
                Token_Error(tipToken, logHeader, httpStatusCode, responseAsString);
                return;
            }

            LogError(logHeader + ": OK");

            // Matching access_token as well as tip leaves alone a newer token already saved for
            // the same tip.
            DB_ExecSQL(logHeader, @"delete from efactura_token where tip = @P0 and access_token = @P1", tipToken.ToString(), myToken.access_token);

            // The caller's variable becomes an empty token, so later calls fail the access_token
            // length check before sending anything.
            myToken = new Token();
        }

        // Cererea de token (authorization_code sau refresh_token); la 200 token-ul se salveaza in efactura_token.
        private static Token Token_Request(TipToken tipToken, string logHeader, string formular)
        {
            string responseAsString;

            int httpStatusCode = ANAF_OAuth(@"token", formular, out responseAsString);
            if ((httpStatusCode != 200) || !JSON_IsValid(responseAsString))
                return Token_Error(tipToken, logHeader, httpStatusCode, responseAsString);

            // Null JSON values are skipped, so the string.Empty defaults survive instead of
            // turning into null.
            Token myToken = JsonConvert.DeserializeObject<Token>(responseAsString, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // Set after deserialization because the field carries JsonIgnore; Token_Refresh relies
            // on it being 200.
            myToken.HttpStatusCode = httpStatusCode;

            LogError(logHeader + ": OK");

            // Both forms keep at most one row per tip; the PostgreSQL on conflict (tip) clause
            // requires a unique constraint or index on tip.
            string sql = (CONN_TYPE == TipBazaDate.Firebird)
                ? @"update or insert into efactura_token (tip, access_token, refresh_token, token_type) values (@P0, @P1, @P2, @P3) matching (tip)"
                : @"insert into efactura_token (tip, access_token, refresh_token, token_type) values (@P0, @P1, @P2, @P3) on conflict (tip) do update set access_token = excluded.access_token, refresh_token = excluded.refresh_token, token_type = excluded.token_type";
            // A failed save is only logged; the new token is still returned and used for this run.
            DB_ExecSQL(logHeader, sql, tipToken.ToString(), myToken.access_token, myToken.refresh_token, myToken.token_type);

            return myToken;
        }

        private static Token Token_Error(TipToken tipToken, string logHeader, int httpStatusCode, string responseAsString)
        {
            // Prefers a structured error text; for a non-200 reply without "eroare" or Messages it
            // falls back to "message" and then "error".
            string eroare = JSON_eFactura_NonAuth_Error(responseAsString, httpStatusCode);
            if (eroare.Length == 0)
                eroare = responseAsString;

            LogError(logHeader + ": ERROR (HttpStatusCode=" + httpStatusCode.ToString() + ") " + eroare);

            // Added to the shared message text that RunOperations shows at the end of the run.
            ERROR_MESSAGEBOX_MSG += "[TOKEN " + tipToken.ToString() + "] " + eroare + Environment.NewLine;

            // The returned token is empty except for the status, so callers detect failure through
            // HttpStatusCode.
            return new Token { HttpStatusCode = httpStatusCode };
        }

        /// <summary>
        /// POST la serviciul de autentificare (anaf-oauth2/v1/functie) cu datele clientului; intoarce statusul, -1 fara raspuns.
        /// </summary>
        private static int ANAF_OAuth(string functie, string formular, out string responseAsString)
        {
            try
            {
                HttpWebRequest requestAPI = (HttpWebRequest)WebRequest.Create(SETARI_URL_LOGIN + @"anaf-oauth2/v1/" + functie);
                requestAPI.Method = "POST";
                requestAPI.ContentType = "application/x-www-form-urlencoded";

                // Client credentials are appended to every form, so callers pass only the grant-
                // or token-specific fields.
                byte[] body = Encoding.UTF8.GetBytes(formular + @"&client_id=" + Uri.EscapeDataString(SETARI_CLIENT_ID) + @"&client_secret=" + Uri.EscapeDataString(SETARI_CLIENT_SECRET));

                // Error replies such as 400 or 401 come back through HTTP_GetResponse with their
                // body, so the caller sees the server's error text.
                using (HttpWebResponse httpWebResponse = HTTP_GetResponse(requestAPI, body))
                {
                    using (var reader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseAsString = reader.ReadToEnd();
                    }

                    return (int)httpWebResponse.StatusCode;
                }
            }
            catch (Exception exp)
            {
                // With no response the exception message takes the place of the body, which
                // Token_Error then logs and shows.
                responseAsString = exp.Message;

                return -1;
            }
        }
        #endregion
    }
}
