/*
 * Builds the app's HTML page and routes each named command from that page to the feature classes,
 * returning a JSON reply. LoadPage inlines embedded fonts, stylesheet, script and images into one
 * HTML string, so the page loads without separate files. Every command enters through Handle.
 * Handle answers licence commands first. For any command outside Free, it then checks the version
 * block, integrity and licence before passing the command to Do. Commands in Locked run one at a
 * time under a shared lock, and Do maps each command string to a feature call, throwing an
 * exception whose message is shown to the user on refusal or bad input.
 */
using System.Text;
using System.Text.Json.Nodes;
namespace DortaNex;
internal static class Bridge
{
    /// <summary>
    /// Lock object that Handle holds while running any command listed in Locked, so two such
    /// commands never overlap.
    /// </summary>
    static readonly object Gate=new();
    /// <summary>
    /// Commands that skip the version, integrity and licence checks in Handle and Do. Some names
    /// also appear in Locked; those skip the checks but still run under the lock.
    /// </summary>
    static readonly HashSet<string> Free=new() { "app.init","sys.info","sys.live","sys.health","temp.status","temp.install",
        "update.check","support.mail","support.send","update.install","update.state","duyuru.list","gate.state","dpi.status","dpi.on","dpi.off","dpi.test","dpi.restartdiscord",
        "scan.run","boost.state","tweaks.list","tweaks.undo","tweaks.undoone","tweaks.groups","restore.create","log.tail","games.list","games.cover",
        "games.launch","open.settings","open.url","report.export","ui.flag","ui.setflag","restore.open","open.logs","debloat.list","debloat.remove","apps.list","apps.uninstall" };
    /// <summary>
    /// Commands that Handle runs inside lock(Gate). Membership here is independent of Free.
    /// </summary>
    static readonly HashSet<string> Locked=new() { "games.extra","tweaks.apply","tweaks.undo","tweaks.undoone","restore.create","startup.disable","steam.apply","games.gpupref",
        "clean.run","disk.optimize","debloat.remove","cfg.cs2","session.set","maint.set" };
    static readonly System.Reflection.Assembly Asm=typeof(Bridge).Assembly;

    /// <summary>
    /// Reported to the page by app.init; nothing in this class assigns it.
    /// </summary>
    public static string? LaunchReason;
    /// <summary>
    /// Task Scheduler name that MaintOn queries and MaintSet creates or deletes; the backslash
    /// places the task inside a folder.
    /// </summary>
    const string MaintTask=@"FPS GARAJI\Aylik Bakim";

    /// <summary>
    /// Tries up to three resource names and returns the first stream found. The names are the exact
    /// name, the name with every slash turned into a backslash, and the first seven characters kept
    /// with slashes after them turned into backslashes. For example, "assets/brand/logo_320.png" is
    /// tried third as "assets/brand\logo_320.png". Returns null if none of the three exists.
    /// </summary>
    public static byte[]? Res(string name)
    {
        using var s=Asm.GetManifestResourceStream(name)??Asm.GetManifestResourceStream(name.Replace('/' ,'\\'))??Asm.GetManifestResourceStream(name.Length>7?name[..7]+name[7..].Replace('/' ,'\\'):name);
        if(s==null)return null; using var ms=new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }
    static string? ResText(string name){var b=Res(name);return b==null?null:Encoding.UTF8.GetString(b);}

