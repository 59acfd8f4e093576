// Stand-in for the Windows registry as the engine's runtime has it off Windows: empty, so no key is found.
namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(), CurrentUser = new RegistryKey();
    }

    public class RegistryKey
    {
        public RegistryKey OpenSubKey(string name) { return null; }
        public object GetValue(string name) { return null; }
        public string[] GetValueNames() { return new string[0]; }
    }
}
