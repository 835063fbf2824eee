// Stand-in for the host platform's extension SDK (the host cannot be had here): the store of the
// global setting values that the host keeps per business unit, as Manage saves them.
using System;
using System.Collections.Concurrent;

namespace Intelledox.Extension.Data
{
    public static class GlobalSettingStore
    {
        private static readonly ConcurrentDictionary<(Guid, Guid), string> _values = new ConcurrentDictionary<(Guid, Guid), string>();

        public static void SetValue(Guid businessUnit, Guid settingId, string value)
        {
            _values[(businessUnit, settingId)] = value;
        }

        public static bool TryGetValue(Guid businessUnit, Guid settingId, out string value)
        {
            return _values.TryGetValue((businessUnit, settingId), out value);
        }
    }
}
