/*
 * Captures the primary screen after a delay, saves it as a PNG and runs the built-in Windows OCR
 * on it, then manages the saved images and their JSON mark files. Start launches one background
 * worker at a time, and it fills the shared `cur` job while Status polls that job and reports its
 * progress. The worker first grabs raw BGRA pixels through GDI, rejects near-black frames, encodes
 * them with a hand-written PNG writer and then runs OCR on the same pixels. Images are addressed
 * by ids of the form "user:file" or "shared:file", which PathOf turns into a path inside one of
 * the two folders.
 */
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace DortaNex;

// Oyun ayar ekranı görüntüsü + OCR etiketi.
// Yakalama: ekran GDI ile alınır; oyun exclusive tam ekran moddaysa
// siyah görüntü çıkar — bunu bilerek kontrol edip uyarıyoruz.
// OCR: Windows'un yerleşik motoruyla (ağsız).
internal static class Capture
{
    /// <summary>
    /// Per-user capture folder. Ids with the "user:" prefix resolve here, and every new capture is
    /// written here.
    /// </summary>
    public static string Dir => Path.Combine(Tweaks.Dir, "oyun_gorselleri");
    /// <summary>
    /// Folder shipped next to the executable. Ids with the "shared:" prefix resolve here, and Share
    /// copies into it.
    /// </summary>
    static string SharedDir => Path.Combine(AppContext.BaseDirectory, "gorseller", "oyun");

    /// <summary>
    /// State of one capture. The worker thread writes it and Status reads it; Done is set last, in
    /// a finally block, so the other fields are complete once it is true.
    /// </summary>
    class Job
    {
        public string Game; public string File; public string Error;
        public DateTime Start = DateTime.Now; public int Delay;
        public bool Done; public JsonArray Lines; public int W, H;
    }

    /// <summary>
    /// Holds only the latest job. A finished job stays here, and Status keeps reporting it until
    /// Start replaces it.
    /// </summary>
    static Job cur;

