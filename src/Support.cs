/*
 * Checks a GitHub releases endpoint for a newer version, downloads the release zip, verifies it
 * against the SHA-256 digest that release publishes, and hands the file swap to a generated cmd
 * script that waits for this process to exit. It also fetches announcements, sends support
 * requests and builds mailto drafts. CheckUpdate caches its result for six hours in shared static
 * fields. InstallUpdate and Download write progress text to updState, which UpdateState returns so
 * a caller can poll it. Pad normalises version strings so Version.TryParse accepts single-number
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DortaNex;

internal static class Support
{
	public const string Mail = "iletisim@site.example";

	public const string Site = "https://site.example/";

	private const string ReleaseApi = "https://api.github.com/repos/example-owner/example-app/releases/latest";

	/// <summary>
	/// Cached result of the last CheckUpdate, whether it succeeded or failed; updAt records when it
	/// was stored.
	/// </summary>
	private static JsonNode? upd;

	private static DateTime updAt;

	/// <summary>
	/// Progress text for InstallUpdate. It is reset to null on failure or a dry run, and is left at
	/// the restart message otherwise.
	/// </summary>
	private static string? updState;

	private const string Mirror = "https://site.example/indir/DortaNex.zip";

	public static JsonNode? CheckUpdate(bool force = false)
	{
		// The cache is served for under six hours unless force is set, and this includes a cached
		// failure. A deep clone is returned here so callers cannot change the cached node.
		if (upd != null && !force && (DateTime.Now - updAt).TotalHours < 6.0)
		{
			return upd.DeepClone();
		}
		string current = Bridge.Version;
		try
		{
			using HttpClient httpClient = new HttpClient();
			httpClient.Timeout = TimeSpan.FromSeconds(10.0);
			httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("DortaNex/" + current);
			httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
			JsonNode? release = JsonNode.Parse(httpClient.GetStringAsync(ReleaseApi).GetAwaiter().GetResult());
			// Takes the first run of up to four dot-separated numbers from the tag, so v2.3.1
			// gives 2.3.1. With no digits, latest is empty and Pad turns it into 0.0.
			string latest = Regex.Match(release?["tag_name"]?.ToString() ?? "", "\\d+(\\.\\d+){0,3}").Value;
			string notes = (release?["body"]?.ToString() ?? "").Trim();
			// newer is true only when both versions parse and latest is strictly greater. Notes
			// over 600 characters are cut to 600 plus an ellipsis.
			upd = new JsonObject
			{
				["ok"] = true,
				["current"] = current,
				["latest"] = latest,
				["newer"] = (Version.TryParse(Pad(latest), out var latestVersion) && Version.TryParse(Pad(current), out var currentVersion) && latestVersion > currentVersion),
				["url"] = Site,
				["notes"] = ((notes.Length > 600) ? (notes.Substring(0, 600) + "...") : notes)
			};
		}
		catch (Exception ex)
		{
			// A network or parse failure is cached like a success, so the check is not retried for
			// six hours unless forced.
			upd = new JsonObject
			{
				["ok"] = false,
				["current"] = current,
				["newer"] = false,
				["error"] = ex.Message
			};
		}
		updAt = DateTime.Now;
		return upd;
	}

	public static JsonNode? UpdateState()
	{
		return new JsonObject { ["state"] = updState };
	}

	private static void Download(HttpClient http, string url, string file, string label)
	{
		using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		using HttpResponseMessage httpResponseMessage = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token).GetAwaiter().GetResult();
		httpResponseMessage.EnsureSuccessStatusCode();
		// Without a Content-Length header total is 0. That switches the progress text to megabytes
		// only and skips the length check at the end.
		long total = httpResponseMessage.Content.Headers.ContentLength ?? 0;
		long received = 0L;
		using (Stream stream = httpResponseMessage.Content.ReadAsStream())
		{
			using FileStream destination = File.Create(file);
			byte[] buffer = new byte[81920];
			while (true)
			{
				Task<int> task = stream.ReadAsync(buffer, 0, buffer.Length);
				// Each read gets its own 25-second wait, separate from HttpClient.Timeout. On
				// expiry the token is cancelled and a TimeoutException is thrown, which
				// InstallUpdate treats as a connection problem.
				if (!task.Wait(TimeSpan.FromSeconds(25.0)))
				{
					cancellationTokenSource.Cancel();
					throw new TimeoutException("25 saniyedir veri gelmiyor");
				}
				int read = task.Result;
				if (read <= 0)
				{
					break;
				}
				destination.Write(buffer, 0, read);
				received += read;
				// Example: 5,242,880 of 10,485,760 bytes gives "label %50 (5 / 10 MB)". The MB
				// values use integer division by 1,048,576, so they round down.
				updState = ((total > 0) ? $"{label} %{received * 100 / total} ({received / 1048576} / {total / 1048576} MB)" : $"{label} {received / 1048576} MB");
			}
		}
		// When the length was known, a shorter body counts as an interrupted download.
		if (total > 0 && received != total)
		{
			throw new IOException("İndirme yarıda kesildi");
		}
	}

	/// <summary>
	/// Removes leftover update folders and scripts from earlier runs in the temp directory. Every
	/// failure, such as a file still in use, is swallowed so cleanup cannot stop an install.
	/// </summary>
	private static void CleanupOldUpdates(string tmp)
	{
		try
		{
			foreach (string directory in Directory.EnumerateDirectories(tmp, "fpsg_guncelleme*"))
			{
				try
				{
					Directory.Delete(directory, recursive: true);
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
		try
		{
			foreach (string script in Directory.EnumerateFiles(tmp, "fpsg_guncelle_*.cmd"))
			{
				try
				{
					File.Delete(script);
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
	}

	public static JsonNode? InstallUpdate()
	{
		string current = Bridge.Version;
		string exePath = Environment.ProcessPath ?? throw new Exception("Program konumu bulunamadı.");
		string tmp = Path.GetTempPath();
		// The timestamp plus process id keeps folder and script names unique per run. The name
		// prefixes match the patterns CleanupOldUpdates deletes on a later run.
		string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Environment.ProcessId;
		string folder = Path.Combine(tmp, "fpsg_guncelleme_" + stamp);
		try
		{
			updState = "Sürüm bilgisi alınıyor...";
			using HttpClient http = new HttpClient();
			// This client downloads the whole package, so it gets a much longer timeout than the
			// one in CheckUpdate.
			http.Timeout = TimeSpan.FromMinutes(15.0);
			http.DefaultRequestHeaders.UserAgent.ParseAdd("DortaNex/" + current);
			http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
			JsonNode? release = JsonNode.Parse(http.GetStringAsync(ReleaseApi).GetAwaiter().GetResult());
			string latest = Regex.Match(release?["tag_name"]?.ToString() ?? "", "\\d+(\\.\\d+){0,3}").Value;
			// Installs only when the tag is strictly newer than the running version. An unparsable
			// tag also ends up in this branch.
			if (!Version.TryParse(Pad(latest), out var latestVersion) || !Version.TryParse(Pad(current), out var currentVersion) || !(latestVersion > currentVersion))
			{
				throw new Exception("Zaten son sürümü kullanıyorsun.");
			}
			JsonArray? assets = release?["assets"] as JsonArray;
			JsonNode? asset = assets?.FirstOrDefault(item => item?["name"]?.ToString() == "DortaNex.zip");
			if (asset == null)
			{
				throw new Exception("Güncelleme dosyası bulunamadı.");
			}
			string assetUrl = asset["browser_download_url"]?.ToString() ?? "";
			// The digest must be "sha256:" followed by 64 hex characters, and the URL must sit
			// under the expected release path. Otherwise the install stops before any download.
			string digest = (asset["digest"]?.ToString() ?? "").Replace("sha256:", "").ToLowerInvariant();
			if (!assetUrl.StartsWith("https://github.com/example-owner/example-app/releases/download/") || digest.Length != 64)
			{
				throw new Exception("Güncelleme doğrulanamadı; site.example'dan elle indir.");
			}
			// Cleanup runs before this run's folder is created, so the new folder is not removed.
			CleanupOldUpdates(tmp);
			Directory.CreateDirectory(folder);
			string zipPath = Path.Combine(folder, "DortaNex.zip");
			string? hash = null;
			Exception? lastError = null;
			(string, string)[] sources = new (string, string)[2]
			{
				(assetUrl, "İndiriliyor..."),
				(Mirror, "Yedek adresten indiriliyor...")
			};
			// Tries the release asset first and then the mirror, checking both against the digest
			// from the release. The loop breaks at the first file whose hash matches; otherwise
			// lastError holds the most recent failure.
			for (int i = 0; i < sources.Length; i++)
			{
				var (url, label) = sources[i];
				try
				{
					updState = label;
					Download(http, url, zipPath, label);
					updState = "Doğrulanıyor...";
					using (FileStream input = File.OpenRead(zipPath))
					{
						hash = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
					}
					if (hash == digest)
					{
						break;
					}
					Tweaks.Log("Güncelleme dosyası (" + new Uri(url).Host + ") özeti uyuşmadı, diğer adres denenecek");
					lastError = new Exception("İndirilen dosya doğrulanamadı (özet uyuşmuyor). Güvenlik için kurulmadı.");
					hash = null;
				}
				catch (Exception downloadError)
				{
					lastError = downloadError;
					hash = null;
					Tweaks.Log("Güncelleme indirilemedi (" + new Uri(url).Host + "): " + downloadError.Message);
				}
			}
			// hash equals digest only if some source verified. Timeout, HTTP, IO and cancellation
			// errors become a generic connectivity message; any other error keeps its own message.
			if (hash != digest)
			{
				throw new Exception((lastError is TimeoutException || lastError is HttpRequestException || lastError is IOException || lastError is TaskCanceledException) ? "Güncelleme indirilemedi: internet bağlantın GitHub'a ulaşmakta zorlanıyor. Siteden elle indirebilirsin." : (lastError?.Message ?? "Güncelleme indirilemedi."));
			}
			string newExe = Path.Combine(folder, "DortaNex_yeni.exe");
			// Extracts the executable only if an entry's full name matches it case-insensitively,
			// and aborts when none does. The guide is extracted from any entry whose path ends in
			// the guide path, with backslashes normalised.
			using (ZipArchive zipArchive = ZipFile.OpenRead(zipPath))
			{
				(zipArchive.Entries.FirstOrDefault(x => x.FullName.Equals("DortaNex.exe", StringComparison.OrdinalIgnoreCase)) ?? throw new Exception("Pakette DortaNex.exe yok.")).ExtractToFile(newExe, overwrite: true);
				ZipArchiveEntry? guideEntry = zipArchive.Entries.FirstOrDefault(x => x.FullName.Replace('\\', '/').EndsWith("Belgeler/KULLANIM_KILAVUZU.txt", StringComparison.OrdinalIgnoreCase));
				guideEntry?.ExtractToFile(Path.Combine(folder, "KULLANIM_KILAVUZU.txt"), overwrite: true);
			}
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(newExe);
			if (!Version.TryParse(versionInfo.FileVersion ?? "", out var fileVersion) || fileVersion.Major * 100 + fileVersion.Minor != latestVersion.Major * 100 + latestVersion.Minor)
			{
				throw new Exception("İndirilen programın sürümü beklenenle aynı değil; kurulmadı.");
			}
			string guidePath = Path.Combine(Path.GetDirectoryName(exePath)!, "Belgeler", "KULLANIM_KILAVUZU.txt");
			string script = Path.Combine(tmp, "fpsg_guncelle_" + stamp + ".cmd");
			// The script polls tasklist for this process id, waiting about a second per loop with
			// ping, until the process exits. It then backs up the current exe into the update
			// folder and copies the new exe over it, jumping to the error label if that copy
			// fails. It copies the guide only when both the extracted file and the target folder
			// exist, relaunches the program on either path, removes the folder and deletes itself.
			// The file is UTF-8 without a BOM to match chcp 65001.
			File.WriteAllText(script, string.Join("\r\n", "@echo off", "chcp 65001 >nul", ":bekle", $"\"%SystemRoot%\\System32\\tasklist.exe\" /NH /FI \"PID eq {Environment.ProcessId}\" | \"%SystemRoot%\\System32\\find.exe\" \" {Environment.ProcessId} \" >nul && (\"%SystemRoot%\\System32\\ping.exe\" -n 2 127.0.0.1 >nul & goto bekle)", $"copy /y \"{exePath}\" \"{Path.Combine(folder, "DortaNex_eski.exe")}\" >nul", $"copy /y \"{newExe}\" \"{exePath}\" >nul || goto hata", (File.Exists(Path.Combine(folder, "KULLANIM_KILAVUZU.txt")) && Directory.Exists(Path.GetDirectoryName(guidePath))) ? ("copy /y \"" + Path.Combine(folder, "KULLANIM_KILAVUZU.txt") + "\" \"" + guidePath + "\" >nul") : "rem", "start \"\" \"" + exePath + "\"", "goto temizle", ":hata", "start \"\" \"" + exePath + "\"", ":temizle", "rd /s /q \"" + folder + "\" 2>nul", "(goto) 2>nul & del \"%~f0\""), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
			// When this variable is "1", everything up to the script is prepared but nothing is
			// started, and the paths are returned for inspection.
			if (Environment.GetEnvironmentVariable("FPSG_UPD_DRYRUN") == "1")
			{
				updState = null;
				return new JsonObject
				{
					["ok"] = true,
					["dry"] = true,
					["version"] = latest,
					["bat"] = script,
					["exe"] = newExe,
					["exeVersion"] = versionInfo.FileVersion
				};
			}
			Tweaks.Log($"Güncelleme indirildi ve doğrulandı ({current} -> {latest}); program yeniden başlatılıyor");
			// The script has to start before this process exits, because its wait loop looks for
			// this process id.
			Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = tmp
			});
			updState = "Yeniden başlatılıyor...";
			// Exit is delayed by 1.2 seconds so the result can be returned first. The script then
			// sees the id disappear and swaps the files.
			Task.Run(async () =>
			{
				await Task.Delay(1200);
				Environment.Exit(0);
			});
			return new JsonObject
			{
				["ok"] = true,
				["version"] = latest
			};
		}
		catch (Exception ex)
		{
			// Clears the progress text and rethrows only the message, which drops the original
			// exception type and stack.
			updState = null;
			Tweaks.Log("Güncelleme kurulamadı: " + ex.Message);
			throw new Exception(ex.Message);
		}
	}

	public static JsonNode Announcements()
	{
		try
		{
			// A non-200 status, a null parse result or an exception all give the same fallback
			// with ok false and an empty list.
			var (status, text) = LicNet.Send("/duyuru", null, 8);
			return ((status == 200) ? JsonNode.Parse(text) : null) ?? new JsonObject
			{
				["ok"] = false,
				["duyurular"] = new JsonArray()
			};
		}
		catch
		{
			return new JsonObject
			{
				["ok"] = false,
				["duyurular"] = new JsonArray()
			};
		}
	}

	/// <summary>
	/// Appends ".0" to a single-number version because Version.TryParse needs at least two parts;
	/// empty input becomes "0.0". For example "3" becomes "3.0", and "2.1" is returned unchanged.
	/// </summary>
	private static string Pad(string v)
	{
		string version = string.IsNullOrEmpty(v) ? "0.0" : v;
		if (!version.Contains('.'))
		{
			return version + ".0";
		}
		return version;
	}

	public static JsonNode? Send(JsonNode? a)
	{
		// Any kind other than tasi is sent as sorun.
		string kind = ((a?["kind"]?.ToString() == "tasi") ? "tasi" : "sorun");
		// sys defaults to true when absent. GetValue<bool> throws if the value is present but is
		// not a boolean.
		bool includeSys = a?["sys"]?.GetValue<bool>() ?? true;
		// Only the first 12 characters of the machine id are sent.
		JsonObject payload = new JsonObject
		{
			["kind"] = kind,
			["email"] = (a?["email"]?.ToString() ?? ""),
			["note"] = (a?["note"]?.ToString() ?? ""),
			["order"] = (a?["order"]?.ToString() ?? ""),
			["version"] = Bridge.Version,
			["premium"] = License.IsActive(),
			["mid"] = License.MachineId().Substring(0, 12)
		};
		if (kind == "tasi")
		{
			string? key = a?["key"]?.ToString();
			// Uses the supplied key if it passes the format check, then the stored key, then an
			// empty string.
			payload["key"] = (License.LooksValid(key) ? License.Normalize(key) : (License.CurrentKey() ?? ""));
		}
		if (includeSys)
		{
			SysInfo sysInfo = Sys.Get(false);
			payload["sys"] = new JsonObject
			{
				["Windows"] = $"{sysInfo.Os} (build {sysInfo.Build})",
				["İşlemci"] = sysInfo.Cpu,
				["Ekran kartı"] = $"{sysInfo.Gpu} · sürücü {sysInfo.GpuDriverFriendly}",
				["Anakart"] = $"{sysInfo.BoardVendor} {sysInfo.Board} · BIOS {sysInfo.BiosVersion}",
				["RAM"] = $"{sysInfo.RamGB} GB",
				["Cihaz"] = (sysInfo.Laptop ? "Laptop" : "Masaüstü")
			};
			JsonArray? logs = Tweaks.LogTail(80) as JsonArray;
			// Takes the first ten non-empty lines of the 80-line tail, reverses their order and
			// cuts each to 180 characters.
			JsonNode[] lines = ((logs != null) ? (from x in logs.Select(x => x?.ToString())
					where !string.IsNullOrEmpty(x)
					select x).Take(10).Reverse().Select(x => (JsonNode)((x!.Length > 180) ? x.Substring(0, 180) : x)).ToArray() : null) ?? Array.Empty<JsonNode>();
			payload["log"] = new JsonArray(lines);
		}
		int status;
		JsonNode? response;
		try
		{
			// Transport and JSON parse failures are logged and replaced by a message pointing to
			// the support mail. A server-side error reply is handled below instead.
			var (code, body) = LicNet.Send("/destek", payload.ToJsonString(), 25);
			status = code;
			response = JsonNode.Parse(body);
		}
		catch (Exception ex)
		{
			Tweaks.Log("Destek talebi gönderilemedi: " + ex.Message);
			throw new Exception("Gönderilemedi: internet bağlantını kontrol et ya da " + Mail + " adresine yaz.");
		}
		// Anything other than an explicit ok true counts as failure. The message is the server's
		// error text, or the status code when there is none.
		if (response?["ok"]?.GetValue<bool>() != true)
		{
			throw new Exception(response?["error"]?.ToString() ?? $"Gönderilemedi ({status}).");
		}
		Tweaks.Log((kind == "tasi" ? "Key taşıma talebi" : "Sorun bildirimi") + " gönderildi #" + (response["id"]?.ToString() ?? ""));
		return new JsonObject
		{
			["ok"] = true,
			["id"] = response["id"]?.ToString()
		};
	}

	public static JsonNode MailDraft(string kind, string? key, string? note)
	{
		SysInfo si = Sys.Get(false);
		StringBuilder body = new StringBuilder();
		string subject;
		string? reportPath = null;
		// For tasi the draft needs a valid key, supplied or stored, and throws otherwise; any
		// other kind builds a problem report.
		if (kind == "tasi")
		{
			string? validKey = (License.LooksValid(key) ? License.Normalize(key) : License.CurrentKey());
			if (validKey == null)
			{
				throw new Exception("Geçerli bir key bulunamadı. Key'ini e-postaya kendin yazabilirsin.");
			}
			subject = "Key taşıma talebi";
			body.AppendLine("Merhaba, key'imi yeni bilgisayarıma taşımak istiyorum.").AppendLine();
			body.AppendLine("Key: " + validKey);
			body.AppendLine("Shopier sipariş numarası: (buraya yaz)");
			body.AppendLine("Neden: (format / yeni bilgisayar / parça değişikliği)");
			body.AppendLine().AppendLine("Bu e-posta FPS GARAJI " + Bridge.Version + " tarafından hazırlandı.");
		}
		else
		{
			subject = "Sorun bildirimi - FPS GARAJI " + Bridge.Version;
			try
			{
				// If the report export fails, reportPath stays null, and both the attachment hint
				// and the Explorer step are skipped.
				reportPath = Report.Export(false)["path"]?.ToString();
			}
			catch
			{
			}
			body.AppendLine("Sorun: " + (string.IsNullOrWhiteSpace(note) ? "(ne olduğunu ve ne yaparken olduğunu buraya yaz)" : note.Trim())).AppendLine();
			body.AppendLine("--- Sistem ---");
			body.AppendLine($"Sürüm: {Bridge.Version} · {(License.IsActive() ? "Premium" : "Ücretsiz")}");
			body.AppendLine($"Windows: {si.Os} (build {si.Build})");
			body.AppendLine($"İşlemci: {si.Cpu}");
			body.AppendLine($"Ekran kartı: {si.Gpu} · sürücü {si.GpuDriverFriendly}");
			body.AppendLine($"Anakart: {si.BoardVendor} {si.Board} · BIOS {si.BiosVersion}");
			body.AppendLine($"RAM: {si.RamGB} GB · {(si.Laptop ? "Laptop" : "Masaüstü")}");
			JsonArray? logs = Tweaks.LogTail(80) as JsonArray;
			// Up to eight recent non-empty log lines, reversed; each is cut to 140 characters when
			// appended.
			List<string> recent = ((logs != null) ? (from x in logs.Select(x => x?.ToString())
				where !string.IsNullOrEmpty(x)
				select x!).Take(8).Reverse().ToList() : null) ?? new List<string>();
			if (recent.Count > 0)
			{
				body.AppendLine().AppendLine("--- Son işlemler ---");
				foreach (string line in recent)
				{
					body.AppendLine((line.Length > 140) ? line.Substring(0, 140) : line);
				}
			}
			if (reportPath != null)
			{
				body.AppendLine().AppendLine("Ek: Masaüstündeki " + Path.GetFileName(reportPath) + " dosyasını bu e-postaya ekle.");
			}
		}
		string message = body.ToString();
		// The body is capped at 1700 characters before escaping, which keeps the mailto URI
		// bounded. The cut can fall in the middle of a line.
		if (message.Length > 1700)
		{
			message = message.Substring(0, 1700);
		}
		string mailto = $"mailto:{Mail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(message)}";
		bool opened = false;
		try
		{
			// Shell execution passes the mailto URI to the default mail handler. If that fails it
			// is only logged, and opened stays false.
			Process.Start(new ProcessStartInfo(mailto)
			{
				UseShellExecute = true
			});
			opened = true;
		}
		catch (Exception ex)
		{
			Tweaks.Log("E-posta programı açılamadı: " + ex.Message);
		}
		if (reportPath != null)
		{
			try
			{
				// Opens Explorer with the report file selected so it can be attached by hand;
				// failures are ignored.
				Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + reportPath + "\"")
				{
					UseShellExecute = true
				});
			}
			catch
			{
			}
		}
		Tweaks.Log((kind == "tasi") ? "Key taşıma e-postası hazırlandı" : "Sorun bildirimi e-postası hazırlandı");
		return new JsonObject
		{
			["opened"] = opened,
			["mail"] = Mail,
			["subject"] = subject,
			["body"] = message,
			["report"] = reportPath
		};
	}
}
