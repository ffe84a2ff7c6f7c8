namespace LanlaRo.Hardware.Zvt;

/// <summary>
/// Rohdaten-Log im Anwenderordner: jede Zeile wird mit Zeitstempel angehängt.
/// </summary>
public sealed class ZvtFileTrace : IZvtTrace
{
    /// <summary>Wird die Datei größer, wird sie gelöscht und neu begonnen.</summary>
    private const long MaxBytes = 1_048_576;
    private readonly string _path;
    /// <summary>
    /// The lock is static, so all instances share it and never interleave writes to one file.
    /// </summary>
    private static readonly object Gate = new();

    public ZvtFileTrace(string? path = null)
        => _path = path ?? DefaultPath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dorsalor", "zvt-log.txt");

    public void Line(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The size is checked before the append, so the file can grow slightly past 1 MiB
                // before it is reset.
                if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
                    File.Delete(_path);
                File.AppendAllText(_path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}");
            }
        }
        catch { /* die Aufzeichnung darf NIE den Kassenbetrieb stören */ }
    }
}

/// <summary>In-Memory-Log — fuer die Tests.</summary>
public sealed class ZvtMemoryTrace : IZvtTrace
{
    public List<string> Lines { get; } = new();
    public void Line(string text) { lock (Lines) Lines.Add(text); }
}
