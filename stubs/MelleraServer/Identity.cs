// Stands in for the Mellera sign-in service (an OpenID Connect server) at connect/*: a plain login form at
// connect/authorize that hands out a code (by redirect, or by a form_post page as the program's login window
// reads it), connect/token for the password, authorization_code and refresh_token grants with tokens it issued
// itself, and connect/userinfo naming the account (sub) and this server as the API address (web_url_api).
using System.Net;

namespace MelleraServer;

static class Identity
{
    public static void MapIdentity(this WebApplication app)
    {
        app.MapGet("/connect/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]))
                return Page("Sign-in error", "<p>invalid_request</p>");
            return LoginForm(q.ToDictionary(p => p.Key, p => p.Value.ToString()), q["login_hint"], null);
        });

        app.MapPost("/connect/authorize", async (Store s, HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var fields = f.Where(p => p.Key is not ("username" or "password")).ToDictionary(p => p.Key, p => p.Value.ToString());
            if (f["username"] != s.Username || f["password"] != s.Password)
                return LoginForm(fields, f["username"], "Wrong user name or password.");

            var code = Store.NewSecret();
            var redirect = fields.GetValueOrDefault("redirect_uri", "");
            s.Codes[code] = (redirect, DateTime.UtcNow.AddMinutes(5));
            var state = fields.GetValueOrDefault("state", "");
            if (fields.GetValueOrDefault("response_mode") == "form_post")
                return Page("Submit this form",
                    $"<form method=\"post\" action=\"{Enc(redirect)}\"><input type=\"hidden\" name=\"code\" value=\"{Enc(code)}\" />" +
                    $"<input type=\"hidden\" name=\"state\" value=\"{Enc(state)}\" /><noscript><button type=\"submit\">Continue</button></noscript></form>" +
                    "<script>document.forms[0].submit();</script>");
            return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/connect/token", async (Store s, HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            if (string.IsNullOrEmpty(f["client_id"]))
                return Error("invalid_client");
            switch (f["grant_type"].ToString())
            {
                case "password":
                    return f["username"] == s.Username && f["password"] == s.Password ? Results.Json(s.Issue(f["scope"])) : Error("invalid_grant");
                case "authorization_code":
                    var code = f["code"].ToString();
                    // This stub does not tie the code to the client_id that asked for it, so any
                    // client_id can redeem it; an OAuth 2.0 server must refuse a code redeemed by
                    // a client other than the one it was issued to.
                    var known = s.Codes.Remove(code, out var grant) && grant.Expires > DateTime.UtcNow && grant.RedirectUri == f["redirect_uri"];
                    return known ? Results.Json(s.Issue(null)) : Error("invalid_grant");
                case "refresh_token":
                    return s.RefreshTokens.Remove(f["refresh_token"].ToString()) ? Results.Json(s.Issue(null)) : Error("invalid_grant");
                default:
                    return Error("unsupported_grant_type");
            }
        });

        app.MapMethods("/connect/userinfo", ["GET", "POST"], (Store s, HttpContext c) =>
            s.IsSignedIn(c.Request.Headers.Authorization)
                ? Results.Json(new { sub = s.UserId, name = s.Username, locale = "en", web_url_api = Api.Base(c) })
                : throw new ApiError(401, "Unauthorized"));
    }

    static IResult Error(string error) => Results.Json(new { error }, statusCode: 400);

    static string Enc(string? text) => WebUtility.HtmlEncode(text ?? "");

    static IResult Page(string title, string body) =>
        Results.Content($"<!DOCTYPE html><html><head><title>{title}</title></head><body>{body}</body></html>", "text/html");

    static IResult LoginForm(Dictionary<string, string> fields, string? username, string? error) => Page("Sign in",
        "<form method=\"post\" action=\"authorize\">" +
        string.Concat(fields.Where(p => p.Key != "login_hint").Select(p => $"<input type=\"hidden\" name=\"{Enc(p.Key)}\" value=\"{Enc(p.Value)}\" />")) +
        (error == null ? "" : $"<p>{Enc(error)}</p>") +
        $"<p><label>User name <input name=\"username\" value=\"{Enc(username)}\" /></label></p>" +
        "<p><label>Password <input name=\"password\" type=\"password\" /></label></p>" +
        "<p><button type=\"submit\">Sign in</button></p></form>");
}
