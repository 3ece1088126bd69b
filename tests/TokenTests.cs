/*
 * Checks the token switches by running eFactura.exe and reading efactura_token, ordered by tip so
 * eFactura comes before eTransport. The PostgreSQL test chains new, replace, refresh and revoke,
 * and after each step asks the service through Ef.StubStatus whether a stored access token is
 * still accepted.
 */
using Xunit;

namespace eFactura.Tests;

public class TokenTests
{
    /// <summary>
    /// A list request the service answers with 200 for an accepted token and 401 otherwise.
    /// </summary>
    const string Lista = "prod/FCTEL/rest/listaMesajeFactura?zile=1&cif=RO1";

    static List<object[]> Tokens(bool fb) => Ef.Rows(fb, "select tip, access_token, refresh_token from efactura_token order by tip");

    [Fact]
    public async Task PostgreSQL_NewRefreshRevoke_KeepTheTokensTheStandInAccepts()
    {
        // Starting with no token rows makes the counts and comparisons below exact.
        Ef.Exec(false, "delete from efactura_token");

        Ef.Start(Ef.Conn(false), "/ALL", "/TOKEN_NEW", "/SILENT");
        var first = Tokens(false);
        Assert.Equal(new[] { "eFactura", "eTransport" }, first.Select(t => (string)t[0]));
        Assert.Equal(200, await Ef.StubStatus(Lista, (string)first[0][1]));

        // a second /TOKEN_NEW replaces the token and revokes the one it replaces
        Ef.Start(Ef.Conn(false), "/E-FACTURA", "/TOKEN_NEW", "/SILENT");
        var second = Tokens(false);
        Assert.NotEqual(first[0][1], second[0][1]);
        // Only eFactura was renewed, so the eTransport row keeps its access token.
        Assert.Equal(first[1][1], second[1][1]);
        Assert.Equal(401, await Ef.StubStatus(Lista, (string)first[0][1]));

        Ef.Start(Ef.Conn(false), "/ALL", "/TOKEN_REFRESH", "/SILENT");
        var refreshed = Tokens(false);
        Assert.Equal(2, refreshed.Count);
        // /TOKEN_REFRESH with /ALL replaces the refresh token of both rows.
        Assert.NotEqual(second[0][2], refreshed[0][2]);
        Assert.NotEqual(second[1][2], refreshed[1][2]);
        Assert.Equal(200, await Ef.StubStatus(Lista, (string)refreshed[1][1]));

        Ef.Start(Ef.Conn(false), "/ALL", "/TOKEN_REVOKE", "/SILENT");
        Assert.Empty(Tokens(false));
        // Revoking empties the table and the old access token is refused.
        Assert.Equal(401, await Ef.StubStatus(Lista, (string)refreshed[0][1]));
    }

    [Fact]
    public void Firebird_ETransportNew_StoresItsToken()
    {
        Ef.Exec(true, "delete from efactura_token");

        string log = Ef.Start(Ef.Conn(true), "/E-TRANSPORT", "/TOKEN_NEW", "/SILENT").Log;

        Assert.Contains("[Token_New] [eTransport]: OK", log);
        var token = Assert.Single(Tokens(true));
        Assert.Equal("eTransport", token[0]);
        Assert.Equal(48, ((string)token[1]).Length);
    }

    [Fact]
    public void RefusedSignIn_IsLoggedAndStoresNothing()
    {
        Ef.Exec(false, "delete from efactura_token");

        // A wrong client_secret for this run makes sign-in fail with 400; afterwards the column is
        // set back to the fixed test value.
        string log = Ef.StartWhile(false, "update efactura_setari set client_secret = 'gresit'", "update efactura_setari set client_secret = 'secret-test'",
                                   Ef.Conn(false), "/E-FACTURA", "/TOKEN_NEW", "/SILENT").Log;

        Assert.Contains("[Token_New] [eFactura]: ERROR (HttpStatusCode=400) invalid_client", log);
        // The certificate step logs the same 400 error as the Token_New line, and no token row is
        // stored.
        Assert.Contains("TOKEN_NEW - CERTIFICAT (E-FACTURA)] ERROR (HttpStatusCode=400)", log);
        Assert.Empty(Tokens(false));
    }
}
