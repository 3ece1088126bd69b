/*
 * Runs eFactura.exe with /E-TRANSPORT against the Firebird database and checks what it stores in
 * etransport and writes to eTransport.lista. Each test gets fresh tokens, clears etransport,
 * inserts rows by tip_trimitere, then starts runs through Ef and reads rows and logs back.
 */
using Xunit;

namespace eFactura.Tests;

public class ETransportTests
{
    [Fact]
    public void Upload_OnFirebird_StoresIndexAndUitOrTheError_Once()
    {
        Ef.NewTokens(true);
        Ef.Exec(true, "delete from etransport");
        // Row 1 is well-formed and row 2 is cut off, so one is answered with an index and a UIT
        // and the other with eroare.
        Ef.Exec(true, "insert into etransport (id_etransport, tip_trimitere, xml) values (1, 'NOTIFICARE', '<eTransport versiune=\"2\"/>')");
        Ef.Exec(true, "insert into etransport (id_etransport, tip_trimitere, xml) values (2, 'STERGERE', '<eTransport')");

        Ef.Start(Ef.Conn(true), "/E-TRANSPORT", "/UID:NEW", "/SILENT");
        // The second run must leave both rows at one attempt and log no eTransport_upload_v2,
        // since each row already has an answer.
        string again = Ef.Start(Ef.Conn(true), "/E-TRANSPORT", "/UID:NEW", "/SILENT").Log;

        var rows = Ef.Rows(true, "select nr_incercari, tip_raspuns, text_raspuns from etransport order by id_etransport");
        Assert.Equal(1, rows[0][0]);
        Assert.Equal("id_incarcare_notificare", rows[0][1]);
        // A success answer is the numeric index, a pipe, then 16 upper-case hex characters.
        Assert.Matches("^[0-9]+\\|[0-9A-F]{16}$", (string)rows[0][2]);
        Assert.Equal(1, rows[1][0]);
        Assert.Equal("eroare", rows[1][1]);
        Assert.StartsWith("Fisierul transmis nu este valid", (string)rows[1][2]);
        Assert.DoesNotContain("eTransport_upload_v2", again);
    }

    [Fact]
    public void Lista_OnFirebird_WritesTheDeclarationsOfTheCui_AndAnEmptyPeriodIsOK()
    {
        Ef.NewTokens(true);
        string cui = Ef.NewCui();
        Ef.Exec(true, "delete from etransport");
        Ef.Exec(true, "insert into etransport (id_etransport, tip_trimitere, xml) values (1, 'NOTIFICARE', '<eTransport/>')");
        Ef.Start(Ef.Conn(true, cui), "/E-TRANSPORT", "/UID:NEW", "/SILENT");
        // The UIT is the part after the pipe in text_raspuns; it must appear in the list written
        // for the same CUI.
        string uit = ((string)Ef.Rows(true, "select text_raspuns from etransport")[0][0]).Split('|')[1];

        Run run = Ef.Start(Ef.Conn(true, cui), "/E-TRANSPORT", "/LISTA", "/UID:NEW", "/SILENT");

        Assert.Contains(uit, File.ReadAllText(Path.Combine(run.Dir, "eTransport.lista")));
        Assert.Contains("[eTransport_lista] [CIF: " + cui + "] [Nr. zile: 30]: OK", run.Log);

        // RO1 has no declarations, and an empty period is still logged as OK.
        Run empty = Ef.Start(Ef.Conn(true, "RO1"), "/E-TRANSPORT", "/LISTA", "/UID:NEW", "/SILENT");
        Assert.Contains("Nu exista mesaje in ultimele 30 zile", File.ReadAllText(Path.Combine(empty.Dir, "eTransport.lista")));
        Assert.Contains("[eTransport_lista] [CIF: RO1] [Nr. zile: 30]: OK", empty.Log);
    }
}
