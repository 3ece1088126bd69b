/*
 * Tests runs of eFactura.exe that need no database: /PDF_EXTRACT on a PDF built here with
 * iTextSharp, and argument lists the program must refuse before it connects.
 */
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace eFactura.Tests;

public class StartTests
{
    [Fact]
    public void PdfExtract_SavesEveryEmbeddedFile_AndRefusesAMissingSource()
    {
        // A PDF with two embedded files is built, and the program must write each one under its
        // own name into dest.
        string dir = Directory.CreateTempSubdirectory("efactura-pdf-").FullName;
        string pdf = Path.Combine(dir, "factura.pdf");
        using (var stream = File.Create(pdf))
        {
            var document = new Document();
            PdfWriter writer = PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new Paragraph("Factura F-1"));
            writer.AddFileAttachment(PdfFileSpecification.FileEmbedded(writer, "factura.xml", "factura.xml", Encoding.UTF8.GetBytes(Ef.Invoice)));
            writer.AddFileAttachment(PdfFileSpecification.FileEmbedded(writer, "semnatura.txt", "semnatura.txt", Encoding.UTF8.GetBytes("semnat")));
            document.Close();
        }
        string dest = Path.Combine(dir, "atasamente");

        // The source path is quoted and the destination padded with spaces, so both must be
        // trimmed by the program.
        Ef.Start("/PDF_EXTRACT", "\"" + pdf + "\"", " " + dest + " ");

        Assert.Equal(Ef.Invoice, File.ReadAllText(Path.Combine(dest, "factura.xml")));
        Assert.Equal("semnat", File.ReadAllText(Path.Combine(dest, "semnatura.txt")));
        // A source that does not exist must be refused with the same message as bad arguments.
        Assert.Contains("Parametri incorecti!", Ef.Start("/PDF_EXTRACT", Path.Combine(dir, "lipsa.pdf"), dest).Log);
    }

    /// <summary>
    /// Refused lists: a first argument not ending with Arg's suffix, a Firebird connection missing
    /// its password field, two token switches at once, and /E-TRANSPORT on the PostgreSQL
    /// connection.
    /// </summary>
    public static TheoryData<string[]> WrongArguments => new()
    {
        new[] { "0123456789ABCDEF0123456789ABCDEF", "/E-FACTURA" },
        new[] { Ef.Arg("FB{|#|}RO123{|#|}localhost:/tmp/x.fdb{|#|}SYSDBA"), "/E-FACTURA", "/UPLOAD", "/UID:NEW" },
        new[] { Ef.Conn(fb: false), "/E-FACTURA", "/TOKEN_NEW", "/TOKEN_REVOKE" },
        new[] { Ef.Conn(fb: false), "/E-TRANSPORT", "/UID:NEW" },
    };

    [Theory]
    [MemberData(nameof(WrongArguments))]
    public void WrongArguments_EndInParametriIncorecti(string[] args)
    {
        string log = Ef.Start(args).Log;

        Assert.Contains("[Main]: Parametri incorecti!", log);
        // No Conexiune DB line shows the arguments were refused before any connection.
        Assert.DoesNotContain("Conexiune DB", log);
    }
}
