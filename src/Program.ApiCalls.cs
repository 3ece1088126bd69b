/*
 * Sends e-Factura XML for validation or PDF conversion, uploads e-Transport XML, and lists
 * e-Transport messages, all through ANAF REST endpoints built from SETARI_URL_API plus a command
 * path. Each method checks its inputs, then loops up to MAX_RETRIES attempts. An attempt sends an
 * HttpWebRequest with an Authorization header from the token, treats a WebException's response as
 * an ordinary response, and asks ANAF_API_CALLS_NEW about the token and command before reading the
 * body. JSON answers are parsed with the JSON_* helpers and the outcome is written through
 * FB_ExecSQL or PG_ExecSQL. Every attempt sleeps DELAY_BETWEEN_REQUESTS. The invoice call reports
 * through API_CALL_RESPONSE; the e-Transport calls return an int status, negated when the service
 * answered with an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using NpgsqlTypes;

namespace eFactura
{
    static partial class Program
    {
        /// <summary>
        /// Sends one invoice XML to the service, either for validation or for conversion to PDF,
        /// and records the outcome against id_operatie. It makes up to 5 attempts. Is_OK is set
        /// only when validation answers "ok" or when a non-JSON (PDF) body comes back from the
        /// conversion with status 200.
        /// </summary>
        private static API_CALL_RESPONSE eFactura_XML2PDF_sau_ValidareXML(Token myToken, string id_operatie, bool isValidareXML, string xmlStandard, bool xmlNoValidation, byte[] xmlBody)
        {
            // The source string given here is the same one later passed as @Param_SURSA when a PDF
            // attachment is stored, so both records point to the same operation.
            API_CALL_RESPONSE Result = new API_CALL_RESPONSE(MethodBase.GetCurrentMethod().Name, "EFACTURA_VALIDARE_TRANSFORMARE", id_operatie);

            // -1 means no HTTP status has been read yet; it is the code attached to input errors
            // and to attempts that got no usable response.
            int nHttpStatusCode = -1;

            // The standard is accepted in any letter case, so "fact1" or "Fcn" pass, while a value
            // like "UBL" is rejected; empty is allowed and resolved below. These checks call
            // Length and ToUpper, so a null token string, id_operatie or xmlStandard throws here
            // instead of adding an error entry.
            if ((myToken.access_token.Length <= 0) || (id_operatie.Length <= 0) || ((xmlStandard.ToUpper() != "FACT1") && (xmlStandard.ToUpper() != "FCN") && (xmlStandard != string.Empty)) || (xmlBody == null)) // XML-ul trebuie trimis doar daca token-ul e valid, idoperatie valid, standard valid (FACT1 sau FCN) si body diferit de null. xmlStandard poate fi si gol.
            {
                Result.AddErrorMessage("Parametri de intrare incorecti!", nHttpStatusCode.ToString(), true, true);

                return Result;
            }

            if (xmlStandard.Length == 0) // xmlStandard este gol. Extragem "standard" din XML.
            {
                // The extracted standard is only checked for being non-empty; it is not compared
                // against FACT1 or FCN again.
                xmlStandard = eFactura_XML_GetStandard(ref xmlBody);

                if (xmlStandard.Length == 0)
                {
                    Result.AddErrorMessage("Parametri de intrare incorecti [2]!", nHttpStatusCode.ToString(), true, true);

                    return Result;
                }
            }

            string comandaANAF;
            string ANAF_URL;

            // The validation and conversion endpoints both use the fixed "prod" path, whatever
            // VAR_IS_TEST holds.
            if (isValidareXML) // Apel ValidareXML()
            {
                comandaANAF = @"prod/FCTEL/rest/validare";
                // Example: with standard "fact1" the URL ends in "prod/FCTEL/rest/validare/FACT1".
                ANAF_URL = SETARI_URL_API + comandaANAF + @"/" + xmlStandard.ToUpper();
            }
            else // Apel XML2PDF()
            {
                comandaANAF = @"prod/FCTEL/rest/transformare";
                // Example: a conversion of FCN with xmlNoValidation set ends in
                // "prod/FCTEL/rest/transformare/FCN/DA"; without it the "/DA" segment is left out.
                ANAF_URL = SETARI_URL_API + comandaANAF + @"/" + xmlStandard.ToUpper() + (xmlNoValidation ? "/DA" : string.Empty);
            }            

            // Counts attempts that ended without stopForError; a do-while body runs at least once
            // even if MAX_RETRIES is zero or less.
            var nTries = 0;

            do
            {
                // Reset on every attempt; setting it to true ends the loop after the delay,
                // leaving it false lets the next attempt run.
                bool stopForError = false;

                // Reset so a status from a previous attempt is not reported for this one.
                nHttpStatusCode = -1;

                // Re-incercari la nivel API.

                try
                {
                    HttpWebResponse httpWebResponse = null;

                    // A new request and cookie container are created per attempt because an
                    // HttpWebRequest cannot be sent twice.
                    HttpWebRequest requestAPI = (HttpWebRequest)WebRequest.Create(ANAF_URL);

                    requestAPI.CookieContainer = new CookieContainer();

                    requestAPI.Method = "POST";
                    requestAPI.KeepAlive = true;
                    requestAPI.ContentType = "text/plain";

                    requestAPI.Headers.Add("Cache-Control", "no-store");
                    requestAPI.Headers.Add("Pragma", "no-cache");
                    // Trim drops the leading space when token_type is empty, leaving only the
                    // access token in the header.
                    requestAPI.Headers.Add("Authorization", (myToken.token_type + " " + myToken.access_token).Trim());

                    // ContentLength must equal the byte count written below, otherwise the request
                    // stream rejects the write or the request is left incomplete.
                    requestAPI.ContentLength = xmlBody.Length;

                    using (var stream = requestAPI.GetRequestStream())
                    {
                        stream.Write(xmlBody, 0, xmlBody.Length);
                    }

                    try
                    {
                        // GetResponse throws a WebException for HTTP error statuses such as 400,
                        // 403 or 500.
                        httpWebResponse = (HttpWebResponse)requestAPI.GetResponse();
                    }
                    catch (WebException e)
                    {
                        // The exception's Response carries the error status and body, so those
                        // answers flow through the same handling as a success; it is null when no
                        // response was received at all.
                        httpWebResponse = (HttpWebResponse)e.Response; // Vezi error 400 (BAD REQUEST), 403 (FORBIDDEN), 500 (INTERNAL SERVER ERROR).
                    }

                    // The body is kept as bytes because for a conversion it is the PDF, which must
                    // be stored unchanged.
                    byte[] anaf_attachment = null;
                    string responseAsString = string.Empty;

                    if (httpWebResponse != null)
                    {
                        // ANAF_API_CALLS_NEW is consulted for this token and command only after a
                        // response arrives; the status is read and the body downloaded only when
                        // it reports IsOK.
                        RESULT_ANAF_API_CALLS_NEW result = ANAF_API_CALLS_NEW(myToken, comandaANAF);

                        if (result.IsOK)
                        {
                            nHttpStatusCode = (int)httpWebResponse.StatusCode; // 200 = OK / 404 = Download failed / 

                            LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString());

                            using (var stream = httpWebResponse.GetResponseStream())
                            {
                                using (var memoryStream = new MemoryStream())
                                {
                                    stream.CopyTo(memoryStream);

                                    anaf_attachment = memoryStream.ToArray();
                                }
                            }

                            // The decoded text is used only to tell JSON from non-JSON; for a PDF
                            // it is not meaningful text.
                            responseAsString = Encoding.UTF8.GetString(anaf_attachment);
                        }
                        else
                        {
                            // Here the status was never read, so the log and error carry -1, and
                            // stopForError ends the retries.
                            httpWebResponse.Close();

                            LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString() + " (" + result.ErrorMessage + ")");

                            Result.AddErrorMessage(result.ErrorMessage, nHttpStatusCode.ToString(), true, true);

                            stopForError = true;
                        }
                    }
                    else
                    {
                        LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString() + " (Problema conexiune ANAF)");

                        // With no response at all stopForError stays false, so the next attempt is
                        // made.
                        Result.AddErrorMessage(@"Problema conexiune ANAF!", nHttpStatusCode.ToString(), true, true);
                    }

                    // Only 200 and 404 have their body inspected; any other status, including -1,
                    // is logged below and retried.
                    if (((nHttpStatusCode == 200) || (nHttpStatusCode == 404)) && (stopForError == false))
                    {
                        // An empty body on 200 or 404 is treated as an invalid response and
                        // retried.
                        if (responseAsString != null && responseAsString.Length > 0)
                        {
                            // A JSON body is the validation verdict or an error description. For a
                            // conversion answered with 200, a non-JSON body is taken as the PDF itself.
                            if (JSON_IsValid(responseAsString) == true)
                            {
                                LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]:" + Environment.NewLine + (responseAsString != null && responseAsString.Length > 0 ? responseAsString : "<EMPTY>"));

                                // Diacritics are removed so that the "ok" comparison further down
                                // matches plain text.
                                string state = Program.RemoveDiacritics(JSON_ReadField(responseAsString, "stare"));
                                // A non-empty message here overrides whatever "stare" said, so the
                                // stored state becomes "nok" and Is_OK stays false.
                                string nonAuthErr = Program.RemoveDiacritics(JSON_eFactura_NonAuth_Error(responseAsString, nHttpStatusCode));

                                if (nonAuthErr.Length > 0)
                                {
                                    state = "nok";

                                    Result.AddErrorMessage((nonAuthErr.Length > 0 ? nonAuthErr : "Eroare neidentificata!"), nHttpStatusCode.ToString(), true, true);
                                }

                                // If CONN_TYPE is neither Firebird nor PostgreSQL no state is
                                // stored, yet Is_OK can still be set below.
                                if (CONN_TYPE == TipBazaDate.Firebird)
                                {
                                    FbCommand FirebirdCommand = new FbCommand { CommandText = @"execute procedure pr_efactura_validare_set_stare(@Param_ID_OPERATIE, @Param_STARE);" };

                                    FirebirdCommand.Parameters.Clear();
                                    FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_ID_OPERATIE", FbDbType = FbDbType.BigInt, Value = id_operatie });
                                    // Firebird receives the state cut to 10 characters to fit the
                                    // VarChar(10) parameter; the PostgreSQL branch sends it as
                                    // Text without truncation.
                                    FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_STARE", FbDbType = FbDbType.VarChar, Size = 10, Value = Truncate(state, 10) }); // Daca nonAuthErr.Length > 0 atunci va avea valoare "nok"

                                    FB_ExecSQL(FirebirdCommand, MethodBase.GetCurrentMethod().Name);
                                }
								else if (CONN_TYPE == TipBazaDate.PostgreSQL)
                                {
                                    NpgsqlCommand PostgreSQLCommand = new NpgsqlCommand { CommandText = @"select pr_efactura_validare_set_stare(@Param_ID_OPERATIE, @Param_STARE);" };

                                    PostgreSQLCommand.Parameters.Clear();
                                    // Convert.ToInt64 throws a FormatException for a non-numeric
                                    // id_operatie; the general catch then records it and stops the
                                    // retries.
                                    PostgreSQLCommand.Parameters.Add(new NpgsqlParameter { ParameterName = @"@Param_ID_OPERATIE", NpgsqlDbType = NpgsqlDbType.Bigint, Value = Convert.ToInt64(id_operatie) });
                                    PostgreSQLCommand.Parameters.Add(new NpgsqlParameter { ParameterName = @"@Param_STARE", NpgsqlDbType = NpgsqlDbType.Text, Value = state }); // Daca nonAuthErr.Length > 0 atunci va avea valoare "nok"

                                    PG_ExecSQL(PostgreSQLCommand, MethodBase.GetCurrentMethod().Name);
                                }

                                // Case-insensitive, so "OK" or "Ok" also mark success; "nok" and
                                // any other value leave Is_OK false.
                                if (state.ToLower() == "ok")
                                {
                                    Result.Is_OK = true;
                                }

                                // A JSON answer is final even with status 404, so no further
                                // attempts are made.
                                stopForError = true;
                            }
                            else
                            {
                                // When DEBUG_FILE exists, the raw conversion body is also written
                                // to eFactura.pdf in the working directory, replacing any previous
                                // copy.
                                if (System.IO.File.Exists(DEBUG_FILE) && (isValidareXML == false))
                                {
                                    System.IO.File.WriteAllBytes(@"eFactura.pdf", anaf_attachment);
                                }

                                // Validation always answers in JSON and a PDF comes only with 200,
                                // so any other non-JSON body here is an error, not an attachment.
                                if (isValidareXML || (nHttpStatusCode != 200))
                                {
                                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString() + " (Fisier JSON invalid)");

                                    Result.AddErrorMessage(@"Fisier JSON invalid!", nHttpStatusCode.ToString(), true, true);
                                }
                                else
                                {
                                    // The PDF is stored under source
                                    // EFACTURA_VALIDARE_TRANSFORMARE with id_operatie as the
                                    // source id.
                                    if (CONN_TYPE == TipBazaDate.Firebird)
                                    {
                                        FbCommand FirebirdCommand = new FbCommand { CommandText = @"execute procedure pr_efactura_set_atasament(@Param_SURSA, @Param_SURSA_ID, @Param_ANAF_ATASAMENT);" };

                                        FirebirdCommand.Parameters.Clear();
                                        FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_SURSA", FbDbType = FbDbType.VarChar, Size = 50, Value = "EFACTURA_VALIDARE_TRANSFORMARE" });
                                        FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_SURSA_ID", FbDbType = FbDbType.BigInt, Value = id_operatie });
                                        // Firebird receives the raw bytes as a binary parameter.
                                        FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_ANAF_ATASAMENT", FbDbType = FbDbType.Binary, Value = anaf_attachment });

                                        FB_ExecSQL(FirebirdCommand, MethodBase.GetCurrentMethod().Name);
                                    }
									else if (CONN_TYPE == TipBazaDate.PostgreSQL)
                                    {
                                        NpgsqlCommand PostgreSQLCommand = new NpgsqlCommand { CommandText = @"select pr_efactura_set_atasament(@Param_SURSA, @Param_SURSA_ID, @Param_ANAF_ATASAMENT);" };

                                        PostgreSQLCommand.Parameters.Clear();
                                        PostgreSQLCommand.Parameters.Add(new NpgsqlParameter { ParameterName = @"@Param_SURSA", NpgsqlDbType = NpgsqlDbType.Text, Value = "EFACTURA_VALIDARE_TRANSFORMARE" });
                                        PostgreSQLCommand.Parameters.Add(new NpgsqlParameter { ParameterName = @"@Param_SURSA_ID", NpgsqlDbType = NpgsqlDbType.Bigint, Value = Convert.ToInt64(id_operatie) });
                                        // PostgreSQL receives the same bytes as Base64 text, so
                                        // readers of that column must decode it.
                                        PostgreSQLCommand.Parameters.Add(new NpgsqlParameter { ParameterName = @"@Param_ANAF_ATASAMENT", NpgsqlDbType = NpgsqlDbType.Text, Value = Convert.ToBase64String(anaf_attachment) });

                                        PG_ExecSQL(PostgreSQLCommand, MethodBase.GetCurrentMethod().Name);
                                    }

                                    // Set for a non-JSON body with status 200.
                                    Result.Is_OK = true;
                                }

                                // Both the stored PDF and the non-JSON error end the loop; neither
                                // is retried.
                                stopForError = true;
                            }
                        }
                        else
                        {
                            LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString() + " (Invalid response)");

                            // The status appears in the text, e.g. "Invalid response [404]!".
                            Result.AddErrorMessage(@"Invalid response [" + nHttpStatusCode.ToString() + "]!", nHttpStatusCode.ToString(), true, true);
                        }                        
                    }
                    else
                    {
                        LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString() + " (Invalid HttpStatusCode)");

                        // Example: a 500 answer lands here, adds "Invalid HttpStatusCode [500]!"
                        // and is retried; so does a missing response with -1.
                        Result.AddErrorMessage(@"Invalid HttpStatusCode [" + nHttpStatusCode.ToString() + "]!", nHttpStatusCode.ToString(), true, true);
                    }
                }
                catch (WebException webExp)
                {
                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: " + webExp.Message);

                    // Reached for WebExceptions not caught around GetResponse, such as a failure
                    // while opening the request stream; stopForError stays false, so the attempt
                    // is retried.
                    nHttpStatusCode = GetWebExceptionStatusCode(ref webExp); // 403 = Forbidden (no down) / 400 = Bad request (no retry) / {-1, -2} Internal errors / ...

                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: HttpStatusCode = " + nHttpStatusCode.ToString());

                    Result.AddErrorMessage(webExp.Message, nHttpStatusCode.ToString(), true, true);
                }
                catch (Exception exp)
                {
                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: " + exp.Message);

                    Result.AddErrorMessage(exp.Message, nHttpStatusCode.ToString(), true, true);

                    // Any other exception, including database or conversion failures, ends the
                    // loop at once.
                    stopForError = true;
                }

                // Delay transparent in cazul aceasta.

                System.Threading.Thread.Sleep(DELAY_BETWEEN_REQUESTS);

                // The delay above runs before this check, so even a successful attempt waits
                // DELAY_BETWEEN_REQUESTS before returning.
                if (stopForError)
                    break;

                // Each error added on a retried attempt stays in Result, so several attempts leave
                // several messages.
                nTries++;
            } while (nTries < MAX_RETRIES);

            // nTries reaches MAX_RETRIES only when every attempt ended without stopForError; a break
            // always leaves it below that.
            if (nTries >= MAX_RETRIES)
            {
                LogError("[" + MethodBase.GetCurrentMethod().Name + " - " + (isValidareXML ? "ValidareXML" : "XML2PDF") + "] [ID e-Factura: " + id_operatie + "] [XML Standard: " + xmlStandard + "] [XML NoValidation: " + (xmlNoValidation ? "true" : "false") + "]: Eroare ANAF - s-a atins numarul maxim de incercari!");

                Result.AddErrorMessage(@"Eroare ANAF - s-a atins numarul maxim de incercari!", nHttpStatusCode.ToString(), true, true);
            }

            // Result carries Is_OK and every error message added across all attempts.
            return Result;
        }

        #region eTransport_upload

        /// <summary>
        /// Uploads one e-Transport XML and records the answer in Firebird only, whatever CONN_TYPE
        /// holds. Returns the HTTP status when an upload index came back, the status negated when
        /// the JSON answer reports an error, -1 for bad input or no response, and otherwise the
        /// last status or the code from GetWebExceptionStatusCode.
        /// </summary>
        private static int eTransport_upload_v2(string tipTrimitere, Token myToken, string XML, string id_eTransport)
        {
            // VAR_IS_TEST chooses between the "test" and "prod" paths; the URL then ends in
            // "/ETRANSP/" followed by CONN_CUI and "/2".
            string comandaANAF = ((VAR_IS_TEST ? "test" : "prod") + @"/ETRANSPORT/ws/v1/upload");
            string ANAF_URL = SETARI_URL_API + comandaANAF + @"/ETRANSP/" + CONN_CUI + @"/2";

            int nRetvalHttpStatus = -1;

            // These checks call Length, so a null argument or access token throws here instead of
            // returning -1.
            if (tipTrimitere.Length <= 0 ||
                myToken.access_token.Length <= 0 ||
                XML.Length <= 0 ||
                id_eTransport.Length <= 0)
            {
                return nRetvalHttpStatus;
            }

            var nTries = 0;

            do
            {
                // Re-incercari la nivel API.

                try
                {
                    HttpWebResponse httpWebResponse = null;

                    HttpWebRequest requestAPI = (HttpWebRequest)WebRequest.Create(ANAF_URL);

                    requestAPI.CookieContainer = new CookieContainer();

                    requestAPI.Method = "POST";
                    requestAPI.KeepAlive = true;
                    requestAPI.ContentType = "application/xml";

                    requestAPI.Headers.Add("Cache-Control", "no-store");
                    requestAPI.Headers.Add("Pragma", "no-cache");
                    requestAPI.Headers.Add("Authorization", (myToken.token_type + " " + myToken.access_token).Trim());

                    // ContentLength comes from the UTF-8 byte count, not the string length, since
                    // characters like "ă" take two bytes.
                    byte[] xmlBody = Encoding.UTF8.GetBytes(XML);

                    requestAPI.ContentLength = xmlBody.Length;

                    using (var stream = requestAPI.GetRequestStream())
                    {
                        stream.Write(xmlBody, 0, xmlBody.Length);
                    }

                    // Daca exista eroare de WEEB, atunci trebuie tratata intr-o alta exceptie...

                    try
                    {
                        // GetResponse throws a WebException for HTTP error statuses; the catch
                        // below keeps the error response so its status and body can still be read.
                        httpWebResponse = (HttpWebResponse)requestAPI.GetResponse();
                    }
                    catch (WebException e)
                    {
                        httpWebResponse = (HttpWebResponse)e.Response; // Vezi error 400 (BAD REQUEST), 403 (FORBIDDEN), 500 (INTERNAL SERVER ERROR).
                    }

                    // Per attempt; stays -1 unless ANAF_API_CALLS_NEW allows reading the response.
                    int httpStatusCode = -1;
                    string responseAsString = string.Empty;

                    if (httpWebResponse != null)
                    {
                        RESULT_ANAF_API_CALLS_NEW result = ANAF_API_CALLS_NEW(myToken, comandaANAF);

                        if (result.IsOK)
                        {
                            httpStatusCode = (int)httpWebResponse.StatusCode; // 200 = OK / 404 = Download failed / 

                            LogError("[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: HttpStatusCode = " + httpStatusCode.ToString());

                            using (var stream = httpWebResponse.GetResponseStream())
                            {
                                using (var reader = new StreamReader(stream, Encoding.UTF8))
                                {
                                    responseAsString = reader.ReadToEnd();
                                }
                            }

                            LogError("[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]:" + Environment.NewLine + (responseAsString != null && responseAsString.Length > 0 ? responseAsString : "<EMPTY>"));
                        }
                        else
                        {
                            // Unlike the invoice call this does not stop: httpStatusCode stays -1,
                            // so the final else sets -1 and the loop retries.
                            httpWebResponse.Close();

                            LogError("[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: HttpStatusCode = " + httpStatusCode.ToString() + " (" + result.ErrorMessage + ")");
                        }
                    }
                    else
                    {
                        LogError("[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: HttpStatusCode = " + httpStatusCode.ToString() + " (Connection error)");
                    }

                    // A 404 is handled like 200, since its JSON body carries the error that is
                    // recorded below.
                    if ((httpStatusCode == 200) || (httpStatusCode == 404))
                    {
                        FbCommand FirebirdCommand = new FbCommand();

                        // The attempt counter in etransport rises on every 200 or 404 attempt,
                        // including ones later retried because the body was not JSON.
                        FirebirdCommand.CommandText = @"update etransport set nr_incercari = nr_incercari + 1 where id_etransport = @Param_IN_ID_ETRANSPORT;";
                        FirebirdCommand.Parameters.Clear();
                        FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_IN_ID_ETRANSPORT", FbDbType = FbDbType.BigInt, Value = id_eTransport });

                        FB_ExecSQL(FirebirdCommand, MethodBase.GetCurrentMethod().Name);

                        // A non-JSON body leaves nRetvalHttpStatus unchanged, so on a first
                        // attempt it is still -1 and the upload is retried.
                        if (JSON_IsValid(responseAsString))
                        {
                            string responseCode = JSON_eTransport_Error(responseAsString, httpStatusCode);
                            string index_incarcare = JSON_ReadField(responseAsString, @"index_incarcare");
                            string eTransport_UIT = JSON_ReadField(responseAsString, @"UIT");

                            // Success needs both no error text and a non-empty index_incarcare; a
                            // 200 JSON answer without that field takes the error branch, stores
                            // "eroare" with empty text and returns -200.
                            if ((responseCode.Length == 0) && (index_incarcare.Length > 0))
                            {
                                LogError("[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: OK (index_incarcare=" + index_incarcare + (eTransport_UIT.Length > 0 ? "; UIT=" + eTransport_UIT : string.Empty) + ")");

                                FirebirdCommand.CommandText = @"execute procedure pr_etransport_raspuns(@Param_IN_ID_ETRANSPORT, @Param_TIP_RASPUNS, @Param_TEXT_RASPUNS);";
                                FirebirdCommand.Parameters.Clear();
                                FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_IN_ID_ETRANSPORT", FbDbType = FbDbType.BigInt, Value = id_eTransport });
                                // The response type combines the prefix with the lowered send
                                // type, e.g. tipTrimitere "ABC" gives "id_incarcare_abc".
                                FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_TIP_RASPUNS", FbDbType = FbDbType.VarChar, Size = 50, Value = "id_incarcare_" + tipTrimitere.ToLower() });
                                // Example: index_incarcare "123" with UIT "XYZ" is stored as
                                // "123|XYZ"; without a UIT only "123" is stored.
                                FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_TEXT_RASPUNS", FbDbType = FbDbType.VarChar, Size = 10000, Value = Truncate(index_incarcare + (eTransport_UIT.Length > 0 ? "|" + eTransport_UIT : string.Empty), 10000) });

                                FB_ExecSQL(FirebirdCommand, MethodBase.GetCurrentMethod().Name);

                                nRetvalHttpStatus = httpStatusCode;
                            }
                            else
                            {
                                LogError("[" + MethodBase.GetCurrentMethod().Name + "] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: ERROR (" + responseCode + ")");

                                FirebirdCommand.CommandText = @"execute procedure pr_etransport_raspuns(@Param_IN_ID_ETRANSPORT, @Param_TIP_RASPUNS, @Param_TEXT_RASPUNS);";
                                FirebirdCommand.Parameters.Clear();
                                FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_IN_ID_ETRANSPORT", FbDbType = FbDbType.BigInt, Value = id_eTransport });
                                FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_TIP_RASPUNS", FbDbType = FbDbType.VarChar, Size = 50, Value = "eroare" });
                                FirebirdCommand.Parameters.Add(new FbParameter { ParameterName = @"@Param_TEXT_RASPUNS", FbDbType = FbDbType.VarChar, Size = 10000, Value = Truncate(responseCode, 10000) });

                                FB_ExecSQL(FirebirdCommand, MethodBase.GetCurrentMethod().Name);

                                // Negating keeps the status while marking a service-reported
                                // error: 404 becomes -404, which ends the retry loop.
                                nRetvalHttpStatus = httpStatusCode * -1;
                            }
                        }
                    }
                    else
                    {
                        // Statuses other than 200 and 404, and -1 when nothing was read, are
                        // returned unchanged.
                        nRetvalHttpStatus = httpStatusCode;
                    }
                }
                catch (WebException webExp)
                {
                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - WebException] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: " + webExp.Message);

                    int nException = GetWebExceptionStatusCode(ref webExp); // 403 = Forbidden (no down) / 400 = Bad request (no retry) / {-1, -2} Internal errors / ...

                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - WebException] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: HttpStatusCode = " + nException.ToString());

                    // The code from GetWebExceptionStatusCode decides the retry below: -1 and 403
                    // retry, other values such as 400 stop.
                    nRetvalHttpStatus = nException;
                }
                catch (Exception exp)
                {
                    // Other exceptions leave nRetvalHttpStatus as it was, so the loop retries only
                    // if it is still -1 or 403.
                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - Exception] [URL: " + ANAF_URL + "] [" + tipTrimitere + "] [ID e-Transport: " + id_eTransport + "]: " + exp.Message);
                }

                // Delay transparent in cazul aceasta.

                System.Threading.Thread.Sleep(DELAY_BETWEEN_REQUESTS);

                // Attempts are repeated only for -1 (no usable answer) and 403; every other value,
                // positive or negated, is final.
                if ((nRetvalHttpStatus != -1) && (nRetvalHttpStatus != 403))
                    break;

                nTries++;
            } while (nTries < MAX_RETRIES);

            // After MAX_RETRIES attempts this is the last attempt's value, e.g. 403 when access
            // kept being refused.
            return nRetvalHttpStatus;
        }

        #endregion

        #region eTransport_lista

        /// <summary>
        /// Fetches the e-Transport message list for one tax id over the last nrZile days and saves
        /// the raw JSON to the file eTransport.lista. Return values follow the same scheme as
        /// eTransport_upload_v2: the status on success, its negation on a reported error, -1 when
        /// nothing usable came back.
        /// </summary>
        private static int eTransport_lista(Token myToken, string cif, int nrZile)
        {
            string comandaANAF = (VAR_IS_TEST ? "test" : "prod") + @"/ETRANSPORT/ws/v1/lista";

            // Example: nrZile 30 and cif "12345" give a URL ending in
            // "ETRANSPORT/ws/v1/lista/30/12345".
            string ANAF_URL = SETARI_URL_API + comandaANAF + @"/" + nrZile.ToString() + @"/" + cif;

            int nRetvalHttpStatus = -1;

            // A zero or negative day count, an empty cif or an empty token returns -1 without any
            // request; a null cif or token throws on Length.
            if (myToken.access_token.Length <= 0 ||
                cif.Length <= 0 ||
                nrZile <= 0)
            {
                return nRetvalHttpStatus;
            }

            var nTries = 0;

            do
            {
                // Re-incercari la nivel API.

                try
                {
                    HttpWebResponse httpWebResponse = null;

                    HttpWebRequest requestAPI = (HttpWebRequest)WebRequest.Create(ANAF_URL);

                    requestAPI.CookieContainer = new CookieContainer();

                    // A GET with no body, so no ContentLength or request stream is set up.
                    requestAPI.Method = "GET";
                    requestAPI.KeepAlive = true;
                    requestAPI.ContentType = "*/*";

                    requestAPI.Headers.Add("Cache-Control", "no-store");
                    requestAPI.Headers.Add("Pragma", "no-cache");
                    requestAPI.Headers.Add("Authorization", (myToken.token_type + " " + myToken.access_token).Trim());

                    // Daca exista eroare de WEEB, atunci trebuie tratata intr-o alta exceptie...

                    try
                    {
                        httpWebResponse = (HttpWebResponse)requestAPI.GetResponse();
                    }
                    catch (WebException e)
                    {
                        httpWebResponse = (HttpWebResponse)e.Response; // Vezi error 400 (BAD REQUEST), 403 (FORBIDDEN), 500 (INTERNAL SERVER ERROR).
                    }

                    int httpStatusCode = -1;
                    string responseAsString = string.Empty;

                    if (httpWebResponse != null)
                    {
                        // As in the other calls, the status and body are read only when
                        // ANAF_API_CALLS_NEW reports IsOK; otherwise -1 leads to a retry.
                        RESULT_ANAF_API_CALLS_NEW result = ANAF_API_CALLS_NEW(myToken, comandaANAF);

                        if (result.IsOK)
                        {
                            httpStatusCode = (int)httpWebResponse.StatusCode; // 200 = OK / 404 = Download failed / 

                            LogError("[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: HttpStatusCode = " + httpStatusCode.ToString());

                            using (var stream = httpWebResponse.GetResponseStream())
                            {
                                using (var reader = new StreamReader(stream, Encoding.UTF8))
                                {
                                    responseAsString = reader.ReadToEnd();
                                }
                            }

                            LogError("[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]:" + Environment.NewLine + (responseAsString != null && responseAsString.Length > 0 ? responseAsString : "<EMPTY>"));
                        }
                        else
                        {
                            httpWebResponse.Close();

                            LogError("[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: HttpStatusCode = " + httpStatusCode.ToString() + " (" + result.ErrorMessage + ")");
                        }
                    }
                    else
                    {
                        LogError("[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: HttpStatusCode = " + httpStatusCode.ToString() + " (Connection error)");
                    }

                    // Only 200 and 404 bodies are inspected; other statuses are returned unchanged
                    // below.
                    if ((httpStatusCode == 200) || (httpStatusCode == 404))
                    {
                        // A non-JSON body leaves nRetvalHttpStatus unchanged, so on a first
                        // attempt -1 causes a retry.
                        if (JSON_IsValid(responseAsString))
                        {
                            string responseCode = JSON_eTransport_Error(responseAsString, httpStatusCode);

                            // An answer saying there were no messages counts as success: with
                            // nrZile 30 the lowered error text must contain "nu exista mesaje in
                            // ultimele 30 zile".
                            if ((responseCode.Length == 0) || (responseCode.ToLower().Contains(@"nu exista mesaje in ultimele " + nrZile.ToString() + " zile")))
                            {
                                LogError("[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: OK");

                                // File.WriteAllText replaces eTransport.lista in the working
                                // directory on every successful call.
                                System.IO.File.WriteAllText("eTransport.lista", responseAsString);

                                nRetvalHttpStatus = httpStatusCode;
                            }
                            else
                            {
                                LogError("[" + MethodBase.GetCurrentMethod().Name + "] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: ERROR (" + responseCode + ")");

                                // The error answer is saved to the same file, so it also replaces
                                // an earlier successful list.
                                System.IO.File.WriteAllText("eTransport.lista", responseAsString);

                                // Example: a 404 whose JSON carries another error returns -404,
                                // which stops the retries.
                                nRetvalHttpStatus = httpStatusCode * -1;
                            }
                        }
                    }
                    else
                    {
                        // Non-200/404 statuses and -1 are returned as read; the loop retries only
                        // -1 and 403.
                        nRetvalHttpStatus = httpStatusCode;
                    }
                }
                catch (WebException webExp)
                {
                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - WebException] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: " + webExp.Message);

                    int nException = GetWebExceptionStatusCode(ref webExp); // 403 = Forbidden (no down) / 400 = Bad request (no retry) / {-1, -2} Internal errors / ...

                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - WebException] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: HttpStatusCode = " + nException.ToString());

                    // The code from GetWebExceptionStatusCode becomes the return value and decides
                    // whether the loop retries.
                    nRetvalHttpStatus = nException;
                }
                catch (Exception exp)
                {
                    // Leaves nRetvalHttpStatus unchanged, so a first-attempt failure stays -1 and
                    // is retried.
                    LogError("[" + MethodBase.GetCurrentMethod().Name + " - Exception] [CIF: " + cif + "] [Nr. zile: " + nrZile.ToString() + "]: " + exp.Message);
                }

                // Delay transparent in cazul aceasta.

                System.Threading.Thread.Sleep(DELAY_BETWEEN_REQUESTS);

                // Only -1 and 403 are retried; positive statuses and negated error statuses end
                // the loop.
                if ((nRetvalHttpStatus != -1) && (nRetvalHttpStatus != 403))
                    break;

                nTries++;
            } while (nTries < MAX_RETRIES);

            // After MAX_RETRIES attempts this holds the last attempt's value, which may still be
            // -1 or 403.
            return nRetvalHttpStatus;
        }
        #endregion
    }
}
