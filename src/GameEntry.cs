namespace DortaNex;

public class GameEntry {
  public string Id, Name, Launcher;
  /// <summary>
  /// FpsMeter matches a process by an equal Exe path or a path under Dir, ignoring case.
  /// </summary>
  public string Dir, Exe;          // tespit için kurulu klasör/ana exe
  public string SteamAppId, ProfileId; // asıl oynatılacak kimlik (launcher'a verilen)
  public string LaunchUri;          // ör. com.epicgames.launcher://apps/<id>?action=launch&silent=true
  public string LaunchExe, LaunchArgs; // ör. RiotClientServices.exe --launch-product=league_of_legends --launch-patchline=live
}
