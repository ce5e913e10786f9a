// Stands in for TIA Portal V18 Openness (Siemens.Engineering.dll): the portal, its projects and the project
// file. A project is a small JSON model read from the .ap18 file on Open and written back on Save.
using System.Text.Json;
using System.Text.Json.Serialization;
using Siemens.Engineering.HW;

namespace Siemens.Engineering;

/// <summary>
/// Opening a project deserializes its JSON, binds each device item's PLC software, and adds it to
/// the portal's list; Save stamps LastModified and writes the project back to the opened path,
/// while Close only clears that path and leaves the project in the list.
/// </summary>
public enum TiaPortalMode { WithUserInterface, WithoutUserInterface }

public enum ImportOptions { None = 0, Override = 1 }

[Flags]
public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }

public sealed class TiaPortal(TiaPortalMode mode) : IDisposable
{
    public TiaPortalMode Mode { get; } = mode;
    public ProjectComposition Projects { get; } = new();

    /// <summary>No TIA Portal instance runs beside the stand-in, so there is nothing to attach to.</summary>
    public static IList<object> GetProcesses() => Array.Empty<object>();

    public void Dispose() => Projects.Clear();
}

public sealed class ProjectComposition : List<Project>
{
    public Project Open(FileInfo path)
    {
        var project = JsonSerializer.Deserialize<Project>(File.ReadAllBytes(path.FullName), Project.JsonOptions)
            ?? throw new InvalidDataException($"{path.FullName} is not a project.");
        project.Bind(path.FullName);
        Add(project);
        return project;
    }
}

public abstract class EngineeringObject
{
    public T? GetService<T>() where T : class => this as T ?? Service(typeof(T)) as T;

    private protected virtual object? Service(Type type) => null;
}

public sealed class Project : EngineeringObject
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        Converters = { new JsonStringEnumConverter() },
    };

    private string? _path;

    [JsonInclude, JsonPropertyName("about")]
    internal string? About { get; set; }
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Version { get; set; } = "V18";
    public DateTime LastModified { get; set; }
    public List<Device> Devices { get; } = [];
    public List<Subnet> Subnets { get; } = [];

    internal void Bind(string path)
    {
        _path = path;
        foreach (var software in Devices.SelectMany(device => device.AllItems()).Select(item => item.Plc).OfType<SW.PlcSoftware>())
            software.Bind();
    }

    public void Save()
    {
        LastModified = DateTime.UtcNow;
        File.WriteAllBytes(_path!, JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions));
    }

    public void Close() => _path = null;
}

public sealed class MultilingualText(string text)
{
    public string Text { get; set; } = text;
}
