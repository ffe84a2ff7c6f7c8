namespace LanlaRo.Hardware.Zvt;

// Where agent log lines and lifecycle milestones go.
public interface IZvtTrace
{
    /// <summary>
    /// Receives single log lines; no level or timestamp is passed in.
    /// </summary>
    void Line(string text);
}
