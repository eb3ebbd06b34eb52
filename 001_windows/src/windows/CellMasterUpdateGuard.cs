/*
 * Checks, before an update, that older version folders under the two Cell Master install roots in
 * the user's local Programs directory may be removed, returning 0 if so and printing a reason with
 * exit code 10 if not. Main requires the arguments to name exactly those roots, refuses while a
 * listed process runs from inside them, then calls Validate on each known old version folder; the
 * first exception ends the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal class UpdateGuard {
  /// <summary>
  /// Old "app-" folder versions of the phone root; a version absent on disk is skipped by Validate.
  /// </summary>
  public static readonly string[] Versions = new string[] {"1.0.3","1.0.4","1.0.5","1.0.6","1.0.7","1.0.8","1.0.9","1.1.0","1.1.1","1.1.2","1.1.3","1.1.4","1.1.5","1.1.6","1.1.7","1.1.8","1.1.9","1.1.10"};
  /// <summary>
  /// Resolves both to absolute paths, drops trailing backslashes and ignores case, so
  /// "C:\Programs\X\" equals "c:\programs\x".
  /// </summary>
  static bool Same(string a, string b) {
    return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
  }

  static bool Linked(string p) {
    return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;
  }

  /// <summary>
  /// Returns quietly when the folder is absent; otherwise throws unless neither it nor its root is
  /// a reparse point, its package.json exists, is at most 1 MiB and names expected, and no
  /// resources\app\runtime folder exists.
  /// </summary>
  static void Validate(string root, string version, string expected) {
    var dir = Path.Combine(root, "app-" + version);
    if (!Directory.Exists(dir)) return;
    if (Linked(root) || Linked(dir)) throw new Exception("La carpeta anterior contiene enlaces; se conserva para revisión manual.");
    var package = Path.Combine(dir, "resources", "app", "package.json");
    if (!File.Exists(package) || new FileInfo(package).Length > 1048576) throw new Exception("No se pudo verificar la versión anterior; no se eliminará.");
    // Depth-first walk; a linked folder throws before it is pushed, so the walk never follows a
    // link.
    var toCheck = new Stack<string>(); toCheck.Push(dir);
    while (toCheck.Count > 0) {
      var current = toCheck.Pop();
      foreach (var branch in Directory.GetDirectories(current)) {
        if (Linked(branch)) throw new Exception("Se encontraron enlaces en la versión anterior; no se eliminará.");
        toCheck.Push(branch);
      }
      foreach (var file in Directory.GetFiles(current)) {
        if (Linked(file)) throw new Exception("Se encontraron enlaces en la versión anterior; no se eliminará.");
      }
    }
    var metadata = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(package));
    if (!metadata.ContainsKey("name") || Convert.ToString(metadata["name"]) != expected) throw new Exception("La carpeta anterior no pertenece a Cell Master; se conserva.");
    if (Directory.Exists(Path.Combine(dir, "resources", "app", "runtime"))) throw new Exception("Se encontró una sesión local antigua; se conserva para revisión manual.");
  }

  private static int Main(string[] args) {
    try {
      string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
      string phoneRoot = Path.Combine(programs, "CellMasterProUSB");
      string pcRoot = Path.Combine(programs, "CellMasterWhatsAppPC");
      // Exactly two arguments, phone root first, then PC root.
      if (args.Length != 2 || !Same(args[0], phoneRoot) || !Same(args[1], pcRoot)) throw new Exception("Ruta de actualización inválida.");
      string[] names = new string[] { "CellMasterPro", "CellMasterWhatsAppPC", "cellmaster-whatsapp-pc" };
      foreach (var name in names) foreach (var process in Process.GetProcessesByName(name)) {
        using (process) {
          try {
            // Any exception in this block, the path match included, becomes the same message, so a
            // process whose MainModule cannot be read also blocks the update.
            var path = process.MainModule.FileName;
            // The appended backslash stops a sibling folder whose name merely starts with the root
            // name from matching.
            if (path.StartsWith(phoneRoot + "\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(pcRoot + "\\", StringComparison.OrdinalIgnoreCase)) throw new Exception("Cierra todas las ventanas de Cell Master y WhatsApp PC antes de actualizar.");
          } catch (Exception) { throw new Exception("Cierra Cell Master y WhatsApp PC antes de actualizar. No se cerrarán automáticamente."); }
        }
      }
      foreach (var version in Versions) Validate(phoneRoot, version, "cellmaster-pro-desktop");
      Validate(pcRoot, "0.1.0", "cellmaster-whatsapp-pc");
      Validate(pcRoot, "0.1.1", "cellmaster-whatsapp-pc");
      return 0;
    } catch (Exception ex) { Console.WriteLine(ex.Message); return 10; }
  }
}
