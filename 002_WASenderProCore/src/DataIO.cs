/*
 * Imports phone numbers from free text, from CSV fields, or from the first column of the first
 * Excel worksheet. Each import collects raw strings and passes them through ImportFromRaw to
 * PhoneNormalizer, with the optional country-code prefix. The export methods resolve the output
 * path, create its directory and write a workbook. They return an ExportResult that carries either
 * success or the exception message rather than throwing.
 */
using ClosedXML.Excel;

namespace WASenderPro.Core;

public static class DataIO
{
    // ------------------ IMPORTAR ------------------

    public static ImportResult ImportFromText(string text, ImportOpts? opts = null)
    {
        // Line breaks, commas, semicolons and tabs all count as separators, so "123, 456;789"
        // yields three trimmed entries and blank pieces are dropped.
        var raw = text.Split(new[] { '\r', '\n', ',', ';', '\t' },
                             StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ImportFromRaw(raw, opts);
    }

    public static ImportResult ImportFromCsv(string path, ImportOpts? opts = null)
    {
        path = AppPaths.Resolve(path);
        var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
        var raws = new List<string>();
        foreach (var l in lines)
        {
            if (string.IsNullOrWhiteSpace(l)) continue;
            // Detecta separador: ; o ,
            var sep = l.Count(c => c == ';') > l.Count(c => c == ',') ? ';' : ',';
            // The separator is chosen per line. A line with more semicolons than commas splits on
            // ';', and a tie, including a line with neither, uses ','. Each non-blank field is
            // trimmed of whitespace and then of surrounding double quotes.
            foreach (var f in l.Split(sep))
                if (!string.IsNullOrWhiteSpace(f)) raws.Add(f.Trim().Trim('"'));
        }
        return ImportFromRaw(raws, opts);
    }

    public static ImportResult ImportFromExcel(string path, ImportOpts? opts = null)
    {
        path = AppPaths.Resolve(path);
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var raws = new List<string>();
        var used = ws.RangeUsed();
        // RangeUsed gives null for an empty sheet, so an empty list still goes through
        // normalization and produces an empty result.
        if (used is null) return ImportFromRaw(raws, opts);
        foreach (var row in used.Rows())
        {
            // Only column 1 of each used row is read, and a header cell there is passed on like
            // any other value.
            var v = row.Cell(1).GetString();
            if (!string.IsNullOrWhiteSpace(v)) raws.Add(v.Trim());
        }
        return ImportFromRaw(raws, opts);
    }

    private static ImportResult ImportFromRaw(IEnumerable<string> rawValues, ImportOpts? opts)
    {
        opts ??= new ImportOpts(null);
        var norm = PhoneNormalizer.NormalizeBulkDetailed(rawValues, opts.CountryCodePrefix);
        // The total is clean numbers plus warnings. For example, 8 clean and 2 warnings give 10
        // total and 8 valid, and the normalizer reports duplicates separately.
        return new ImportResult(
            norm.Clean.Count + norm.Warnings.Count,
            norm.Clean.Count,
            norm.DuplicateCount,
            norm.Clean,
            norm.Warnings);
    }

    // ------------------ EXPORTAR ------------------

    public static ExportResult ExportContacts(IReadOnlyList<Contact> contacts, string outputPath)
    {
        try
        {
            outputPath = AppPaths.Resolve(outputPath);
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(SR.Get("Export_SheetContacts"));
            ws.Cell(1, 1).Value = SR.Get("Export_Number");
            ws.Cell(1, 2).Value = SR.Get("Export_WaName");
            ws.Cell(1, 3).Value = SR.Get("Export_WaStatus");
            ws.Row(1).Style.Font.Bold = true;

            // Data starts in row 2, below the bold header, and a missing name becomes an empty
            // cell.
            int r = 2;
            foreach (var c in contacts)
            {
                ws.Cell(r, 1).Value = c.Number;
                ws.Cell(r, 2).Value = c.Name ?? "";
                ws.Cell(r, 3).Value = c.StatusText;
                r++;
            }
            wb.SaveAs(outputPath);
            return new ExportResult(true, outputPath, contacts.Count, null);
        }
        catch (Exception ex)
        {
            return new ExportResult(false, AppPaths.Resolve(outputPath), 0, ex.Message);
        }
    }

    public static ExportResult ExportResults(SendResult result, string outputPath, string? templatePath = null)
    {
        try
        {
            outputPath = AppPaths.Resolve(outputPath);
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            XLWorkbook wb;
            IXLWorksheet ws;
            var templateFull = templatePath is null ? null : AppPaths.Resolve(templatePath);
            // A template is used only when a path is given and the file exists. Otherwise a new
            // sheet with six bold header columns is built, without any error.
            if (templateFull is not null && File.Exists(templateFull))
            {
                wb = new XLWorkbook(templateFull);
                ws = wb.Worksheets.First();
            }
            else
            {
                wb = new XLWorkbook();
                ws = wb.AddWorksheet(SR.Get("Export_SheetName"));
                ws.Cell(1, 1).Value = SR.Get("Export_Number");
                ws.Cell(1, 2).Value = SR.Get("Export_WaName");
                ws.Cell(1, 3).Value = SR.Get("Export_WaStatus");
                ws.Cell(1, 4).Value = SR.Get("Export_MsgStatus");
                ws.Cell(1, 5).Value = SR.Get("Export_Timestamp");
                ws.Cell(1, 6).Value = SR.Get("Export_Error");
                ws.Row(1).Style.Font.Bold = true;
            }

            // Rows are appended after the last used row. So a template with a header and 3 filled
            // rows gets outcomes from row 5, while the fresh sheet starts at row 2.
            int r = (ws.LastRowUsed()?.RowNumber() ?? 0) + 1;
            foreach (var o in result.Outcomes)
            {
                ws.Cell(r, 1).Value = o.Message.To.Number;
                ws.Cell(r, 2).Value = o.Message.To.Name ?? "";
                ws.Cell(r, 3).Value = o.Message.To.StatusText;
                ws.Cell(r, 4).Value = o.Status.ToString();
                // An outcome without a timestamp gets an empty cell.
                ws.Cell(r, 5).Value = o.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                ws.Cell(r, 6).Value = o.Error ?? "";
                r++;
            }
            // The workbook is disposed once it has been saved.
            using (wb) wb.SaveAs(outputPath);
            return new ExportResult(true, outputPath, result.Outcomes.Count, null);
        }
        catch (Exception ex)
        {
            return new ExportResult(false, outputPath, 0, ex.Message);
        }
    }
}
