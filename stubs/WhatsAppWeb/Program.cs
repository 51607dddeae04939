// Stand-in for WhatsApp Web, which can't be had here: a small HTTPS server on loopback (with a
// self-signed certificate made at start) whose page holds just the elements that the engine's
// selectors look for. Chromium reaches it through --host-resolver-rules (see start.sh).
//   usage: WhatsAppWeb PORT NUMBERS_FILE RECORD_FILE
// NUMBERS_FILE says who is on WhatsApp, one "number[,name]" a line. Logged out, the page shows
// the QR canvas; a click on it stands in for the phone's scan and opens a session (a cookie).
// Each message sent and each group created is appended to RECORD_FILE as a JSON line.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using static System.Net.WebUtility;

var port = int.Parse(args[0]);
var recordFile = args[2];
var onWhatsApp = new Dictionary<string, string?>();
foreach (var line in File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0))
{
    var parts = line.Split(',', 2, StringSplitOptions.TrimEntries);
    onWhatsApp[Digits(parts[0])] = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
}
var sessions = new HashSet<string>();
var recordLock = new object();
var recordJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(SelfSignedCertificate())));
var app = builder.Build();

// A chat's title: the contact's name, else its number.
string Title(string digits) => HtmlEncode(onWhatsApp[digits] ?? "+" + digits);

bool LoggedIn(HttpRequest req)
{
    lock (sessions) return req.Cookies.TryGetValue("wa_session", out var s) && sessions.Contains(s);
}

void Record(object entry)
{
    lock (recordLock) File.AppendAllText(recordFile, JsonSerializer.Serialize(entry, recordJson) + "\n");
}

IResult Page(HttpRequest req, string? phone)
{
    string body;
    if (!LoggedIn(req))
        body = """<div data-ref="stand-in"><canvas aria-label="Scan me!" width="264" height="264"></canvas></div>""";
    else
    {
        var chats = string.Concat(onWhatsApp.Keys.Select(d => $"<div>{Title(d)}</div>"));
        var main = "";
        if (phone is not null)
        {
            var digits = Digits(phone);
            // Unlike WhatsApp Web, which asks its servers, this stub decides only from
            // NUMBERS_FILE: a listed number opens its chat, and any other, even a well-formed one,
            // gets the invalid-number dialog.
            main = onWhatsApp.ContainsKey(digits)
                ? $"""
                  <div id="chat" data-phone="+{digits}">
                    <header><span title="{Title(digits)}">{Title(digits)}</span></header>
                    <footer><div title="Attach">Attach</div><div contenteditable="true" data-tab="10"></div><span data-icon="send">Send</span></footer>
                  </div>
                  """
                : $"""<div role="dialog">Phone number shared via url is invalid: {HtmlEncode(phone)}<button>OK</button></div>""";
        }
        body = $"""<div id="side"><div title="New chat">New chat</div><div id="pane-side">{chats}</div></div><div id="main">{main}</div>""";
    }
    return Results.Content($"<!doctype html><html><head><meta charset=\"utf-8\"><title>WhatsApp</title></head><body><div id=\"app\">{body}</div><script>{Script}</script></body></html>", "text/html");
}

