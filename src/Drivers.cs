/*
 * Finds Plug and Play devices that report a problem and driver updates offered by Windows Update,
 * and installs the updates a caller selects, doing the slow work on background tasks. Scan and
 * Install each claim a shared busy flag under one lock, start a Task.Run worker, and return a
 * Status snapshot at once. Callers then poll Status to follow the phase text, the error, the
 * per-update results and the reboot flag. Install takes update IDs like those Describe emits and
 * runs Search again to turn them back into live COM update objects.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DortaNex;

internal static class Drivers
{
    /// <summary>
    /// Guards every static field below. The public methods and the worker tasks both take it before
    /// reading or writing that state.
    /// </summary>
    static readonly object L = new();
    /// <summary>
    /// Acts as the single-operation gate. It is set under the lock before a worker starts and
    /// cleared only in that worker's finally block, so a scan and an install never overlap.
    /// </summary>
    static bool running;
    static string? phase, error;
    static DateTime? lastScan;
    static JsonArray problems = new(), updates = new();
    static JsonObject? results;
    /// <summary>
    /// Only ever OR-ed with a new value, so once any install reports that a reboot is required, the
    /// flag stays true for the rest of the process.
    /// </summary>
    static bool reboot;

    /// <summary>
    /// Codes that are not listed here get the generic "Hata kodu N" text in Problems.
    /// </summary>
    static readonly Dictionary<int, string> Codes = new()
    {
        [1] = "Yanlış yapılandırılmış", [3] = "Sürücü bozuk olabilir", [10] = "Aygıt başlatılamıyor",
        [12] = "Yeterli kaynak bulunamıyor", [14] = "Yeniden başlatma gerekiyor", [18] = "Sürücü yeniden yüklenmeli",
        [19] = "Kayıt defteri bilgisi bozuk", [21] = "Kaldırılıyor", [24] = "Aygıt yok ya da düzgün çalışmıyor",
        [28] = "Sürücü yüklü değil", [31] = "Aygıt düzgün çalışmıyor", [32] = "Sürücü devre dışı",
        [37] = "Sürücü başlatılamadı", [39] = "Sürücü yüklenemedi (bozuk ya da eksik)", [43] = "Aygıt bir sorun bildirdi",
        [52] = "Sürücünün dijital imzası doğrulanamadı"
    };

    public static JsonNode Status()
    {
        // Scan calls this while it already holds L. A C# lock is re-entrant on the same thread, so
        // that does not deadlock. The deep clones keep callers from holding the live arrays.
        lock (L)
        return new JsonObject { ["running"] = running, ["phase"] = phase, ["error"] = error,
            ["lastScan"] = lastScan?.ToString("s"), ["problems"] = problems.DeepClone(),
            ["updates"] = updates.DeepClone(), ["results"] = results?.DeepClone(), ["reboot"] = reboot };
    }

    public static JsonNode Scan()
    {
        lock (L)
        {
            // A second Scan while any operation is running just reports the current status,
            // whereas Install throws in the same case.
            if (running) return Status();
            // Results from a previous install are cleared so they do not show up alongside the new
            // scan.
            running = true; phase = "Aygıtlar kontrol ediliyor..."; error = null; results = null;
        }
        _ = Task.Run(() =>
        {
            try
            {
                var pr = Problems();
                // The problem list is published before the network search, so it stays visible
                // even if Search fails afterwards.
                lock (L) { problems = pr; phase = "Windows Update'te güncel sürücüler aranıyor... (1-3 dakika sürebilir)"; }
                // A null filter makes Search return every applicable, uninstalled, non-hidden
                // driver.
                var found = Search(null);
                var arr = new JsonArray();
                foreach (dynamic u in found) arr.Add(Describe(u));
                // lastScan changes only when the whole scan succeeds. After an exception it keeps
                // its previous value.
                lock (L) { updates = arr; lastScan = DateTime.Now; }
                Tweaks.Log($"Sürücü taraması: {pr.Count} sorunlu aygıt, {arr.Count} sürücü güncellemesi");
            }
            catch (Exception ex) { lock (L) error = Friendly(ex); Tweaks.Log("Sürücü taraması hatası: " + ex.Message); }
            finally { lock (L) { running = false; phase = null; } }
        });
        // Returns immediately, normally with running still true.
        return Status();
    }

    static JsonArray Problems()
    {
        var arr = new JsonArray();
        foreach (var o in Sys.Wmi("SELECT Name,PNPClass,ConfigManagerErrorCode,DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
        {
            // A missing error-code property is treated as 0.
            int code = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
            if (code is 22 or 45) continue;   // devre dışı ya da bağlı değil
            string hw = o["DeviceID"]?.ToString() ?? "";
            // The device ID is cut to its first 80 characters, so a 120-character ID keeps only
            // its first 80.
            arr.Add(new JsonObject {
                ["name"] = o["Name"]?.ToString() ?? "Bilinmeyen aygıt",
                ["cls"] = o["PNPClass"]?.ToString(),
                ["code"] = code,
                ["text"] = Codes.TryGetValue(code, out var t) ? t : "Hata kodu " + code,
                ["missing"] = code == 28,
                ["hw"] = hw.Length > 80 ? hw[..80] : hw
            });
        }
        return arr;
    }

    // ---- Windows Update (COM) ------------------------------------------------

    static dynamic Session()
    {
        // Throws if the Windows Update ProgID is not registered on this machine.
        dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new Exception("Windows Update bileşeni bulunamadı."))!;
        s.ClientApplicationID = "FPS GARAJI";
        return s;
    }

    // ids null ise tüm uygun sürücüler; değilse sadece verilen kimlikler.
    static List<dynamic> Search(HashSet<string>? ids)
    {
        dynamic session = Session();
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.ServerSelection = 2;   // ssWindowsUpdate
        searcher.Online = true;
        dynamic res = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
        var list = new List<dynamic>();
        for (int i = 0; i < (int)res.Updates.Count; i++)
        {
            dynamic u = res.Updates.Item(i);
            string id = (string)u.Identity.UpdateID;
            // Requested IDs that the search no longer returns are simply absent from the list.
            // Install relies on that absence.
            if (ids == null || ids.Contains(id)) list.Add(u);
        }
        return list;
    }

    static JsonObject Describe(dynamic u)
    {
        string? date = null;
        // Each optional property is read in its own try block. A missing or unconvertible value
        // leaves its default instead of failing the whole description; eula defaults to true.
        try { date = ((DateTime)u.DriverVerDate).ToString("yyyy-MM-dd"); } catch { }
        long size = 0;
        try { size = Convert.ToInt64(u.MaxDownloadSize); } catch { }
        bool eula = true;
        try { eula = (bool)u.EulaAccepted; } catch { }
        // The "mb" value is bytes divided by 1048576 and rounded to one decimal, so 5,242,880
        // bytes becomes 5.0.
        return new JsonObject {
            ["id"] = (string)u.Identity.UpdateID,
            ["title"] = (string)u.Title,
            ["cls"] = Str(() => u.DriverClass),
            ["maker"] = Str(() => u.DriverManufacturer),
            ["model"] = Str(() => u.DriverModel),
            ["date"] = date,
            ["mb"] = Math.Round(size / 1048576.0, 1),
            ["eula"] = eula
        };
    }

    /// <summary>
    /// Returns null when the property access throws or yields null.
    /// </summary>
    static string? Str(Func<object> f) { try { return f()?.ToString(); } catch { return null; } }

    public static JsonNode Install(JsonArray? ids, bool restorePointDone)
    {
        License.Require();
        // Null and empty entries are dropped and duplicates merge in the set. A null array becomes
        // an empty set, which the next line rejects.
        var want = ids?.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToHashSet() ?? new HashSet<string>();
        if (want.Count == 0) throw new Exception("Kurulacak sürücü seçilmedi.");
        // These checks run before running is claimed, so failing them leaves the shared state
        // untouched.
        if (!Bridge.IsAdmin()) throw new Exception("Sürücü kurmak için FPS GARAJI'yi yönetici olarak çalıştır.");
        lock (L)
        {
            if (running) throw new Exception("Başka bir sürücü işlemi devam ediyor.");
            running = true; phase = "Hazırlanıyor..."; error = null; results = null;
        }
        _ = Task.Run(() =>
        {
            try
            {
                // The caller can pass restorePointDone to skip creating a restore point.
                if (!restorePointDone) { lock (L) phase = "Geri yükleme noktası oluşturuluyor..."; Tweaks.RestorePoint("FPS GARAJI - Sürücü kurulumu"); }
                lock (L) phase = "Sürücüler hazırlanıyor...";
                var list = Search(want);
                dynamic col = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"))!;
                var per = new JsonObject();
                foreach (dynamic u in list)
                {
                    string id = (string)u.Identity.UpdateID;
                    // Updates that still need license acceptance are reported as failed and left
                    // out of the install. If reading EulaAccepted throws, the update is added
                    // anyway.
                    try { if (!(bool)u.EulaAccepted) { per[id] = new JsonObject { ["ok"] = false, ["msg"] = "Lisans onayı istiyor; Windows Update ayarlarından kur." }; continue; } } catch { }
                    col.Add(u);
                }
                // A requested ID that Search did not return is recorded as ok with an "already
                // installed" message.
                foreach (var w in want) if (!list.Any(u => (string)u.Identity.UpdateID == w)) per[w] = new JsonObject { ["ok"] = true, ["msg"] = "Zaten kurulmuş" };
                // Downloading and installing happen only when at least one update remains after
                // the license filtering.
                if ((int)col.Count > 0)
                {
                    dynamic session = Session();
                    lock (L) phase = $"{col.Count} sürücü indiriliyor...";
                    dynamic d = session.CreateUpdateDownloader(); d.Updates = col; d.Download();
                    lock (L) phase = $"{col.Count} sürücü kuruluyor... Ekran birkaç kez kararabilir, bu normal.";
                    dynamic inst = session.CreateUpdateInstaller(); inst.Updates = col;
                    dynamic res = inst.Install();
                    for (int i = 0; i < col.Count; i++)
                    {
                        dynamic u = col.Item(i);
                        string id = (string)u.Identity.UpdateID;
                        // Result index i matches col.Item(i). Codes 2 and 3 count as success and 5
                        // as cancelled; any other code is a failure.
                        int code = (int)res.GetUpdateResult(i).ResultCode;
                        // The HResult is cast to uint and shown as eight hex digits, so -1 prints
                        // as FFFFFFFF.
                        per[id] = new JsonObject { ["ok"] = code is 2 or 3,
                            ["msg"] = code is 2 or 3 ? "Kuruldu" : code is 5 ? "İptal edildi" : "Kurulamadı (hata " + ((uint)(int)res.GetUpdateResult(i).HResult).ToString("X8") + ")" };
                        Tweaks.Log("Sürücü " + (code is 2 or 3 ? "kuruldu: " : "kurulamadı: ") + (string)u.Title);
                    }
                    bool needReboot = (bool)res.RebootRequired;
                    lock (L) reboot |= needReboot;
                }
                lock (L)
                {
                    results = per;
                    // Every ID marked ok, including the "already installed" ones, is removed from
                    // updates so it is no longer offered.
                    var ok = per.Where(kv => kv.Value?["ok"]?.GetValue<bool>() == true).Select(kv => kv.Key).ToHashSet();
                    updates = new JsonArray(updates.Where(x => !ok.Contains(x?["id"]?.ToString())).Select(x => x!.DeepClone()).ToArray());
                }
                // Refreshing the problem list here is best effort. A failure is ignored so that
                // the install results stand.
                try { var p = Problems(); lock (L) problems = p; } catch { }
            }
            catch (Exception ex) { lock (L) error = Friendly(ex); Tweaks.Log("Sürücü kurulum hatası: " + ex.Message); }
            finally { lock (L) { running = false; phase = null; } }
        });
        return Status();
    }

    /// <summary>
    /// Known HRESULTs map to specific messages. Any other error shows its message plus its code as
    /// eight hex digits.
    /// </summary>
    static string Friendly(Exception e)
    {
        uint h = (uint)e.HResult;
        return h switch
        {
            0x80072EE7 or 0x80072EFD or 0x8024401C or 0x8024402C => "Windows Update'e bağlanılamadı. İnternet bağlantını kontrol et.",
            0x80240438 => "Windows Update hizmetine ulaşılamadı (ağ ya da proxy).",
            0x8024001E => "Windows Update hizmeti kapanıyor ya da kapalı. Biraz sonra tekrar dene.",
            0x80070422 => "Windows Update hizmeti devre dışı. Hizmeti açıp tekrar dene.",
            _ => "Windows Update hatası: " + e.Message + $" (0x{h:X8})"
        };
    }
}
