/*
 * Helpers shared by all test classes. Start runs eFactura.exe under mono in a new temporary folder
 * and returns that folder, whose eFactura.log the tests read. Exec and Rows open a new unpooled
 * connection to Firebird or PostgreSQL for each statement. Conn joins the connection fields with
 * {|#|} and wraps them through Arg. Parallel test runs are off for the assembly, as every test
 * uses the same two databases, token rows and settings.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eFactura.Tests;

/// <summary>One run of eFactura.exe in its own working folder.</summary>
public sealed record Run(string Dir)
{
    /// <summary>
    /// A run that wrote no log reads as an empty string instead of throwing.
    /// </summary>
    public string Log => File.Exists(Path.Combine(Dir, "eFactura.log")) ? File.ReadAllText(Path.Combine(Dir, "eFactura.log")) : "";
}

/// <summary>
/// Starts eFactura.exe with mono as the ERP does (encoded argument and switches, in a fresh working folder) and reads the
/// two databases that tests/run.sh creates; the settings row of both points at the ANAF stand-in.
/// </summary>
public static class Ef
{
    public const string Cui = "RO123";
    /// <summary>
    /// Base address that StubStatus calls directly; read once from the environment.
    /// </summary>
    public static readonly string Stub = Environment.GetEnvironmentVariable("EFACTURA_STUB")!;
    static readonly string Exe = Environment.GetEnvironmentVariable("EFACTURA_EXE")!;
    static readonly string FbDb = Environment.GetEnvironmentVariable("EFACTURA_FB_DB")!;
    static readonly string FbPassword = Environment.GetEnvironmentVariable("EFACTURA_FB_PASSWORD")!;

    /// <summary>
    /// Base64 of the UTF-8 text between a fixed 16-character prefix and suffix; Arg("A") gives the
    /// prefix, QQ==, then the suffix.
    /// </summary>
    public static string Arg(string text) => "0123456789ABCDEF" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "FEDCBA9876543210";

    /// <summary>
    /// The Firebird form has kind, CUI, host:path, user and password; the PostgreSQL form has kind,
    /// CUI, host, database, port, user and password.
    /// </summary>
    public static string Conn(bool fb, string cui = Cui) => Arg(fb
        ? "FB{|#|}" + cui + "{|#|}localhost:" + FbDb + "{|#|}SYSDBA{|#|}" + FbPassword
        : "PG{|#|}" + cui + "{|#|}localhost{|#|}efactura{|#|}5432{|#|}efactura{|#|}efactura");

    public static Run Start(params string[] args)
    {
        // A new temporary folder per run keeps each run's log and output files apart.
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Directory.CreateTempSubdirectory("efactura-").FullName, RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Exe);
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // Both pipes are drained in the background so a full output buffer cannot block the
        // program before it exits.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        // Waits up to 180 s and fails the test if the program is still running then.
        Assert.True(process.WaitForExit(180_000), "eFactura.exe did not end");
        return new Run(psi.WorkingDirectory);
    }

    /// <summary>Starts the program while the database holds the change, which undo takes back afterwards.</summary>
    public static Run StartWhile(bool fb, string change, string undo, params string[] args)
    {
        Exec(fb, change);
        try
        {
            return Start(args);
        }
        finally
        {
            // Undo runs in finally, so the database is restored even when Start's assertion fails.
            Exec(fb, undo);
        }
    }

    /// <summary>
    /// Eight digits after RO, from 10000000 to 99999998, as Next's upper bound is exclusive.
    /// </summary>
    public static string NewCui() => "RO" + Random.Shared.Next(10_000_000, 99_999_999);

    /// <summary>A fresh token of each service the database serves, as /TOKEN_NEW stores it.</summary>
    public static void NewTokens(bool fb) => Assert.Contains("[Token_New] [eFactura]: OK", Start(Conn(fb), "/ALL", "/TOKEN_NEW", "/SILENT").Log);

    static DbConnection Open(bool fb)
    {
        // Pooling is off, so disposing the connection ends its server session instead of keeping
        // it open while the program runs.
        DbConnection conn = fb
            ? new FbConnection("database=localhost:" + FbDb + ";user=SYSDBA;password=" + FbPassword + ";Pooling=false")
            : new NpgsqlConnection("Host=localhost;Database=efactura;Username=efactura;Password=efactura;Pooling=false");
        conn.Open();
        return conn;
    }

    static DbCommand Command(DbConnection conn, string sql, object[] values)
    {
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = "@p" + i;
            param.Value = values[i];
            cmd.Parameters.Add(param);
        }
        return cmd;
    }

    public static void Exec(bool fb, string sql, params object[] values)
    {
        using DbConnection conn = Open(fb);
        Command(conn, sql, values).ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every row into an object array in column order; SQL nulls come back as DBNull.Value.
    /// </summary>
    public static List<object[]> Rows(bool fb, string sql, params object[] values)
    {
        using DbConnection conn = Open(fb);
        var rows = new List<object[]>();
        using DbDataReader reader = Command(conn, sql, values).ExecuteReader();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Returns the status the service gives for a GET of path with the token as Bearer, used to
    /// tell whether a token is still accepted.
    /// </summary>
    public static async Task<int> StubStatus(string path, string accessToken)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", accessToken);
        return (int)(await http.GetAsync(Stub + path)).StatusCode;
    }

    /// <summary>
    /// A minimal UBL invoice with an ID and an issue date, used as valid upload and validation
    /// content.
    /// </summary>
    public const string Invoice = """<Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"><cbc:ID>F-1</cbc:ID><cbc:IssueDate>2026-12-14</cbc:IssueDate></Invoice>""";
}
