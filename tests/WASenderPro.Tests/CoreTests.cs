/*
 * Unit tests for the core library: importing numbers from text, CSV and Excel, the normalizer's
 * rules, Excel export with and without a template, the send filter, the history and config stores,
 * and the pause gate. xUnit builds a new instance per test, so the constructor wipes the data
 * folder each time and every JSON store starts from a missing file. Each test writes its input
 * files under the tests subfolder and reads back what the code produced.
 */
using ClosedXML.Excel;
using WASenderPro.Core;
using Xunit;

namespace WASenderPro.Tests;

public class CoreTests
{
    private static readonly string Dir = Path.Combine(AppPaths.DataFolder, "tests");

    public CoreTests()
    {
        if (Directory.Exists(AppPaths.DataFolder)) Directory.Delete(AppPaths.DataFolder, true);
        Directory.CreateDirectory(Dir);
    }

    [Fact]
    public void Import_FromPastedText_CleansCountsDuplicatesAndWarns()
    {
        // Expected trace: the "Ana" fragment is not all digits and gives the one warning;
        // 0034600112233 loses its 00 and equals 34600112233 from the first number, so it is the
        // duplicate; 600 445 566 takes the 34 prefix and becomes +34600445566.
        var r = DataIO.ImportFromText("Ana, +34 600-11.22 33\n0034600112233\n600 445 566", new ImportOpts("+34"));
        Assert.Equal(new[] { "+34600112233", "+34600445566" }, r.CleanNumbers.Select(c => c.Number));
        Assert.Equal(1, r.DuplicateCount);
        Assert.Equal(2, r.CleanCount);
        Assert.Equal(3, r.TotalRead);
        Assert.Contains("Ana", Assert.Single(r.Warnings));
    }

    [Fact]
    public void Import_FromCsvWithEitherSeparator()
    {
        var path = Path.Combine(Dir, "in.csv");
        // The first cell is quoted and split by ';', the second line is empty and the third splits
        // on ','; the single expected warning comes from the non-number cell Bob.
        File.WriteAllLines(path, new[] { "\"+441234567890\";Bob", "", "+33612345678,+33612345679" });
        var r = DataIO.ImportFromCsv(path);
        Assert.Equal(new[] { "+441234567890", "+33612345678", "+33612345679" }, r.CleanNumbers.Select(c => c.Number));
        Assert.Single(r.Warnings);
    }

    [Fact]
    public void Import_FromExcel_ReadsFirstColumnOfFirstSheet()
    {
        var path = Path.Combine(Dir, "in.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("A");
            ws.Cell(1, 1).Value = "+491701234567";
            ws.Cell(2, 1).Value = "+491701234568";
            // B2 and sheet B hold valid numbers too, so the expectation proves only column A of
            // the first sheet is read.
            ws.Cell(2, 2).Value = "+491709999999";
            wb.AddWorksheet("B").Cell(1, 1).Value = "+491708888888";
            wb.SaveAs(path);
        }
        var r = DataIO.ImportFromExcel(path);
        Assert.Equal(new[] { "+491701234567", "+491701234568" }, r.CleanNumbers.Select(c => c.Number));
    }

    [Theory]
    [InlineData("(06) 12-34.56.78", "+31", "+31612345678")]
    [InlineData("0031612345678", null, "+31612345678")]
    [InlineData("31612345678", null, "+31612345678")]
    [InlineData("+31 6 1234 5678", "34", "+31612345678")]
    [InlineData("1234567", null, null)]
    [InlineData("+12a4567890", null, null)]
    public void Normalizer_Rules(string raw, string? prefix, string? expected)
    {
        // Traced through PhoneNormalizer: "(06) 12-34.56.78" strips to 0612345678, drops its 0 and
        // takes 31, giving +31612345678; "0031…" loses its 00; "31612345678" with no prefix is
        // kept as international; "+31 6 1234 5678" keeps its own code and ignores 34; "1234567"
        // has 7 digits and fails the length check; "+12a4567890" fails as not a number.
        var (contacts, warnings) = PhoneNormalizer.NormalizeBulk(new[] { raw }, prefix);
        Assert.Equal(expected, contacts.SingleOrDefault()?.Number);
        Assert.Equal(expected is null ? 1 : 0, warnings.Count);
    }

    [Fact]
    public void ExportContacts_WritesHeaderAndRows()
    {
        var path = Path.Combine(Dir, "contacts.xlsx");
        var r = DataIO.ExportContacts(new[] { new Contact("+34600112233", "Ana", ContactVerifyStatus.OnWhatsApp) }, path);
        Assert.True(r.Success, r.Error);
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        Assert.Equal("Number", ws.Cell(1, 1).GetString());
        Assert.Equal(new[] { "+34600112233", "Ana", "On WhatsApp" }, new[] { 1, 2, 3 }.Select(c => ws.Cell(2, c).GetString()));
    }

    [Fact]
    public void ExportResults_AppendsAfterTheTemplatesRows()
    {
        var template = Path.Combine(Dir, "template.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Mine");
            ws.Cell(1, 1).Value = "Tel";
            ws.Cell(2, 1).Value = "kept";
            wb.SaveAs(template);
        }
        var result = new SendResult(new[]
        {
            new SendOutcome(new Message(new Contact("+34600112233"), "hi"), MessageStatus.Sent, null, new DateTime(2026, 1, 2, 3, 4, 5)),
            new SendOutcome(new Message(new Contact("+34600445566"), "hi"), MessageStatus.Failed, "boom"),
        });
        var path = Path.Combine(Dir, "out.xlsx");

