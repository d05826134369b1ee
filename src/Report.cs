/*
 * Builds a one-page HTML system report and saves it to the desktop. It gathers hardware data and
 * health checks from Sys, works out a score, inlines the logo, then adds a hardware table, a check
 * table coloured by status, and up to 15 FPS history rows. The file is written as UTF-8,
 * optionally opened through the shell, and its path is returned as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace DortaNex;

/// <summary>Tek sayfa HTML sistem raporu — donanım, tüm sağlık kartları, ölçüm geçmişi.</summary>
internal static class Report
{
    /// <summary>
    /// HTML-encodes the string form of any value, with null giving an empty string; every system
    /// and measurement value passes through it.
    /// </summary>
    private static string E(object? o) => WebUtility.HtmlEncode(o?.ToString() ?? "");

    public static JsonNode Export(bool open = true)
    {
        var s = Sys.Get(true);
        var checks = Sys.Scan(false);
        int score = Sys.Score(checks);
        byte[]? logo = Bridge.Res("assets/brand/logo_320.png");
        // The logo is inlined as a data URI so the saved file stands alone; without the resource
        // the img tag is left out.
        string logoUri = logo == null ? "" : "data:image/png;base64," + Convert.ToBase64String(logo);

        var b = new StringBuilder();
        b.Append("<!doctype html><html lang=tr><meta charset=utf-8><title>FPS GARAJI Sistem Raporu</title>" +
            "<style>body{background:#0b0d12;color:#e9ecf3;font:14px 'Segoe UI',sans-serif;max-width:900px;margin:30px auto;padding:0 20px}" +
            "h1{margin:0;font-size:26px}h2{margin-top:30px;font-size:18px;border-bottom:1px solid #262c3b;padding-bottom:6px}" +
            ".top{display:flex;gap:20px;align-items:center}.score{font-size:54px;font-weight:800;margin-left:auto}" +
            "table{width:100%;border-collapse:collapse}td{padding:8px;border-bottom:1px solid #262c3b;vertical-align:top}" +
            ".m{color:#8d96ab}.p{font-weight:700}</style>");
        // Score colour bands: 80 and above green, 55 to 79 yellow, below 55 red; a score of 62
        // shows yellow.
        b.Append($"<div class=top>{(logoUri != "" ? "<img src='" + logoUri + "' width=96 height=96>" : "")}" +
            $"<div><h1>FPS GARAJI Sistem Raporu</h1><div class=m>{DateTime.Now:dd.MM.yyyy HH:mm} · {E(Environment.MachineName)}</div></div>" +
            $"<div class=score style='color:{(score >= 80 ? "#35d07f" : score >= 55 ? "#ffc233" : "#ff5468")}'>{score}</div></div>");

        // Both maps are indexed by c.status below; a status other than ok, warn, bad or info
        // throws and aborts the export.
        var colors = new Dictionary<string, string> { ["ok"] = "#35d07f", ["warn"] = "#ffc233", ["bad"] = "#ff5468", ["info"] = "#5aa7ff" };
        var labels = new Dictionary<string, string> { ["ok"] = "İyi", ["warn"] = "Dikkat", ["bad"] = "Sorun", ["info"] = "Bilgi" };

        b.Append("<h2>Donanım</h2><table>");
        foreach (var (k, v) in new[] { ("İşlemci", s.Cpu), ("Ekran kartı", s.Gpu), ("RAM", $"{s.RamGB} GB {s.Ddr} · {s.RamSpeedConfigured} MT/s (maks {s.RamSpeedRated}) · {s.RamModules} modül"),
            ("Anakart", $"{s.BoardVendor} {s.Board} · BIOS {s.BiosVersion}"), ("Monitör", $"{s.Resolution} @ {s.RefreshNow} Hz (maks {s.RefreshMax} Hz)"), ("Disk", s.SystemDisk), ("Windows", $"{s.Os} (build {s.Build})") })
            b.Append($"<tr><td class=m width=160>{E(k)}</td><td>{E(v)}</td></tr>");
        b.Append("</table>");

        b.Append("<h2>Kontroller ve öneriler</h2><table>");
        foreach (var c in checks)
            b.Append($"<tr><td width=90 class=p style='color:{colors[c.status]}'>{labels[c.status]}</td><td><b>{E(c.title)}</b><div class=m>{E(c.detail)}</div>{(c.advice != null ? "<div style='margin-top:4px'>Öneri: " + E(c.advice) + "</div>" : "")}</td></tr>");
        b.Append("</table>");

        if (FpsMeter.History() is JsonArray hist && hist.Count > 0)
        {
            b.Append("<h2>FPS ölçümleri</h2><table><tr class=m><td>Tarih</td><td>Oyun</td><td>Ort. FPS</td><td>%1 düşük</td><td>Durum</td></tr>");
            // Reverse then Take(15) shows the last 15 array entries, last one first; a missing or
            // false optimized flag reads as before optimization, and the T in the date becomes a
            // space.
            foreach (var it in hist.Reverse().Take(15))
                b.Append($"<tr><td>{E(it!["date"]?.ToString().Replace("T", " "))}</td><td>{E(it["name"])}</td><td class=p>{E(it["avg"])}</td><td>{E(it["low1"])}</td><td class=m>{(it["optimized"]?.GetValue<bool>() == true ? "Optimizasyon sonrası" : "Optimizasyon öncesi")}</td></tr>");
            b.Append("</table>");
        }

        b.Append("<p class=m style='margin-top:30px'>FPS GARAJI Optimizer ile oluşturuldu.</p></html>");
        // The name has minute precision, so two exports within the same minute overwrite one file.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        $"FPS_GARAJI_Rapor_{DateTime.Now:yyyyMMdd_HHmm}.html");
        // UTF-8 without a byte-order mark, matching the charset meta tag.
        File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
        // With open false the file is only written; otherwise shell execute hands it to the
        // default HTML viewer.
        if (open) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return new JsonObject { ["path"] = path };
    }
}
