// Stand-in for the host platform's extension SDK (the host cannot be had here): the identity and
// setting types that an extension declares to the host. Only the members that src/ uses.
using System;

namespace Intelledox.Extension
{
    public class GlobalSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Encrypt { get; set; }
        public bool ObfuscateDisplay { get; set; }
        public int SortOrder { get; set; }
        public string DefaultValue { get; set; }
    }

    public class ExtensionIdentity
    {
        public Guid Id { get; set; }
        public string ModuleId { get; set; }
        public string Name { get; set; }
    }

    public class GlobalSettingIdentity
    {
        public Guid Id { get; set; }
        public string ModuleId { get; set; }
        public string Name { get; set; }
    }

    public class AvailableInput
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class AvailableOutput
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
