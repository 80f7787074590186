/*
 * Pairs a command name with its shortcut text and an on/off flag, serialized by DataContract; a
 * binding is enabled both when built by the constructor and when read from a file that has no
 * Enabled value.
 */
using System.Runtime.Serialization;

namespace CadRoadReferenceCenterline.CoreSettings
{
    [DataContract]
    public sealed class ShortcutBinding
    {
        public ShortcutBinding(string commandName, string shortcut)
        {
            CommandName = commandName;
            Shortcut = shortcut;
            Enabled = true;
        }

        [DataMember(Order = 1)]
        public string CommandName { get; set; }

        [DataMember(Order = 2)]
        public string Shortcut { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        public bool Enabled { get; set; }

        // The serializer skips the constructor; files without Enabled stay enabled.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            Enabled = true;
        }
    }
}
