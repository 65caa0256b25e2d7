/*
 * A setting held as a key and value string for XML serialization.
 */
namespace Priridex.Settings
{
    public class SettingsSchema
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