    // ---- Yakalama ----
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern nint GetDC(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int ReleaseDC(nint h, nint dc);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint o);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern bool BitBlt(nint d, int x, int y, int w, int h, nint s, int sx, int sy, uint op);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines, byte[] bits, ref BMI bmi, uint usage);
    struct BMI { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant, c0, c1, c2, c3; }

    /// <summary>
    /// Returns the primary screen as top-down BGRA rows, 4 bytes per pixel.
    /// </summary>
    static (byte[] bgra, int w, int h) Grab()
    {
        // Indexes 0 and 1 give the primary screen's width and height, so other monitors are not
        // included.
        int w = GetSystemMetrics(0), h = GetSystemMetrics(1);
        var scr = GetDC(0);
        var mem = CreateCompatibleDC(scr);
        var bmp = CreateCompatibleBitmap(scr, w, h);
        var old = SelectObject(mem, bmp);
        // The finally block puts the original object back into the DC before deleting the bitmap,
        // because GDI cannot delete a bitmap while it is still selected.
        try
        {
            BitBlt(mem, 0, 0, w, h, scr, 0, 0, 0x40CC0020);
            // A negative height asks for top-down rows, so row 0 is the top of the screen. A
            // 32-bit count makes each pixel 4 bytes, which matches the w*h*4 buffer.
            var bmi = new BMI { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var px = new byte[w * h * 4];
            GetDIBits(mem, bmp, 0, (uint)h, px, ref bmi, 0);
            // Sets every alpha byte to opaque, so later code does not depend on whatever GDI left
            // in that byte.
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;
            return (px, w, h);
        }
        finally { SelectObject(mem, old); DeleteObject(bmp); DeleteDC(mem); ReleaseDC(0, scr); }
    }

    // ---- PNG yazıcı (ZLib, hızlı sıkıştırma, 24 bit RGB) ----
    static byte[] Png(byte[] bgra, int w, int h)
    {
        using var ms = new MemoryStream();
        using (var d = new ZLibStream(ms, CompressionLevel.Fastest, true))
        {
            var row = new byte[1 + w * 3];
            // Each scanline is a filter byte of 0 followed by RGB, reordered from BGR with alpha
            // dropped. For w=1920 a row is 1 + 5760 = 5761 bytes.
            for (int y = 0; y < h; y++) { row[0] = 0; int src = y * w * 4; for (int x = 0; x < w; x++) { row[1 + x * 3] = bgra[src + x * 4 + 2]; row[2 + x * 3] = bgra[src + x * 4 + 1]; row[3 + x * 3] = bgra[src + x * 4]; } d.Write(row); }
        }
        using var o = new MemoryStream();
        // The fixed eight-byte PNG file signature.
        o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ih = new byte[13]; void BE(int v, int at) { ih[at] = (byte)(v >> 24); ih[at + 1] = (byte)(v >> 16); ih[at + 2] = (byte)(v >> 8); ih[at + 3] = (byte)v; }
        // Bit depth 8 and colour type 2 (truecolor RGB). The last three bytes stay 0 for default
        // compression, filter and no interlace.
        BE(w, 0); BE(h, 4); ih[8] = 8; ih[9] = 2;
        Chunk(o, "IHDR", ih); Chunk(o, "IDAT", ms.ToArray()); Chunk(o, "IEND", Array.Empty<byte>());
        return o.ToArray();
    }
    /// <summary>
    /// Standard CRC-32 lookup table, built from the reflected polynomial that PNG uses.
    /// </summary>
    static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; return c; }).ToArray();
    /// <summary>
    /// CRC-32 over d[o..o+l), starting from all ones and inverted at the end.
    /// </summary>
    static uint CrcOf(byte[] d, int o, int l) { uint c = 0xFFFFFFFF; for (int i = o; i < o + l; i++) c = Crc[(c ^ d[i]) & 255] ^ (c >> 8); return c ^ 0xFFFFFFFF; }
    static void Chunk(Stream s, string type, byte[] data)
    {
        // PNG lengths are big-endian, and reversing BitConverter's output gives that order on
        // little-endian machines.
        var len = BitConverter.GetBytes(data.Length); Array.Reverse(len); s.Write(len);
        var t = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(t, 0); data.CopyTo(t, 4);
        s.Write(t);
        // The CRC covers the type and the data but not the length field.
        var crc = BitConverter.GetBytes(CrcOf(t, 0, t.Length)); Array.Reverse(crc); s.Write(crc);
    }

    // ---- OCR (yerleşik). Görüntü motorun azami boyutuna sığana kadar küçültülür;
    //      satır kutuları ekranın yüzdesi olarak döner ----
    static async Task<JsonArray> Ocr(byte[] bgra, int w, int h)
    {
        // Returns an empty array when no OCR engine is available, so OCR never makes a capture
        // fail.
        var arr = new JsonArray();
        var engines = new List<OcrEngine>();
        // The engine for the user's profile languages comes first, and en-US is added after it.
        // Both can be the same language, which the key-based dedupe below handles.
        try { var e = OcrEngine.TryCreateFromUserProfileLanguages(); if (e != null) engines.Add(e); } catch { }
        try
        {
            var en = new Language("en-US");
            if (OcrEngine.IsLanguageSupported(en)) engines.Add(OcrEngine.TryCreateFromLanguage(en));
        }
        catch { }
        if (engines.Count == 0) return arr;

        // Finds the smallest integer divisor that fits both sides within the engine limit. For
        // example, if the limit were 2000, a 3840x2160 screen would need step 2, giving 1920x1080.
        int step = 1;
        while (w / step > (int)OcrEngine.MaxImageDimension || h / step > (int)OcrEngine.MaxImageDimension) step++;
        var px = bgra; int ow = w / step, oh = h / step;
        if (step > 1)
        {
            px = new byte[ow * oh * 4];
            // Nearest-neighbour shrink: it copies the pixel at every step-th column and row
            // without averaging.
            for (int y = 0; y < oh; y++) for (int x = 0; x < ow; x++)
                    System.Buffer.BlockCopy(bgra, (y * step * w + x * step) * 4, px, (y * ow + x) * 4, 4);
        }
        using var sb = SoftwareBitmap.CreateCopyFromBuffer(px.AsBuffer(), BitmapPixelFormat.Bgra8, ow, oh, BitmapAlphaMode.Ignore);

        var seen = new HashSet<string>();
        // Runs each engine on the same bitmap, and results from the second engine are kept only
        // when they are not already seen.
        foreach (var eng in engines.Take(2))
        {
            var res = await eng.RecognizeAsync(sb);
            foreach (var line in res.Lines)
            {
                if (line.Words.Count == 0) continue;
                // The line's box is the union of its word boxes, in the coordinates of the shrunk
                // image.
                double x = line.Words.Min(q => q.BoundingRect.X), y = line.Words.Min(q => q.BoundingRect.Y);
                double r = line.Words.Max(q => q.BoundingRect.X + q.BoundingRect.Width), bo = line.Words.Max(q => q.BoundingRect.Y + q.BoundingRect.Height);
                // Aynı satır iki motorda da geliyor (profil Türkçe + EN) → dedupe
                var key = line.Text + "|" + (int)(y / 6);
                // The key pairs the text with a 6-pixel band of y. The same text at y=96 and y=101
                // both give 16 and collapse, while y=102 gives 17 and is kept.
                if (!seen.Add(key)) continue;
                // Multiplying by step restores full-screen pixels before converting to a
                // percentage. For x=480, step 2 and w=3840: 480*2/3840*100 = 25.
                arr.Add(new JsonObject { ["text"] = line.Text, ["x"] = Math.Round(x * step / w * 100, 2), ["y"] = Math.Round(y * step / h * 100, 2), ["w"] = Math.Round((r - x) * step / w * 100, 2), ["h"] = Math.Round((bo - y) * step / h * 100, 2) });
            }
        }
        return arr;
    }

    // ---- İş akışı ----
    public static JsonNode Start(string game, int delay)
    {
        // The game name becomes the file name prefix, so it must match the same pattern that
        // PathOf accepts.
        if (!Regex.IsMatch(game ?? "", "^[a-z0-9]{2,20}$")) throw new Exception("Geçersiz oyun");
        // Only one pending capture is allowed; a finished or failed job may be replaced.
        if (cur != null && !cur.Done) throw new Exception("Zaten bir yakalama bekliyor.");
        // The delay is in seconds, clamped to the range 1–30, so 0 becomes 1 and 45 becomes 30.
        var job = new Job { Game = game, Delay = Math.Clamp(delay, 1, 30) };
        cur = job;
        // The thread is a background thread, so it does not keep the process alive. Start returns
        // at once with the "waiting" status.
        new Thread(() =>
        {
            // Any exception's message becomes job.Error, and Done is set in every case, so a new
            // Start is allowed afterwards.
            try
            {
                // The wait gives the user time to switch to the game screen.
                Thread.Sleep(job.Delay * 1000);
                var (px, w, h) = Grab();
                job.W = w; job.H = h;
                // Siyah/boş kontrolü: her 97. pikselin renk toplamı neredeyse sıfır mı?
                long tot = 0;
                // Sums B, G and R of every 97th pixel.
                for (int i = 0; i < px.Length; i += 4 * 97) { tot += px[i] + px[i + 1] + px[i + 2]; }
                // Rejects the frame when the average sum per sample is below 6. For 1920x1080 the
                // buffer is 8,294,400 bytes, so the limit is 8,294,400/388*6 = 21,377*6 = 128,262.
                if (tot < px.Length / (4 * 97) * 6) throw new Exception("Görüntü siyah çıktı. Oyun 'Tam ekran' modundaysa yakalanamaz; oyunu 'Kenarlıksız pencere' moduna alıp tekrar dene.");
                Directory.CreateDirectory(Dir);
                // The name "game_yyyyMMdd_HHmmss.png" matches the "[0-9_]+" part of PathOf's
                // pattern, so the file can be addressed by id later.
                job.File = $"{game}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                File.WriteAllBytes(Path.Combine(Dir, job.File), Png(px, w, h));
                // OCR blocks the worker thread and runs after the PNG is written, so an OCR
                // exception reports an error even though the image is already saved.
                job.Lines = Ocr(px, w, h).GetAwaiter().GetResult();
                Tweaks.Log($"Oyun ayar görüntüsü yakalandı: {job.File} ({job.Lines.Count} satır yazı)");
            }
            catch (Exception e) { job.Error = e.Message; }
            finally { job.Done = true; }
        }) { IsBackground = true }.Start();
        return Status();
    }

    public static JsonNode Status()
    {
        var j = cur;
        if (j == null) return new JsonObject { ["state"] = "idle" };
        // Remaining time is the delay minus elapsed seconds, rounded up and floored at 0, because
        // saving and OCR continue after the delay. With a delay of 5 and 2.3 s elapsed, the result
        // is 3.
        if (!j.Done) return new JsonObject { ["state"] = "waiting", ["remaining"] = Math.Max(0, Math.Ceiling(j.Delay - (DateTime.Now - j.Start).TotalSeconds)) };
        if (j.Error != null) return new JsonObject { ["state"] = "error", ["error"] = j.Error };
        // The lines are cloned because a JsonNode can have only one parent, and the job keeps its
        // own array for repeated polls.
        return new JsonObject { ["state"] = "done", ["id"] = "user:" + j.File, ["w"] = j.W, ["h"] = j.H, ["lines"] = j.Lines.DeepClone() };
    }

    static string PathOf(string id)
    {
        // The pattern allows no path separators or "..", so the result always stays inside one of
        // the two folders.
        var m = Regex.Match(id ?? "", "^(user|shared):([a-z0-9]{2,20}_[0-9_]+\\.png)$");
        if (!m.Success) throw new Exception("Geçersiz görüntü");
        return Path.Combine(m.Groups[1].Value == "user" ? Dir : SharedDir, m.Groups[2].Value);
    }

    public static JsonNode List(string game)
    {
        var arr = new JsonArray();
        // Shared images are listed first, then user images. Within each group files are sorted
        // newest first by name, because the timestamp in the name sorts as text. hasMarks tells
        // whether a .json sidecar exists.
        foreach (var (src, dir) in new[] { ("shared", SharedDir), ("user", Dir) })
            if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, game + "_*.png").OrderByDescending(x => x))
                    arr.Add(new JsonObject { ["id"] = src + ":" + Path.GetFileName(f), ["src"] = src, ["hasMarks"] = File.Exists(Path.ChangeExtension(f, ".json")) });
        return arr;
    }

    public static JsonNode Get(string id)
    {
        var f = PathOf(id); if (!File.Exists(f)) throw new Exception("Görüntü bulunamadı");
        // Marks live in a sidecar file with the same name and a .json extension. "data" is null
        // when there is none.
        var marks = Path.ChangeExtension(f, ".json");
        return new JsonObject
        {
            ["id"] = id,
            ["uri"] = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(f)),
            ["data"] = File.Exists(marks) ? JsonNode.Parse(File.ReadAllText(marks)) : null
        };
    }

    public static JsonNode Save(string id, JsonNode data)
    {
        var f = PathOf(id); if (!File.Exists(f)) throw new Exception("Görüntü bulunamadı");
        // Refuses serialized data longer than 200,000 characters; otherwise the whole sidecar is
        // replaced.
        var s = data.ToJsonString(); if (s.Length > 200_000) throw new Exception("Veri çok büyük");
        File.WriteAllText(Path.ChangeExtension(f, ".json"), s);
        return new JsonObject { ["ok"] = true };
    }

    public static JsonNode Delete(string id)
    {
        var f = PathOf(id);
        // File.Delete ignores a missing file, so only a real failure, such as a locked image, is an
        // error.
        File.Delete(f); File.Delete(Path.ChangeExtension(f, ".json"));
        return new JsonObject { ["ok"] = true };
    }

    // Kullanıcı görüntüsünü (ve işaretlerini) paylaşılan klasöre kopyala, klasörü aç
    public static JsonNode Share(string id)
    {
        var f = PathOf(id);
        Directory.CreateDirectory(SharedDir);
        var dst = Path.Combine(SharedDir, Path.GetFileName(f));
        // Overwrites any shared copy with the same name. The marks file is copied only when it
        // exists, and Explorer then opens the shared folder.
        File.Copy(f, dst, true);
        var m = Path.ChangeExtension(f, ".json");
        if (File.Exists(m)) File.Copy(m, Path.ChangeExtension(dst, ".json"), true);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + SharedDir + "\"") { UseShellExecute = true });
        return new JsonObject { ["path"] = dst };
    }
}
