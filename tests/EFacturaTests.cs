/*
 * Drives eFactura.exe end to end through Ef for the eFactura switches. Each test seeds the
 * efactura or efactura_validare rows, starts one or more runs with an encoded connection argument,
 * then reads back rows, the run's eFactura.log or a written eFactura.lista. Every test first gets
 * fresh tokens with Ef.NewTokens, since tests share one database and others delete or revoke
 * tokens. Two runs in a row show that rows already answered are left alone. Ef.StartWhile breaks a
 * table or the API address for the length of one run only.
 */
using System.Text;
using Xunit;

namespace eFactura.Tests;

public class EFacturaTests
{
    /// <summary>
    /// Run identifier passed as /UID:; rows with this value belong to the run, and a row with its
    /// first six characters replaced has the same length but a different uid.
    /// </summary>
    const string Uid = "ABCDEFGHIJKLMNOPQRSTUVWXYZ012345";
    /// <summary>
    /// A credit note with an ID but no cbc:IssueDate, used as the document that fails validation
    /// yet still converts to a PDF.
    /// </summary>
    const string CreditNoteWithoutDate = """<CreditNote xmlns="urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"><cbc:ID>C-7</cbc:ID></CreditNote>""";

    [Fact]
    public void Upload_OnPostgreSQLWithAll_AnswersEachPendingInvoiceOnce()
    {
        Ef.NewTokens(false);
        Ef.Exec(false, "delete from efactura");
        // Row 1 binds the valid invoice as @p0 and row 2 holds cut-off XML, so one upload should
        // succeed and one should be answered with an error.
        Ef.Exec(false, "insert into efactura (id_efactura, xml) values (1, @p0), (2, '<Invoice><cbc:ID>')", Ef.Invoice);

        string log = Ef.Start(Ef.Conn(false), "/ALL", "/UPLOAD", "/UID:NEW", "/SILENT").Log;

        var rows = Ef.Rows(false, "select tip_raspuns, text_raspuns from efactura order by id_efactura");
        // Success stores id_incarcare with a numeric upload index; the invalid XML stores eroare
        // and the service's message.
        Assert.Equal("id_incarcare", rows[0][0]);
        Assert.Matches("^[0-9]+$", (string)rows[0][1]);
        Assert.Equal("eroare", rows[1][0]);
        Assert.StartsWith("Fisierul transmis nu este valid", (string)rows[1][1]);
        Assert.DoesNotContain("eTransport", log);

        // A second run with a new UID must not upload again: answered rows are skipped, so no
        // eFactura_upload entry appears and row 1 keeps its index.
        string again = Ef.Start(Ef.Conn(false), "/E-FACTURA", "/UPLOAD", "/UID:NEW", "/SILENT").Log;
        Assert.DoesNotContain("eFactura_upload", again);
        Assert.Equal(rows[0][1], Ef.Rows(false, "select text_raspuns from efactura where id_efactura = 1")[0][0]);
    }

    [Fact]
    public void Lista_OnFirebird_WritesTheUploadsOfTheCui_AndAnEmptyPeriodIsOK()
    {
        Ef.NewTokens(true);
        // A random CUI keeps this test's list apart from uploads left by earlier runs under the
        // default CUI.
        string cui = Ef.NewCui();
        Ef.Exec(true, "delete from efactura");
        Ef.Exec(true, "insert into efactura (id_efactura, xml) values (1, @p0)", Ef.Invoice);
        // One upload under that CUI gives the list an entry; its stored index is then looked for
        // in the written file.
        Ef.Start(Ef.Conn(true, cui), "/E-FACTURA", "/UPLOAD", "/UID:NEW", "/SILENT");
        string index = (string)Ef.Rows(true, "select text_raspuns from efactura")[0][0];

        Run run = Ef.Start(Ef.Conn(true, cui), "/E-FACTURA", "/LISTA", "/UID:NEW", "/SILENT");

        // The list file is written in the run's own working folder, so each run's file is
        // separate.
        Assert.Contains("\"id_solicitare\": \"" + index + "\"", File.ReadAllText(Path.Combine(run.Dir, "eFactura.lista")));
        Assert.Contains("[eFactura_lista] [CIF: " + cui + "] [Nr. zile: 30]: OK", run.Log);

        // RO1 has no messages: an empty period is still logged as OK, and the file carries the
        // quoted text instead of entries.
        Run empty = Ef.Start(Ef.Conn(true, "RO1"), "/E-FACTURA", "/LISTA", "/UID:NEW", "/SILENT");
        Assert.Contains("Nu exista mesaje in ultimele 30 zile", File.ReadAllText(Path.Combine(empty.Dir, "eFactura.lista")));
        Assert.Contains("[eFactura_lista] [CIF: RO1] [Nr. zile: 30]: OK", empty.Log);
    }