app.MapGet("/", (HttpRequest req) => Page(req, null));
app.MapGet("/send", (HttpRequest req, string? phone) => Page(req, phone ?? ""));
// The New group member search: whoever is on WhatsApp and whose number holds the digits typed.
app.MapGet("/contacts", (HttpRequest req, string? q) =>
{
    var typed = Digits(q ?? "");
    if (!LoggedIn(req) || typed.Length == 0) return Results.Content("", "text/html");
    // Unlike WhatsApp Web's member search, which also matches names, this one matches only typed
    // digits against listed numbers; a query with no digits, or a logged-out request, gets an
    // empty result.
    return Results.Content(string.Concat(onWhatsApp.Keys.Where(d => d.Contains(typed)).Select(d =>
        $"""<div role="listitem" data-phone="+{d}"><span title="{Title(d)}">{Title(d)}</span></div>""")), "text/html");
});
app.MapPost("/scan", (HttpResponse res) =>
{
    var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    lock (sessions) sessions.Add(session);
    res.Cookies.Append("wa_session", session, new CookieOptions { Secure = true, Path = "/", MaxAge = TimeSpan.FromDays(30) });
    return Results.Ok();
});
app.MapPost("/messages", async (HttpRequest req) =>
{
    if (!LoggedIn(req)) return Results.Unauthorized();
    var form = await req.ReadFormAsync();
    // Unlike WhatsApp Web, nothing is delivered: only the number, text and attachment file names
    // are written, not the files' contents, and the reply is a bare 200.
    Record(new { kind = "message", number = form["number"].ToString(), text = form["text"].ToString(), attachments = form.Files.Select(f => f.FileName).ToArray() });
    return Results.Ok();
});
app.MapPost("/groups", async (HttpRequest req) =>
{
    if (!LoggedIn(req)) return Results.Unauthorized();
    var group = await req.ReadFromJsonAsync<JsonElement>();
    Record(new { kind = "group", name = group.GetProperty("name").GetString(), members = group.GetProperty("members").EnumerateArray().Select(m => m.GetString()).ToArray() });
    return Results.Ok();
});
app.Run();

static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

static X509Certificate2 SelfSignedCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=web.whatsapp.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("web.whatsapp.com");
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

partial class Program
{
    // The page's behaviour: the scan, the chat's attach and send, the dialog's button and the
    // New chat → New group → name → member search → Create group walk.
    const string Script = """
        const $ = s => document.querySelector(s);
        const on = (sel, f) => document.addEventListener('click', e => { if (e.target.closest(sel)) f(e); });
        on('canvas', () => fetch('/scan', { method: 'POST' }).then(() => location.reload()));
        on('div[role=dialog] button', e => e.target.closest('div[role=dialog]').remove());
        on('div[title=Attach]', () => {
            if (!$('#chat input[type=file]')) $('#chat footer').insertAdjacentHTML('beforeend', '<input type="file" multiple>');
        });
        on('span[data-icon=send]', () => {
            const form = new FormData(), box = $('#chat div[contenteditable]'), input = $('#chat input[type=file]');
            form.append('number', $('#chat').dataset.phone);
            form.append('text', box.innerText);
            for (const f of input ? input.files : []) form.append('files', f, f.name);
            fetch('/messages', { method: 'POST', body: form });
            box.textContent = '';
            if (input) input.remove();
        });
        on('div[title="New chat"]', () => { $('#main').innerHTML = '<div title="New group">New group</div>'; });
        on('div[title="New group"]', () => {
            $('#main').innerHTML = '<div id="group"><div contenteditable="true" data-tab="3"></div><ul></ul>' +
                '<input placeholder="Search name or number"><div id="results"></div><div title="Create group">Create group</div></div>';
            const search = $('#group input');
            search.addEventListener('input', () => fetch('/contacts?q=' + encodeURIComponent(search.value))
                .then(r => r.text()).then(html => { $('#results').innerHTML = html; }));
        });
        on('#results div[role=listitem]', e => {
            const li = document.createElement('li');
            li.textContent = e.target.closest('div[role=listitem]').dataset.phone;
            $('#group ul').append(li);
            $('#group input').value = '';
            $('#results').innerHTML = '';
        });
        on('div[title="Create group"]', () => {
            const members = [...document.querySelectorAll('#group li')].map(li => li.textContent);
            fetch('/groups', { method: 'POST', headers: { 'Content-Type': 'application/json' },
                               body: JSON.stringify({ name: $('#group div[data-tab="3"]').innerText.trim(), members }) })
                .then(() => { $('#main').innerHTML = ''; });
        });
        """;
}
