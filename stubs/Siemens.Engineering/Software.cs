// Stands in for the PLC software part of TIA Portal V18 Openness (Siemens.Engineering.SW and .Compiler): blocks
// with their SCL source, block export/import as XML (in place of SimaticML), tag tables, external sources that
// generate blocks, and a compiler that reports an error for a block whose source does not close.
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;

namespace Siemens.Engineering.SW
{
    /// <summary>
    /// Keeps a PLC program in memory: blocks, tag tables and external sources sit in lists, and
    /// Bind points each block, tag and source back at the owning software so cross-reference and
    /// delete calls can reach it. Adding or replacing a block through Create, Import or source
    /// generation goes through Put, which rebinds and marks the block inconsistent until Compile
    /// sets IsConsistent from its own text check.
    /// </summary>
    public sealed class PlcSoftware : EngineeringObject
    {
        public PlcBlockSystemGroup BlockGroup { get; } = new();
        public PlcTagTableSystemGroup TagTableGroup { get; } = new();
        public PlcExternalSourceSystemGroup ExternalSourceGroup { get; } = new();

        /// <summary>Links every object to this software, after loading and after each change.</summary>
        internal void Bind()
        {
            BlockGroup.Blocks.Software = ExternalSourceGroup.ExternalSources.Software = this;
            BlockGroup.Blocks.ForEach(block => block.Software = this);
            ExternalSourceGroup.ExternalSources.ForEach(source => source.Software = this);
            foreach (var table in TagTableGroup.TagTables)
            {
                table.Tags.Software = this;
                table.Tags.ForEach(tag => tag.Software = this);
            }
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public enum PlcBlockType { OB, FB, FC, GlobalDB }

    public enum ProgrammingLanguage { SCL, LAD, FBD, STL, DB }

    public sealed class PlcBlockSystemGroup
    {
        public PlcBlockComposition Blocks { get; } = new();

        /// <summary>
        /// Always empty here, as the stub holds no user block groups; in Openness this lists the
        /// user folders under the program blocks.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<object> Groups => [];
    }

    public sealed class PlcBlockComposition : List<PlcBlock>
    {
        internal PlcSoftware? Software;

        public IList<PlcBlock> Import(FileInfo path, ImportOptions options)
        {
            var element = XDocument.Load(path.FullName).Root?.Elements()
                .FirstOrDefault(item => item.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal))
                ?? throw new InvalidDataException($"{path.Name} holds no block export.");
            var attributes = element.Element("AttributeList")!;
            var block = PlcBlock.New(Enum.Parse<PlcBlockType>(element.Name.LocalName["SW.Blocks.".Length..]));
            block.Name = (string)attributes.Element("Name")!;
            block.Number = (int)attributes.Element("Number")!;
            block.ProgrammingLanguage = Enum.Parse<ProgrammingLanguage>((string)attributes.Element("ProgrammingLanguage")!);
            block.SourceLines = ((string?)element.Element("Source") ?? "").Split('\n');
            Put(block, options.HasFlag(ImportOptions.Override));
            return [block];
        }

        public PlcBlock Create(PlcBlockType type, string name, int number)
        {
            var block = PlcBlock.New(type);
            block.Name = name;
            block.Number = number > 0 ? number : NextNumber(type);
            block.ProgrammingLanguage = type == PlcBlockType.GlobalDB ? ProgrammingLanguage.DB : ProgrammingLanguage.SCL;
            block.SourceLines = [$"{block.Header} \"{name}\"", "BEGIN", block.EndKeyword];
            Put(block, false);
            return block;
        }

        public bool Delete(PlcBlock block) => Remove(block);

        internal int NextNumber(PlcBlockType type) =>
            this.Where(block => block.GetType().Name == type.ToString()).Select(block => block.Number).DefaultIfEmpty(0).Max() + 1;

        /// <summary>A new or replaced block is not consistent until it is compiled.</summary>
        internal void Put(PlcBlock block, bool replace)
        {
            var index = FindIndex(item => string.Equals(item.Name, block.Name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0 && !replace) throw new InvalidOperationException($"Block {block.Name} already exists.");
            block.IsConsistent = false;
            if (index >= 0) this[index] = block;
            else Add(block);
            Software?.Bind();
        }
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(OB), "OB")]
    [JsonDerivedType(typeof(FB), "FB")]
    [JsonDerivedType(typeof(FC), "FC")]
    [JsonDerivedType(typeof(GlobalDB), "GlobalDB")]
    public abstract class PlcBlock : EngineeringObject, ICompilable
    {
        internal PlcSoftware? Software;

