/*
 * Contract for named string values that can be read, set or removed; Get may return null.
 */
using Microsoft.Win32;

namespace LanlaRo.Setup;

public interface IAutostartStore
{
    string? Get(string name);
    void Set(string name, string value);
    void Remove(string name);
}