    static void Rows(bool fb, params (long id, string uid, string standard, bool faraValidare, byte[] xml)[] rows)
    {
        Ef.Exec(fb, "delete from efactura_validare");
        Ef.Exec(fb, "delete from efactura_atasament");
        foreach (var row in rows)
            Ef.Exec(fb, "insert into efactura_validare (id_operatie, uid, standard, fara_validare, xml) values (@p0, @p1, @p2, @p3, @p4)", row.id, row.uid, row.standard, row.faraValidare, row.xml);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Validare_SetsOkOrNok_OnTheRowsOfTheRunsUid(bool fb)
    {
        Ef.NewTokens(fb);
        // Rows 1 and 2 carry the run's UID and row 3 another one; row 2 has an empty standard, and
        // FCN is the only standard the log can name for it.
        Rows(fb, (1, Uid, "FACT1", false, Encoding.UTF8.GetBytes(Ef.Invoice)),
                 (2, Uid, "", false, Encoding.UTF8.GetBytes(CreditNoteWithoutDate)),
                 (3, "ALTUID" + Uid.Substring(6), "FACT1", false, Encoding.UTF8.GetBytes(Ef.Invoice)));

        string log = Ef.Start(Ef.Conn(fb), "/E-FACTURA", "/E-FACTURA_VALIDARE", "/UID:" + Uid, "/SILENT").Log;

        // Expected in id order: ok for the valid invoice, nok for the credit note lacking
        // cbc:IssueDate, null for the row of the other UID.
        var stari = Ef.Rows(fb, "select stare from efactura_validare order by id_operatie").Select(r => r[0] as string).ToArray();
        Assert.Equal(new[] { "ok", "nok", null }, stari);
        Assert.Contains("[XML Standard: FCN]", log);
        Assert.Contains("Lipseste elementul cbc:IssueDate", log);
        // Validation alone writes no attachment.
        Assert.Empty(Ef.Rows(fb, "select sursa_id from efactura_atasament"));
    }

    [Fact]
    public void Validare_WhenTheCallCannotBeRecorded_FailsEachRowWithoutWaiting()
    {
        Ef.NewTokens(false);
        Rows(false, (1, Uid, "FACT1", false, Encoding.UTF8.GetBytes(Ef.Invoice)),
                    (2, Uid, "FACT1", false, Encoding.UTF8.GetBytes(Ef.Invoice)),
                    (3, Uid, "FACT1", false, Encoding.UTF8.GetBytes(Ef.Invoice)));

        // Renaming anaf_api_calls for this run makes every API call fail to be recorded;
        // StartWhile renames it back in its finally.
        string log = Ef.StartWhile(false, "alter table anaf_api_calls rename to anaf_api_calls_old", "alter table anaf_api_calls_old rename to anaf_api_calls",
                                   Ef.Conn(false), "/E-FACTURA", "/E-FACTURA_VALIDARE", "/UID:" + Uid, "/SILENT").Log;

        // Splitting on the message yields one more piece than there are occurrences, so 3 means
        // one per row; stare stays DBNull on every row.
        Assert.Equal(3, log.Split("(Apelul API nu a putut fi inregistrat in baza de date!)").Length - 1);
        Assert.All(Ef.Rows(false, "select stare from efactura_validare"), r => Assert.Equal(DBNull.Value, r[0]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Transformare_StoresThePdfOfEachRow(bool fb)
    {
        Ef.NewTokens(fb);
        // UTF-8 byte order mark placed before row 2's XML, so conversion has to accept a
        // BOM-prefixed file.
        byte[] bom = [0xEF, 0xBB, 0xBF];
        // Row 1 uses lower-case fact1 and row 2 an empty standard with fara_validare set, yet both
        // are expected to yield a PDF.
        Rows(fb, (1, Uid, "fact1", false, Encoding.UTF8.GetBytes(Ef.Invoice)),
                 (2, Uid, "", true, bom.Concat(Encoding.UTF8.GetBytes(CreditNoteWithoutDate)).ToArray()));

        Ef.Start(Ef.Conn(fb), "/E-FACTURA", "/E-FACTURA_TRANSFORMARE", "/UID:" + Uid, "/SILENT");

        var atasamente = Ef.Rows(fb, "select sursa, sursa_id, anaf_atasament from efactura_atasament order by sursa_id");
        Assert.Equal(2, atasamente.Count);
        Assert.All(atasamente, a => Assert.Equal("EFACTURA_VALIDARE_TRANSFORMARE", a[0]));
        // Firebird returns the attachment as bytes and PostgreSQL as base64 text; Latin1 maps each
        // byte to one char so PDF markers can be searched as text.
        string[] pdf = atasamente.Select(a => Encoding.Latin1.GetString(fb ? (byte[])a[2] : Convert.FromBase64String((string)a[2]))).ToArray();
        Assert.StartsWith("%PDF", pdf[0]);
        // Each PDF holds its document's ID, F-1 or C-7, inside a PDF text string in parentheses.
        Assert.Contains("(Factura F-1)", pdf[0]);
        Assert.Contains("(Factura C-7)", pdf[1]);
    }

    [Fact]
    public void Transformare_AnsweredNotFound_StoresNoPdf()
    {
        Ef.NewTokens(false);
        Rows(false, (1, Uid, "FACT1", false, Encoding.UTF8.GetBytes(Ef.Invoice)));

        // Appending gresit/ to url_api for this run makes the service answer 404; the replace
        // strips it again afterwards.
        string log = Ef.StartWhile(false, "update efactura_setari set url_api = url_api || 'gresit/'", "update efactura_setari set url_api = replace(url_api, 'gresit/', '')",
                                   Ef.Conn(false), "/E-FACTURA", "/E-FACTURA_TRANSFORMARE", "/UID:" + Uid, "/SILENT").Log;

        Assert.Contains("HttpStatusCode = 404 (Fisier JSON invalid)", log);
        Assert.Empty(Ef.Rows(false, "select sursa_id from efactura_atasament"));
    }
}
