// Stands in for the cross-reference service of TIA Portal V18 Openness (Siemens.Engineering.CrossReference):
// an object's references are the lines of block sources that name it in quotes.
using Siemens.Engineering.SW;

namespace Siemens.Engineering.CrossReference;

/// <summary>
/// Finds references by text search: each other block with a source line naming the object in double
/// quotes is a reference, and each such line is a location marked Write (a tag name followed by "
/// :="), Read, or Call for blocks.
/// </summary>
public enum CrossReferenceFilter { AllObjects, ObjectsWithReferences, ObjectsWithoutReferences, UnusedObjects }

public sealed class CrossReferenceService
{
    private readonly PlcSoftware _software;
    private readonly string _name;
    private readonly string _typeName;
    private readonly string _address;

    internal CrossReferenceService(PlcSoftware software, string name, string typeName, string address) =>
        (_software, _name, _typeName, _address) = (software, name, typeName, address);

    public CrossReferenceResult GetCrossReferences(CrossReferenceFilter filter)
    {
        var quoted = "\"" + _name + "\"";
        var references = _software.BlockGroup.Blocks
            .Where(block => block.Name != _name)
            .Select(block => new ReferenceObject(
                block.Name,
                block.GetType().Name + block.Number,
                "Program blocks/" + block.Name,
                block.GetType().Name,
                block.SourceLines
                    .Select((line, index) => (Line: line, Index: index))
                    .Where(item => item.Line.Contains(quoted, StringComparison.Ordinal))
                    .Select(item => new Location(
                        _name,
                        _address,
                        $"{block.Name} line {item.Index + 1}",
                        _typeName,
                        _name,
                        _typeName == "PlcTag" ? (item.Line.Contains(quoted + " :=", StringComparison.Ordinal) ? "Write" : "Read") : "Call",
                        "Uses"))
                    .ToList()))
            .Where(reference => reference.Locations.Count > 0)
            .ToList();
        return new CrossReferenceResult([new SourceObject(_name, _address, _name, _typeName, references)]);
    }
}

public sealed record CrossReferenceResult(IList<SourceObject> Sources);

public sealed record SourceObject(string Name, string Address, string Path, string TypeName, IList<ReferenceObject> References)
{
    public IList<SourceObject> Children { get; } = [];
}

public sealed record ReferenceObject(string Name, string Address, string Path, string TypeName, IList<Location> Locations);

public sealed record Location(string Name, string Address, string ReferenceLocation, string TypeName, string ReferencedAsName, string Access, string ReferenceType);