        public string Name { get; set; } = "";
        public int Number { get; set; }
        public ProgrammingLanguage ProgrammingLanguage { get; set; }
        public bool IsConsistent { get; set; }

        [JsonInclude, JsonPropertyName("source")]
        internal string[] SourceLines { get; set; } = [];

        internal abstract string Header { get; }
        internal string EndKeyword => "END_" + Header;

        internal static PlcBlock New(PlcBlockType type) => type switch
        {
            PlcBlockType.OB => new OB(),
            PlcBlockType.FB => new FB(),
            PlcBlockType.FC => new FC(),
            _ => new GlobalDB(),
        };

        /// <summary>
        /// The options argument is ignored here, while Openness uses ExportOptions to choose
        /// whether defaults and read-only attributes are written.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) =>
            new XDocument(new XElement("Document",
                new XElement("DocumentInfo", new XElement("Created", DateTime.UtcNow.ToString("O"))),
                new XElement("SW.Blocks." + GetType().Name,
                    new XElement("AttributeList",
                        new XElement("Name", Name),
                        new XElement("Number", Number),
                        new XElement("ProgrammingLanguage", ProgrammingLanguage)),
                    new XElement("Source", string.Join("\n", SourceLines))))).Save(path.FullName);

        public CompilerResult Compile()
        {
            // Only a text check stands in for compiling: the joined source must contain the end
            // keyword as a whole word. An FC ending in END_FUNCTION_BLOCK fails, since the
            // underscore after END_FUNCTION is a word character and leaves no boundary. Nothing
            // else in the source is checked, unlike the TIA Portal compiler.
            IsConsistent = Regex.IsMatch(string.Join("\n", SourceLines), $@"\b{EndKeyword}\b");
            return IsConsistent
                ? new CompilerResult(CompilerResultState.Success, 0, 0, [])
                : new CompilerResult(CompilerResultState.Error, 1, 0,
                    [new CompilerResultMessage(CompilerResultState.Error, $"Block {Name}: the source does not close, {EndKeyword} is missing.", Name)]);
        }

        private protected override object? Service(Type type) =>
            type == typeof(CrossReferenceService) && Software is not null
                ? new CrossReferenceService(Software, Name, GetType().Name, GetType().Name + Number)
                : null;
    }

    public sealed class OB : PlcBlock { internal override string Header => "ORGANIZATION_BLOCK"; }

    public sealed class FB : PlcBlock { internal override string Header => "FUNCTION_BLOCK"; }

    public sealed class FC : PlcBlock { internal override string Header => "FUNCTION"; }

    public sealed class GlobalDB : PlcBlock { internal override string Header => "DATA_BLOCK"; }
}

namespace Siemens.Engineering.SW.Tags
{
    public sealed class PlcTagTableSystemGroup
    {
        public List<PlcTagTable> TagTables { get; } = [];
    }

    public sealed class PlcTagTable : EngineeringObject
    {
        public string Name { get; set; } = "";
        public PlcTagComposition Tags { get; } = new();
    }

    public sealed class PlcTagComposition : List<PlcTag>
    {
        internal PlcSoftware? Software;

