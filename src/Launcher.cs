/*
 * Upgrades an installed desktop client in place. Locate finds a candidate client and Identify
 * accepts it only when the SHA-256 hashes of both its executable and its app.asar match a line of
 * the embedded baseline list. Upgrade then extracts the embedded scripts to a fresh temporary
 * folder and RunUpdater has the client run them in Node mode. WaitForInstallation polls for the
 * result file the scripts name. A named mutex lets only one helper run at a time.
 * AssertPhysicalPath rejects reparse points on every path used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Launcher {
  private const string ClientName = "GalvoVio.exe";
  private const string Title = "微笑工坊增量升级助手";
  /// <summary>
  /// Every name here must exist as a manifest resource. Upgrade extracts exactly this list and,
  /// during cleanup, deletes exactly this list.
  /// </summary>
  private static readonly string[] Resources = {
    "run.cjs", "online-update.cjs", "delta-update.cjs", "update-download.cjs", "update-install.cjs", "update-install-worker.cjs", "update-install.ps1", "update-public.pem"
  };
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  [STAThread]
  private static int Main(string[] args) {
    Console.OutputEncoding = new UTF8Encoding(false);
    Console.Title = Title;
    // Ctrl+C is swallowed, so the process keeps going through the updater run and the
    // scratch-folder cleanup.
    Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; };
    try {
      // Serialize independent upgrade helpers.
      using (Mutex mutex = new Mutex(false, "Local\\GalvoVioLegacyUpgrade")) {
        bool locked;
        // A zero timeout makes this a non-blocking try. An abandoned mutex means a previous holder
        // ended without releasing it, so ownership passes here and counts as acquired.
        try { locked = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { locked = true; }
        if (!locked) throw new InvalidOperationException("升级助手已在运行。");
        try { return Upgrade(args); } finally { mutex.ReleaseMutex(); }
      }
    } catch (Exception problem) {
      Console.Error.WriteLine(problem.Message);
      // A message box is shown only when there are no arguments, that is, when the helper was
      // double-clicked rather than given a dropped file.
      if (args.Length == 0) MessageBox.Show(problem.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  private static int Upgrade(string[] args) {
    string isolated = null;
    if (args.Length > 1) throw new InvalidOperationException("请拖入一个 GalvoVio.exe，或双击运行。");
    string[] roots = isolated == null ? UpdateRoots() : new[] { Path.Combine(isolated, "updates") };
    Installation installed = Locate(args.Length == 0 ? null : args[0], roots);
    // Null means the user cancelled the file dialog, which is treated as a normal exit.
    if (installed == null) return 0;
    Console.WriteLine("已识别微笑工坊 " + installed.Version + "（修订 " + installed.Revision + "）。");

    // Extract the helper scripts outside the update data root.
    string scratchRoot = Path.GetFullPath(isolated ?? Path.GetTempPath());
    // This checks the temp root before anything is created under it. The new folder is checked
    // again once it exists.
    AssertPhysicalPath(scratchRoot);
    string scratch = Path.Combine(scratchRoot, "smile-incremental-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(scratch);
    try {
      AssertPhysicalPath(scratch);
      foreach (string name in Resources) {
        using (Stream input = Resource(name))
        using (FileStream output = new FileStream(Path.Combine(scratch, name), FileMode.CreateNew)) input.CopyTo(output);
      }
      string result = RunUpdater(installed, scratch, isolated);
      WaitForInstallation(result, installed.UpdateRoot);
      return 0;
    } finally {
      AssertPhysicalPath(scratch);
      foreach (string name in Resources) File.Delete(Path.Combine(scratch, name));
      // The delete is non-recursive, so it succeeds only if nothing besides the extracted files
      // remains in the folder.
      Directory.Delete(scratch);
    }
  }

  private static string[] UpdateRoots() {
    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    return new[] {
      Path.Combine(appData, "GalvoVio\\online-updates\\release"),
      Path.Combine(appData, "galvovio-desktop\\online-updates\\release")
    };
  }

  /// <summary>
  /// The search order is: the executable recorded in the roots' state files, the copy next to this
  /// helper, the per-user Programs folder, running client processes, and finally a file dialog.
  /// knownRoots maps each recorded executable to the update root whose state file named it.
  /// Unreadable or malformed state files are skipped silently.
  /// </summary>
  private static Installation Locate(string explicitPath, string[] roots) {
    string recorded = null;
    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    Dictionary<string, string> knownRoots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (string root in roots) {
      try {
        string state = Path.Combine(root, "state-v3.json");
        // state-v3.json is preferred, and state.json is read only when the v3 file is absent.
        if (!File.Exists(state)) state = Path.Combine(root, "state.json");
        if (!File.Exists(state)) continue;
        AssertPhysicalPath(state);
        Dictionary<string, object> values = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(state));
        object executable;
        if (values.TryGetValue("stableExecutable", out executable) && executable is string && Path.IsPathRooted((string)executable)) {
          string candidate = Path.GetFullPath((string)executable);
          knownRoots[candidate] = root;
          // When several roots record an executable, the first root in order supplies the
          // preferred candidate.
          if (recorded == null) recorded = candidate;
        }
      } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
    }
    if (explicitPath == null) {
      string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      string[] candidates = { recorded, Path.Combine(baseDirectory, ClientName), Path.Combine(localAppData, "Programs\\GalvoVio", ClientName) };
      foreach (string candidate in candidates) {
        Installation installation = Identify(candidate, roots[0], knownRoots);
        if (installation != null) return installation;
      }
      foreach (Process process in Process.GetProcessesByName("GalvoVio")) using (process) {
        string running;
        // Reading MainModule can fail for processes of another bitness or with higher rights.
        // Those processes are skipped.
        try { running = process.MainModule.FileName; }
        catch (Win32Exception) { continue; }
        catch (InvalidOperationException) { continue; }
        Installation installation = Identify(running, roots[0], knownRoots);
        if (installation != null) return installation;
      }
      using (OpenFileDialog dialog = new OpenFileDialog()) {
        dialog.Title = "选择原来的微笑工坊客户端";
        dialog.Filter = "GalvoVio.exe|GalvoVio.exe";
        if (dialog.ShowDialog() != DialogResult.OK) return null;
        explicitPath = dialog.FileName;
      }
    }
    Installation explicitInstallation = Identify(explicitPath, roots[0], knownRoots);
    // Reached both for a dropped file and for a dialog choice that fails identification.
    if (explicitInstallation == null) throw new InvalidOperationException("请选择 0.7.6 至 0.7.15 的正式客户端，程序文件需与发行清单一致。");
    return explicitInstallation;
  }

  /// <summary>
  /// Returns null unless the file is named GalvoVio.exe and has resources\app.asar beside it.
  /// </summary>
  private static Installation Identify(string file, string defaultRoot, Dictionary<string, string> knownRoots) {
    if (string.IsNullOrEmpty(file) || !File.Exists(file) || !string.Equals(Path.GetFileName(file), ClientName, StringComparison.OrdinalIgnoreCase)) return null;
    file = Path.GetFullPath(file);
    string asar = Path.Combine(Path.GetDirectoryName(file), "resources\\app.asar");
    if (!File.Exists(asar)) return null;
    AssertPhysicalPath(file);
    AssertPhysicalPath(asar);
    string hash = Hash(file);
    using (StreamReader reader = new StreamReader(Resource("baselines.txt"))) {
      string line;
      while ((line = reader.ReadLine()) != null) {
        string[] baseline = line.Split(' ');
        // Each baseline line is "version revision exeHash asarHash" with single spaces. Any other
        // field count is skipped. Thanks to short-circuiting, the asar is hashed only for lines
        // whose executable hash already matches.
        if (baseline.Length != 4 || baseline[2] != hash || baseline[3] != Hash(asar)) continue;
        string remembered;
        // An executable recorded in a state file keeps that file's root. Otherwise it falls back
        // to the first update root.
        return new Installation { Path = file, Version = baseline[0], Revision = baseline[1], UpdateRoot = knownRoots.TryGetValue(file, out remembered) ? remembered : defaultRoot };
      }
    }
    return null;
  }

  private static string RunUpdater(Installation installed, string scratch, string isolated) {
    AssertPhysicalPath(installed.UpdateRoot);
    ProcessStartInfo startInfo = new ProcessStartInfo(installed.Path);
    // Passes the run.cjs path, the client path, the update root and the revision, plus "isolated"
    // when an isolated folder is set. The revision is unquoted, so it must contain no spaces.
    startInfo.Arguments = Quote(Path.Combine(scratch, "run.cjs")) + " " + Quote(installed.Path) + " " + Quote(installed.UpdateRoot) + " " + installed.Revision + (isolated == null ? "" : " isolated");
    startInfo.UseShellExecute = false;
    startInfo.RedirectStandardOutput = true;
    startInfo.RedirectStandardError = true;
    startInfo.StandardOutputEncoding = Encoding.UTF8;
    startInfo.StandardErrorEncoding = Encoding.UTF8;
    // This Electron variable makes the client executable act as plain Node and run run.cjs instead
    // of opening its window.
    startInfo.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
    string result = null;
    string failure = null;
    using (Process process = new Process()) {
      process.StartInfo = startInfo;
      process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
        if (e.Data == null) return;
        // 13 is the length of "SMILE_RESULT=". If several such lines arrive, the last one wins.
        // All other stdout lines are echoed.
        if (e.Data.StartsWith("SMILE_RESULT=", StringComparison.Ordinal)) result = e.Data.Substring(13);
        else Console.WriteLine(e.Data);
      };
      // Only the last stderr line is kept, and it becomes the error message when the run fails.
      process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) failure = e.Data; };
      process.Start();
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      // The parameterless wait also waits for both redirected streams to reach end of file, so
      // result and failure are final here.
      process.WaitForExit();
      if (process.ExitCode != 0 || string.IsNullOrEmpty(result)) throw new InvalidOperationException(failure ?? "未能准备升级。");
    }
    return result;
  }

  private static void WaitForInstallation(string result, string root) {
    result = Path.GetFullPath(result);
    string boundary = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
    if (!result.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(result) != "result.json") throw new InvalidOperationException("安装回执位置无效。");
    Stopwatch watch = Stopwatch.StartNew();
    // Polls every 300 ms for up to five minutes. The first time the file is found decides success
    // or failure; it is never re-read.
    while (watch.Elapsed < TimeSpan.FromMinutes(5)) {
      if (File.Exists(result)) {
        AssertPhysicalPath(result);
        Dictionary<string, object> values = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
        object verified;
        // Only a JSON boolean true counts. A string "true" or a number falls through to the error
        // branch.
        if (values.TryGetValue("restartVerified", out verified) && true.Equals(verified)) {
          Console.WriteLine("已更新到 " + values["version"] + "，新版已启动。");
          return;
        }
        object failure;
        throw new InvalidOperationException(values.TryGetValue("error", out failure) ? "升级未完成：" + failure : "升级未取得新版启动确认。");
      }
      Thread.Sleep(300);
    }
    throw new InvalidOperationException("尚未收到新版启动确认。请查看客户端窗口。");
  }

  private static string Quote(string value) { return "\"" + value + "\""; }

  private static void AssertPhysicalPath(string file) {
    // Reject reparse points in every existing path component.
    for (string current = Path.GetFullPath(file); current != null; current = Path.GetDirectoryName(current)) {
      if (File.Exists(current) || Directory.Exists(current)) {
        FileAttributes attributes = File.GetAttributes(current);
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("升级路径包含目录链接：" + current);
      }
    }
  }

  private static string Hash(string file) {
    using (FileStream stream = File.OpenRead(file))
    using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }

  private static Stream Resource(string file) {
    // Resources are looked up by bare file name, so they must be embedded under exactly that name.
    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file);
    if (stream == null) throw new InvalidOperationException("升级助手缺少文件：" + file);
    return stream;
  }

  private sealed class Installation { internal string Path; internal string Version; internal string Revision; internal string UpdateRoot; }
}
