/*
 * Holds one raw setting value and whether it was present.
 */
namespace ObdeDex.Graphics
{
    public sealed class Setting
    {
        public bool Exists;
        public string Raw;
        public Setting() { }
        public Setting(string raw) { Exists = true; Raw = raw; }
    }
}