        public PlcTag Create(string name)
        {
            if (this.Any(tag => string.Equals(tag.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Tag {name} already exists.");
            var created = new PlcTag { Name = name, Software = Software };
            Add(created);
            return created;
        }

        public bool Delete(PlcTag tag) => Remove(tag);
    }

    public sealed class PlcTag : EngineeringObject
    {
        internal PlcSoftware? Software;

        public string Name { get; set; } = "";
        public string DataTypeName { get; set; } = "Bool";
        public string LogicalAddress { get; set; } = "";
        public MultilingualText? Comment { get; set; }

        private protected override object? Service(Type type) =>
            type == typeof(CrossReferenceService) && Software is not null
                ? new CrossReferenceService(Software, Name, "PlcTag", LogicalAddress)
                : null;
    }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public sealed class PlcExternalSourceSystemGroup
    {
        public PlcExternalSourceComposition ExternalSources { get; } = new();
    }

    public sealed class PlcExternalSourceComposition : List<PlcExternalSource>
    {
        internal PlcSoftware? Software;

        public PlcExternalSource? Find(string name) =>
            this.FirstOrDefault(source => string.Equals(source.Name, name, StringComparison.OrdinalIgnoreCase));

        public PlcExternalSource CreateFromFile(string name, string path)
        {
            var source = new PlcExternalSource { Name = name, Lines = File.ReadAllLines(path), Software = Software };
            Add(source);
            return source;
        }
    }

    public sealed partial class PlcExternalSource : EngineeringObject
    {
        internal PlcSoftware? Software;

        public string Name { get; set; } = "";

        [JsonInclude, JsonPropertyName("content")]
        internal string[] Lines { get; set; } = [];

        public void Delete() => Software!.ExternalSourceGroup.ExternalSources.Remove(this);

        /// <summary>
        /// Each block header starts a block that runs to the next header; a block is generated even
        /// when its source does not close, and the compiler reports that.
        /// </summary>
        public void GenerateBlocksFromSource()
        {
            var text = string.Join("\n", Lines);
            var headers = BlockHeader().Matches(text);
            if (headers.Count == 0) throw new InvalidOperationException($"Source {Name} defines no block.");
            var blocks = Software!.BlockGroup.Blocks;
            for (var index = 0; index < headers.Count; index++)
            {
                var type = headers[index].Groups[1].Value switch
                {
                    "ORGANIZATION_BLOCK" => PlcBlockType.OB,
                    "FUNCTION_BLOCK" => PlcBlockType.FB,
                    "FUNCTION" => PlcBlockType.FC,
                    _ => PlcBlockType.GlobalDB,
                };
                var block = PlcBlock.New(type);
                block.Name = headers[index].Groups[2].Value;
                block.Number = blocks.FirstOrDefault(item => item.Name == block.Name)?.Number ?? blocks.NextNumber(type);
                block.ProgrammingLanguage = type == PlcBlockType.GlobalDB ? ProgrammingLanguage.DB : ProgrammingLanguage.SCL;
                var end = index + 1 < headers.Count ? headers[index + 1].Index : text.Length;
                block.SourceLines = text[headers[index].Index..end].TrimEnd().Split('\n');
                blocks.Put(block, true);
            }
        }

        [GeneratedRegex(@"^[ \t]*(ORGANIZATION_BLOCK|FUNCTION_BLOCK|FUNCTION|DATA_BLOCK)[ \t]+""([^""]+)""", RegexOptions.Multiline)]
        private static partial Regex BlockHeader();
    }
}

namespace Siemens.Engineering.Compiler
{
    public enum CompilerResultState { Success, Information, Warning, Error }

    public interface ICompilable
    {
        CompilerResult Compile();
    }

    public sealed class CompilerResult(CompilerResultState state, int errorCount, int warningCount, IList<CompilerResultMessage> messages)
    {
        public CompilerResultState State { get; } = state;
        public int ErrorCount { get; } = errorCount;
        public int WarningCount { get; } = warningCount;
        public IList<CompilerResultMessage> Messages { get; } = messages;
    }

    public sealed class CompilerResultMessage(CompilerResultState state, string description, string path)
    {
        public CompilerResultState State { get; } = state;
        public string Description { get; } = description;
        public string Path { get; } = path;
        public IList<CompilerResultMessage> Messages { get; } = [];
    }
}