        // The template's sheet is reused and its two rows kept, so the two outcomes land in rows 3
        // and 4; columns are number (1), status (4), time as yyyy-MM-dd HH:mm:ss (5) and error
        // (6).
        Assert.Equal(2, DataIO.ExportResults(result, path, template).RowsWritten);
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet("Mine");
            Assert.Equal("kept", ws.Cell(2, 1).GetString());
            Assert.Equal(new[] { "+34600112233", "Sent", "2026-01-02 03:04:05" }, new[] { 1, 4, 5 }.Select(c => ws.Cell(3, c).GetString()));
            Assert.Equal(new[] { "Failed", "boom" }, new[] { 4, 6 }.Select(c => ws.Cell(4, c).GetString()));
        }
        // With a template path that does not exist the export still succeeds, writing a new sheet
        // named Results with Message status as the column 4 header.
        Assert.True(DataIO.ExportResults(result, path, Path.Combine(Dir, "missing.xlsx")).Success);
        using (var wb = new XLWorkbook(path))
            Assert.Equal("Message status", wb.Worksheet("Results").Cell(1, 4).GetString());
    }

    [Fact]
    public void ContactFilter_SkipsOptedOutFirst_AndUnverifiedOnlyWhenAsked()
    {
        var store = new OptOutStore();
        store.Save(new List<string> { "+34600000001" });
        var contacts = new[]
        {
            new Contact("+34600000001", null, ContactVerifyStatus.NotOnWhatsApp),
            new Contact("+34600000002", null, ContactVerifyStatus.NotOnWhatsApp),
            new Contact("+34600000003"),
        };
        // Contact 1 is both opted out and not on WhatsApp but is expected only under
        // SkippedOptedOut, so opt-out is checked first; unverified contact 3 is still sent.
        // Without the strict flag only the opted-out one drops, and with no store none does.
        var strict = ContactFilter.Apply(contacts, true, new OptOutStore());
        Assert.Equal(new[] { contacts[2] }, strict.ToSend);
        Assert.Equal(new[] { contacts[1] }, strict.SkippedNotOnWhatsApp);
        Assert.Equal(new[] { contacts[0] }, strict.SkippedOptedOut);
        Assert.Equal(2, ContactFilter.Apply(contacts, false, store).ToSend.Count);
        Assert.Equal(3, ContactFilter.Apply(contacts, false, null).ToSend.Count);
    }

    [Fact]
    public void History_TrimsTo500NewestFirst_AndClears()
    {
        var history = new HistoryStore();
        var start = new DateTime(2026, 1, 1);
        var file = new HistoryFile();
        file.AddRange(Enumerable.Range(0, 500).Select(i => new BatchRecord(start.AddMinutes(i), 1, 1, 0, 0, 0)));
        history.Save(file);
        // An entry older than all 500 saved ones is appended and expected to vanish, and the
        // newest ("last") to head Recent: trimming keeps the 500 newest and Recent lists 50,
        // newest first.
        history.Append(new BatchRecord(start.AddMinutes(-1), 9, 0, 9, 0, 0));
        history.Append(new BatchRecord(start.AddDays(1), 2, 2, 0, 0, 0, "last"));

        Assert.Equal(500, history.Load().Count);
        var recent = history.Recent();
        Assert.Equal(50, recent.Count);
        Assert.Equal("last", recent[0].Note);
        Assert.DoesNotContain(history.Load(), b => b.Total == 9);

        history.Clear();
        Assert.Empty(history.Recent());
        // A file that is not valid JSON is expected to read as empty history rather than throw.
        File.WriteAllText(Path.Combine(AppPaths.DataFolder, "history.json"), "{broken");
        Assert.Empty(history.Recent());
    }

    [Fact]
    public void Config_SavesAndLoads_AndCountsSendsPerDay()
    {
        var config = new AppConfig { DefaultCountryCode = "+34", SendsToday = 240, SendsDate = "2000-01-01" };
        // SendsDate lies in the past, so counting 5 starts a new day at 5 instead of reaching 245;
        // the next 2 make 7, and the saved date becomes today.
        config.CountSends(5);
        Assert.Equal(5, config.SendsToday);
        config.CountSends(2);
        config.Save();

        var loaded = AppConfig.Load();
        Assert.Equal(("+34", 7, DateTime.Now.ToString("yyyy-MM-dd")), (loaded.DefaultCountryCode, loaded.SendsToday, loaded.SendsDate));
        File.WriteAllText(AppPaths.ConfigFile, "null");
        Assert.Equal(5, AppConfig.Load().DefaultDelaySeconds);
    }

    [Fact]
    public async Task PauseGate_HoldsUntilResumeOrCancel()
    {
        var gate = new PauseGate();
        await gate.WaitIfPausedAsync(CancellationToken.None);
        gate.Pause();
        var wait = gate.WaitIfPausedAsync(CancellationToken.None);
        await Task.Delay(50);
        Assert.False(wait.IsCompleted);
        gate.Resume();
        await wait;

        gate.Pause();
        using var cts = new CancellationTokenSource(50);
        // Cancelling ends only this wait: the gate keeps its pending TaskCompletionSource and
        // stays paused until Resume.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gate.WaitIfPausedAsync(cts.Token));
        Assert.True(gate.IsPaused);
    }
}