    /// <summary>
    /// Inlines the stylesheet and script into index.html. Index.html, app.css and app.js must be
    /// embedded, since a missing one makes the null-forgiving dereference throw. The logo and noise
    /// image are optional and become empty strings when absent.
    /// </summary>
    public static string LoadPage()
    {
        var fonts=new StringBuilder();
        // Font resources are picked by name pattern and sorted so the @font-face rules come out in
        // a stable order.
        foreach(var n in Asm.GetManifestResourceNames().Where(n=>n.StartsWith("ui/f_")&&n.EndsWith(".woff2")).OrderBy(n=>n))
        {
            // Strips the five-character "ui/f_" prefix and the six-character ".woff2" suffix, then
            // expects family_weight_subset. For example, "ui/f_Body_700_latin.woff2" gives family
            // Body, weight 700, subset latin. Names with any other part count are skipped.
            var parts=n[5..^6].Split('_'); if(parts.Length!=3)continue;
            var fb=Res(n);if(fb==null)continue;
            // Subset "latin" gets the first unicode-range list; every other subset name gets the
            // second list.
            var ur=parts[2]=="latin"?"U+0000-00FF,U+0131,U+0152-0153,U+02BB-02BC,U+02C6,U+02DA,U+02DC,U+2000-206F,U+20AC,U+2122,U+2190-2199,U+2212,U+2713-2717":"U+0100-0130,U+0132-02BA,U+02BD-02C5,U+02C7-02CC,U+02CE-02D7,U+02DD-02FF,U+1E00-1E9F,U+20A0-20AB,U+20AD-20C0,U+2C60-2C7F,U+A720-A7FF";
            fonts.Append($"@font-face{{font-family:'{parts[0]}';font-style:normal;font-weight:{parts[1]};font-display:block;src:url(data:font/woff2;base64,{Convert.ToBase64String(fb)}) format('woff2');unicode-range:{ur}}}\n");
        }
        var lb=Res("assets/brand/logo_320.png");var logo=lb==null?"":"data:image/png;base64,"+Convert.ToBase64String(lb);
        // The noise image replaces the __NOISE__ marker inside app.css before that CSS is placed
        // into the page.
        var nb=Res("assets/brand/noise.png");var css=ResText("ui/app.css")!.Replace("__NOISE__",nb==null?"":"data:image/png;base64,"+Convert.ToBase64String(nb));
        // Fonts go ahead of app.css in the CSS slot. The script slot gets a LOGO constant declared
        // before app.js, so app.js can read it.
        return ResText("ui/index.html")!.Replace("/*__CSS__*/",fonts+css).Replace("/*__JS__*/","const LOGO='"+logo+"';\n"+ResText("ui/app.js"));
    }
    /// <summary>
    /// Folder of loose image files beside the executable; Asset checks it before the embedded
    /// resources.
    /// </summary>
    static string ExtDir=>Path.Combine(AppContext.BaseDirectory,"gorseller");
    /// <summary>
    /// Resolves the name under ExtDir, and reads the file only if the full path still starts with
    /// ExtDir and the file exists. Any exception there is swallowed. Otherwise it falls back to
    /// embedded "assets/" resources, trying the backslash form before the slash form. Returns null
    /// when nothing matches.
    /// </summary>
    static byte[]? Asset(string n){try{var p=Path.GetFullPath(Path.Combine(ExtDir,n.Replace('/' ,Path.DirectorySeparatorChar)));if(p.StartsWith(ExtDir)&&File.Exists(p))return File.ReadAllBytes(p);}catch{}return Res("assets/"+n.Replace('/' ,'\\'))??Res("assets/"+n);}
    static string FlagFile=>Path.Combine(Tweaks.Dir,"arayuz.json");
    /// <summary>
    /// A missing file, unreadable JSON or JSON that is not an object all yield an empty object, so
    /// callers always get something to read or extend.
    /// </summary>
    static JsonObject Flags(){try{if(File.Exists(FlagFile))return JsonNode.Parse(File.ReadAllText(FlagFile)) as JsonObject??new();}catch{}return new();}
    /// <summary>
    /// Writes a PNG sent as a data URL to the desktop, then opens Explorer with the file selected
    /// and returns the path.
    /// </summary>
    static JsonNode SavePng(string? dataUrl,string? name)
    {
        if(dataUrl==null||!dataUrl.StartsWith("data:image/png;base64,"))throw new Exception("Geçersiz görsel.");
        var bytes=Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);
        // Accepts 8 to 8,000,000 decoded bytes, and only when the first two bytes are 137 and 80.
        if(bytes.Length>8_000_000||bytes.Length<8||bytes[0]!=137||bytes[1]!=80)throw new Exception("Geçersiz görsel.");
        // Runs of characters other than letters, digits, underscore and hyphen become one
        // underscore. The result is trimmed of edge underscores and cut to 40 characters. For
        // example, "My Game: v2" becomes "My_Game_v2", and a null name becomes "oyun".
        var safe=System.Text.RegularExpressions.Regex.Replace(name??"oyun",@"[^\p{L}\p{Nd}_-]+","_").Trim('_');if(safe.Length>40)safe=safe[..40];
        // The timestamp has minute precision, so two saves of the same name within one minute
        // target the same path.
        var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),$"DORTANEX_{safe}_{DateTime.Now:yyyyMMdd_HHmm}.png");
        File.WriteAllBytes(path,bytes);Tweaks.Log("Paylaşım görseli kaydedildi: "+path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe","/select,\""+path+"\"") { UseShellExecute=true });
        return new JsonObject { ["path"]=path };
    }
    /// <summary>
    /// Exit code 0 from the query counts as the task existing; the query has an 8-second limit.
    /// </summary>
    static bool MaintOn()=>Sys.Run("schtasks.exe",$"/query /tn \"{MaintTask}\"",8000).code==0;
    /// <summary>
    /// Returns the state re-read through MaintOn rather than the requested one, so the page sees
    /// what the scheduler actually holds.
    /// </summary>
    static JsonNode MaintSet(bool on)
    {
        if(on)
        {
            var exe=Environment.ProcessPath??throw new Exception("Uygulama yolu bulunamadı.");
            // Schedules the current executable with the --bakim argument on day 1 of each month at
            // 20:00, at highest run level. /f replaces any existing task of the same name. A
            // non-zero exit throws with the tool's output.
            var r=Sys.Run("schtasks.exe",$"/create /tn \"{MaintTask}\" /tr \"\\\"{exe}\\\" --bakim\" /sc monthly /d 1 /st 20:00 /rl highest /f",15000);
            if(r.code!=0)throw new Exception("Görev oluşturulamadı: "+r.output.Trim());
            Tweaks.Log(@"Aylık bakım hatırlatıcısı açıldı (Görev Zamanlayıcı: FPS GARAJI\Aylik Bakim)");
        }
        else { Sys.Run("schtasks.exe",$"/delete /tn \"{MaintTask}\" /f",15000);Tweaks.Log("Aylık bakım hatırlatıcısı kapatıldı"); }
        // Deletion ignores the exit code; the re-query in MaintOn shows whether removal worked.
        return new JsonObject { ["on"]=MaintOn() };
    }
    /// <summary>
    /// Any failure while reading the current identity counts as not administrator.
    /// </summary>
    public static bool IsAdmin(){try{using var id=System.Security.Principal.WindowsIdentity.GetCurrent();return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);}catch{return false;}}

    /// <summary>
    /// Licence commands are answered before any gate, so activation stays reachable on an
    /// unlicensed copy.
    /// </summary>
    public static JsonNode? Handle(string cmd,JsonNode? a)
    {
        if(cmd=="lic.status")return License.Status();
        if(cmd=="lic.activate")return License.Activate(a!["key"]?.ToString());
        if(cmd=="lic.machine")return License.ManualInfo();
        if(cmd=="lic.manual")return License.ActivateManual(a!["key"]?.ToString(),a["code"]?.ToString());
        // For a command outside Free, checks run in this order: blocked version, then integrity,
        // then active licence. Each refusal message starts with a fixed code before the text.
        if(!Free.Contains(cmd!)){if(Surum.Blocked)throw new Exception("GUNCELLE_GEREKLI: Bu sürüm artık desteklenmiyor. Premium özellikler için programı güncelle.");if(!Integrity.Genuine())throw new Exception("PREMIUM_GEREKLI: Bu kopya resmî imzalı FPS GARAJI değil. Güvenli sürümü dortanex.com'dan indir.");if(!License.IsActive())throw new Exception("PREMIUM_GEREKLI: Bu özellik Premium key ile açılır.");}
        // lic.remove sits after the gate, so removing a licence needs the licence checks to pass.
        if(cmd=="lic.remove")return License.Remove();
        // A command in Locked waits for Gate; everything else runs at once and may overlap other
        // calls.
        if(Locked.Contains(cmd!)){lock(Gate)return Do(cmd!,a);}
        return Do(cmd!,a);
    }
    static JsonNode? Do(string cmd,JsonNode? a)
    {
        // Handle calls Do only after its own checks. For commands outside Free, Do checks the
        // version block again and then calls License.Require.
        if(!Free.Contains(cmd)){if(Surum.Blocked)throw new Exception("GUNCELLE_GEREKLI: Bu sürüm artık desteklenmiyor. Premium özellikler için programı güncelle.");License.Require();}
        switch(cmd)
        {
            // Surum.Refresh is started in the background without waiting, so "outdated" reports
            // the value held before that refresh.
            case "app.init":Task.Run(Surum.Refresh);return new JsonObject { ["version"]=Version,["admin"]=IsAdmin(),["hasBackup"]=Tweaks.HasBackup(),
                ["steam"]=Steam.InstallDir()!=null,["launch"]=LaunchReason,["genuine"]=Integrity.Genuine(),["outdated"]=Surum.Blocked };
            // Unlike app.init, refreshes synchronously so the returned state is current.
            case "gate.state":Surum.Refresh();return Surum.State();
            case "ui.flag":return Flags();
            // The key must be 1 to 30 lowercase letters or underscores. The value is deep-cloned
            // because a JsonNode can belong to only one parent. The whole object is rewritten, and
            // the folder is created first so the write cannot fail for a missing directory.
            case "ui.setflag":{var f=Flags();var k=a!["key"]!.ToString();if(!System.Text.RegularExpressions.Regex.IsMatch(k,"^[a-z_]{1,30}$"))throw new Exception("geçersiz");f[k]=a["value"]?.DeepClone();Directory.CreateDirectory(Tweaks.Dir);File.WriteAllText(FlagFile,f.ToJsonString());return f;}
            case "restore.create":return new JsonObject { ["ok"]=Tweaks.RestorePoint("FPS GARAJI - "+(a!["label"]?.ToString()??"Optimizasyon")) };
            case "tweaks.groups":return Tweaks.GroupsJson();
            case "tweaks.undoone":return Tweaks.UndoOne(a!["tag"]?.ToString());
            case "log.tail":return Tweaks.LogTail(80);
            case "session.status":return Session.Status();
            case "session.set":return Session.Set(a!);
            case "overlay.start":return Overlay.Start(a!["pid"]!.GetValue<int>());
            case "overlay.stop":return Overlay.Stop();
            case "overlay.status":return Overlay.Status();
            case "fps.savepng":return SavePng(a!["data"]?.ToString(),a["name"]?.ToString());
            case "net.trace":return Net.TraceStart();
            case "net.tracestatus":return Net.TraceStatus();
            case "maint.get":return new JsonObject { ["on"]=MaintOn() };
            case "maint.set":return MaintSet(a!["on"]!.GetValue<bool>());
            // Serialises with the runtime type and with fields included, so a result object that
            // keeps its data in public fields still yields them.
            case "sys.info":{var s=Sys.Get(true);return System.Text.Json.JsonSerializer.SerializeToNode(s,s.GetType(),new System.Text.Json.JsonSerializerOptions { IncludeFields=true });}
            case "gpu.tier":return new JsonObject { ["tier"]=Sys.GpuTier(Sys.Get(false)) };
            case "scan.run":{var checks=Sys.Scan(true);var resp=new JsonObject { ["score"]=Sys.Score(checks),["checks"]=System.Text.Json.JsonSerializer.SerializeToNode(checks,new System.Text.Json.JsonSerializerOptions { IncludeFields=true }) };
                // Adds the saved earlier snapshot as "before" when the file exists. Unparsable
                // content is ignored and the key is simply left out.
                if(File.Exists(Tweaks.OnceFile)){try{resp["before"]=JsonNode.Parse(File.ReadAllText(Tweaks.OnceFile));}catch{}}return resp;}
            case "tweaks.list":return Tweaks.ListJson(a!["device"]?.ToString());
            case "tweaks.apply":return Tweaks.Apply(a!["ids"]!.AsArray().Select(x=>x!.ToString()).ToList(),a["label"]?.ToString()??"Optimizasyon",a["restorePoint"]?.GetValue<bool>(),a["device"]?.ToString());
            case "tweaks.undo":return Tweaks.Undo();
            case "startup.list":return Cleaner.StartupJson();
            // The restore point flag is true whenever the "restorePoint" key is present, whatever
            // its value. The same holds for debloat.remove.
            case "startup.disable":return Cleaner.StartupDisable(a!["keys"]!.AsArray().Select(x=>x!.ToString()).ToList(),a["restorePoint"]!=null);
            case "disk.health":return Disk.Health();
            case "disk.optimize":return Disk.Optimize(a!["letter"]?.ToString());
            case "debloat.list":return Debloat.ListJson(a?["advanced"]?.GetValue<bool>()??false);
            case "apps.list":return Debloat.ProgramsJson();
            case "apps.uninstall":return Debloat.Uninstall(a?["key"]?.ToString());
            case "debloat.remove":return Debloat.Remove(a!["ids"]!.AsArray().Select(x=>x!.ToString()).ToList(),a["restorePoint"]!=null);
            case "clean.sizes":return Cleaner.Sizes();
            case "clean.run":return Cleaner.Run(a!["kind"]!.ToString());
            case "repair.run":return Cleaner.Repair(a!["kind"]!.ToString());
            // Presets come from an embedded JSON resource that must exist.
            case "steam.list":{var presets=JsonNode.Parse(ResText("data/steam_presets.json")!)!;return Steam.ListJson(presets);}
            case "steam.apply":return Steam.Apply(a!["appid"]!.ToString(),a["options"]?.ToString());
            case "steam.start":Steam.Start();return new JsonObject { ["ok"]=true };
            case "cfg.cs2":return Steam.WriteCs2Cfg(a!);
            // Only lowercase letters, digits and underscores ending in ".json" are accepted, and
            // the file is read from embedded "data/" resources.
            case "data.get":{var name=a!["name"]!.ToString();if(!System.Text.RegularExpressions.Regex.IsMatch(name,@"^[a-z0-9_]+\.json$"))throw new Exception("geçersiz");return JsonNode.Parse(ResText("data/"+name)!);}
            // Tries the names in order and returns the first that matches the pattern and resolves
            // through Asset. Names that fail the pattern are skipped. The MIME type follows the
            // extension, with jpg and jpeg both giving image/jpeg. A uri of null means none was
            // found.
            case "asset.find":foreach(var nm in a!["names"]!.AsArray()){var n=nm!.ToString();if(!System.Text.RegularExpressions.Regex.IsMatch(n,@"^[a-zA-Z0-9_\-/]+\.(png|jpg|jpeg|webp)$"))continue;var fb=Asset(n);if(fb!=null){var mime=n.EndsWith(".png")?"image/png":n.EndsWith(".webp")?"image/webp":"image/jpeg";return new JsonObject { ["uri"]="data:"+mime+";base64,"+Convert.ToBase64String(fb),["name"]=n };}}return new JsonObject { ["uri"]=null };
            // Same pattern and MIME rule as asset.find for a single name, but a bad pattern
            // returns a null uri instead of being skipped.
            case "asset.get":{var n=a!["name"]!.ToString();if(!System.Text.RegularExpressions.Regex.IsMatch(n,@"^[a-zA-Z0-9_\-/]+\.(png|jpg|jpeg|webp)$"))return new JsonObject { ["uri"]=null };var b=Asset(n);if(b==null)return new JsonObject { ["uri"]=null };var mime=n.EndsWith(".png")?"image/png":n.EndsWith(".webp")?"image/webp":"image/jpeg";return new JsonObject { ["uri"]="data:"+mime+";base64,"+Convert.ToBase64String(b) };}
            case "sys.live":return Live.Get();
            case "temp.status":return Temp.Status();
            case "update.check":return Support.CheckUpdate(a?["force"]?.GetValue<bool>()??false);
            case "support.send":return Support.Send(a!);
            case "duyuru.list":return Support.Announcements();
            case "update.install":return Support.InstallUpdate();
            case "update.state":return Support.UpdateState();
            case "format.list":return Format.List(a?["refresh"]?.GetValue<bool>()??false);
            case "format.start":return Format.Start(a?["ids"] as JsonArray);
            case "format.status":return Format.Status();
            case "format.cancel":return Format.Cancel();
            case "drivers.scan":return Drivers.Scan();
            case "drivers.status":return Drivers.Status();
            case "drivers.install":return Drivers.Install(a?["ids"] as JsonArray,a?["restorePoint"]?.GetValue<bool>()??false);
            case "dpi.status":return Dpi.Status();
            case "dpi.on":return Dpi.On(a?["method"]?.ToString(),a?["mode"]?.ToString(),a?["dns"]?.GetValue<bool>()??true);
            case "dpi.restartdiscord":return Dpi.RestartDiscord();
            case "dpi.off":return Dpi.Off();
            case "dpi.test":return Dpi.Test();
            case "support.mail":return Support.MailDraft(a?["kind"]?.ToString()=="tasi"?"tasi":"sorun",a?["key"]?.ToString(),a?["note"]?.ToString());
            case "temp.install":return Temp.Install();
            // Driver age in months is days divided by 30.4; for example, 365 days gives 12. An
            // unparsable date gives -1. The driver URL is chosen by GPU vendor flag, with the last
            // one as the default.
            case "sys.health":{var s=Sys.Get(false);var bios=Sys.Bios(s);int gmonths=DateTime.TryParse(s.GpuDriverDate,out var gd)?(int)((DateTime.Now-gd).TotalDays/30.4):-1;string driverUrl=s.Nvidia?"https://www.nvidia.com/tr-tr/drivers/":s.AmdGpu?"https://www.amd.com/tr/support":"https://www.intel.com.tr/content/www/tr/tr/download-center/home.html";
                return new JsonObject { ["board"]=s.Laptop?s.SysVendor+" "+s.SysModel:s.BoardVendor+" "+s.Board,["biosVersion"]=s.BiosVersion,["biosDate"]=s.BiosDate,
                    ["bios"]=new JsonObject { ["level"]=bios.level,["title"]=bios.title,["msg"]=bios.msg,["url"]=bios.url,["months"]=bios.months },
                    ["driver"]=new JsonObject { ["name"]=s.Gpu,["version"]=s.GpuDriverFriendly,["date"]=s.GpuDriverDate,["months"]=gmonths,["url"]=driverUrl },["laptop"]=s.Laptop };}
            case "boost.state":return new JsonObject { ["active"]=Tweaks.HasBackup(),["count"]=Tweaks.AppliedCount() };
            case "games.launch":return Games.Launch(a!["id"]!.ToString());
            case "games.cover":{var b=Games.SteamCover(a!["appid"]?.ToString(),a["kind"]?.ToString()??"portrait");return new JsonObject { ["uri"]=b==null?null:"data:image/jpeg;base64,"+Convert.ToBase64String(b) };}
            case "games.list":return Games.ListJson(a!["refresh"]?.GetValue<bool>()??false);
            case "games.gpupref":{var exe=a!["exe"]!.ToString();if(Games.ByExe(exe)==null)throw new Exception("Bu oyun listede yok.");return Tweaks.SetGpuPref(exe,a["on"]!.GetValue<bool>());}
            case "games.extra":{var exe=a!["exe"]!.ToString();if(Games.ByExe(exe)==null)throw new Exception("Bu oyun listede yok.");return Tweaks.SetExtraPower(exe,a["on"]!.GetValue<bool>());}
            // The folder must equal, ignoring case, the folder of a listed game and must exist
            // before Explorer is opened on it.
            case "games.folder":{var dir=a!["dir"]!.ToString();if(!Games.List(false).Any(g=>string.Equals(g.Dir,dir,StringComparison.OrdinalIgnoreCase))||!Directory.Exists(dir))throw new Exception("Klasör bulunamadı.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe","\"" +dir+"\""){UseShellExecute=true});return new JsonObject { ["ok"]=true };}
            case "fps.processes":return FpsMeter.Processes();
            case "fps.start":return FpsMeter.Start(a!["pid"]!.GetValue<int>(),a["seconds"]?.GetValue<int>()??60,a["delay"]?.GetValue<int>()??10);
            case "fps.status":return FpsMeter.Status();
            case "fps.cancel":return FpsMeter.Cancel();
            case "fps.history":return FpsMeter.History();
            case "net.start":return Net.Start();
            case "net.status":return Net.Status();
            case "net.cancel":return Net.Cancel();
            // Runs the two resets and a DNS flush in sequence. The log records both reset exit
            // codes, but "ok" reflects only the winsock reset.
            case "net.reset":{var r1=Sys.Run("netsh.exe","winsock reset",30000);var r2=Sys.Run("netsh.exe","int ip reset",30000);Sys.Run("ipconfig.exe","/flushdns",15000);Tweaks.Log($"Ağ yığını sıfırlandı (winsock {r1.code}, ip {r2.code})");return new JsonObject { ["ok"]=r1.code==0 };}
            case "net.flushdns":{var r=Sys.Run("ipconfig.exe","/flushdns",15000);Tweaks.Log("DNS önbelleği temizlendi (çıkış "+r.code+")");return new JsonObject { ["ok"]=r.code==0 };}
            case "cap.start":return Capture.Start(a!["game"]?.ToString(),a["delay"]?.GetValue<int>()??5);
            case "cap.status":return Capture.Status();
            // The game id must be 2 to 20 lowercase letters or digits.
            case "shots.list":{var g=a!["game"]?.ToString();if(g==null||!System.Text.RegularExpressions.Regex.IsMatch(g,@"^[a-z0-9]{2,20}$"))throw new Exception("Geçersiz oyun");return Capture.List(g);}
            case "shots.get":return Capture.Get(a!["id"]?.ToString());
            case "shots.save":return Capture.Save(a!["id"]?.ToString(),a["data"]);
            case "shots.delete":return Capture.Delete(a!["id"]?.ToString());
            case "shots.share":return Capture.Share(a!["id"]?.ToString());
            case "report.export":return Report.Export(true);
            // Refuses unless the machine booted in UEFI mode. Then asks shutdown to restart into
            // firmware setup after 5 seconds; bios.cancel can abort it within that window.
            case "bios.reboot":if(!Sys.Get(false).Uefi)throw new Exception("Bu bilgisayar UEFI modunda değil; BIOS'a Del/F2 tuşuyla gir.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe","/r /fw /t 5 /c \"FPS GARAJI: BIOS'a yeniden başlatılıyor\"") { UseShellExecute=false,CreateNoWindow=true });return new JsonObject { ["ok"]=true };
            // /a aborts a pending shutdown; the exit code is ignored and "ok" is always true.
            case "bios.cancel":Sys.Run("shutdown.exe","/a",120000);return new JsonObject { ["ok"]=true };
            // Accepts only absolute https URLs whose host equals an AllowedHosts entry or ends
            // with a dot plus an entry. A subdomain of an entry passes, but a host that merely
            // ends with the same letters does not.
            case "open.url":{if(!Uri.TryCreate(a!["url"]!.ToString(),UriKind.Absolute,out var uri)||uri.Scheme!="https"||!AllowedHosts.Any(h=>uri.Host==h||uri.Host.EndsWith("."+h)))throw new Exception("Bu bağlantıya izin verilmiyor.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute=true });return new JsonObject { ["ok"]=true };}
            // Allows only an ms-settings page named with lowercase letters and hyphens, or exactly
            // one Defender URI.
            case "open.settings":{var u=a!["uri"]!.ToString();if(!System.Text.RegularExpressions.Regex.IsMatch(u,@"^(ms-settings:[a-z\-]+|windowsdefender://coreisolation)$"))throw new Exception("izin yok");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute=true });return new JsonObject { ["ok"]=true };}
            case "open.logs":Directory.CreateDirectory(Tweaks.Dir);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe","\"" +Tweaks.Dir+"\"") { UseShellExecute=true });return new JsonObject { ["ok"]=true };
            case "restore.open":System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rstrui.exe") { UseShellExecute=true });return new JsonObject { ["ok"]=true };
            // Any command not matched above throws, including names in Free or Locked that have no
            // case here.
            default:throw new Exception("Bilinmeyen komut: "+cmd);
        }
    }
    /// <summary>
    /// Host list read only by the open.url case.
    /// </summary>
    static readonly string[] AllowedHosts={"nvidia.com","amd.com","intel.com.tr","intel.com","steampowered.com","instagram.com","youtube.com","microsoft.com","gigabyte.com","msi.com","asus.com","asrock.com","google.com","dortanex.com","github.com","youtu.be","tiktok.com","kick.com","twitch.tv","x.com","twitter.com"};
    public static readonly string Version=((Asm.GetName().Version is {} v)?v.ToString(3):"2.0.0");
}
