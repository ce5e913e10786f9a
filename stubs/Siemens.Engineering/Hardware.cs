// Stands in for the hardware part of TIA Portal V18 Openness (Siemens.Engineering.HW): devices, device items
// with their I/O addresses and the PLC software container, and subnets with their nodes.
using System.Text.Json.Serialization;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.HW
{
    /// <summary>
    /// Models a device tree in memory: AllItems walks a device's items depth first, each item
    /// before its children, and only an item holding PLC software hands out a SoftwareContainer
    /// from its Service override.
    /// </summary>
    public enum DeviceItemClassifications { None, CPU, HM }

    public enum AddressIoType { None, Input, Output }

    public enum NetType { Unknown, Ethernet, Profibus, Mpi }

    public sealed class Device : EngineeringObject
    {
        public string Name { get; set; } = "";
        public string TypeIdentifier { get; set; } = "";
        public List<DeviceItem> DeviceItems { get; } = [];

        internal IEnumerable<DeviceItem> AllItems() => DeviceItems.SelectMany(item => item.AllItems());
    }

    public sealed class DeviceItem : EngineeringObject
    {
        public string Name { get; set; } = "";
        public string TypeIdentifier { get; set; } = "";
        public DeviceItemClassifications Classification { get; set; }
        public int PositionNumber { get; set; }
        public List<DeviceItem> DeviceItems { get; } = [];
        public List<Address> Addresses { get; } = [];

        /// <summary>The PLC software of a CPU, reached through GetService&lt;SoftwareContainer&gt;().</summary>
        [JsonInclude, JsonPropertyName("plc")]
        internal PlcSoftware? Plc { get; set; }

        public IEnumerable<object> GetComposition(string name) => name == "Addresses" ? Addresses : [];

        internal IEnumerable<DeviceItem> AllItems() => DeviceItems.SelectMany(item => item.AllItems()).Prepend(this);

        private protected override object? Service(Type type) =>
            type == typeof(Features.SoftwareContainer) && Plc is not null ? new Features.SoftwareContainer(Plc) : null;
    }

    public sealed class Address : EngineeringObject
    {
        public AddressIoType IoType { get; set; }
        public int StartAddress { get; set; }
        public int Length { get; set; }

        public object GetAttribute(string name) => name switch
        {
            "IoType" => IoType,
            "StartAddress" => StartAddress,
            "Length" => Length,
            _ => throw new NotSupportedException($"Address has no attribute {name}."),
        };
    }

    public sealed class Subnet : EngineeringObject
    {
        public string Name { get; set; } = "";
        public string TypeIdentifier { get; set; } = "";
        public NetType NetType { get; set; }
        public List<Node> Nodes { get; } = [];
    }

    public sealed class Node
    {
        public string Name { get; set; } = "";
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class SoftwareContainer(EngineeringObject software)
    {
        public EngineeringObject Software { get; } = software;
    }
}
