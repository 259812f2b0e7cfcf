// Stand-in for the maker's FENDALIO.Utilities.Helper.RegistryOfficeSettings: the trace dialog's
// size and place, kept in the current user's registry.
using Microsoft.Win32;

namespace FENDALIO.Utilities.Helper
{
    public sealed class RegistryOfficeSettings
    {
        private const string KeyPath = @"Software\FENDALIO\OfficeSettings";

        public static RegistryOfficeSettings Default { get; } = new RegistryOfficeSettings();

        /// <summary>
        /// Unset, the size is the dialog's designed 636 by 300 and a location is -1 (none saved).
        /// </summary>
        public int TracePrecedentsFormWidth
        {
            get { return Read("TracePrecedentsFormWidth", 636); }
            set { Write("TracePrecedentsFormWidth", value); }
        }

        public int TracePrecedentsFormHeight
        {
            get { return Read("TracePrecedentsFormHeight", 300); }
            set { Write("TracePrecedentsFormHeight", value); }
        }

        public int TracePrecedentsFormLocationX
        {
            get { return Read("TracePrecedentsFormLocationX", -1); }
            set { Write("TracePrecedentsFormLocationX", value); }
        }

        public int TracePrecedentsFormLocationY
        {
            get { return Read("TracePrecedentsFormLocationY", -1); }
            set { Write("TracePrecedentsFormLocationY", value); }
        }

        private static int Read(string name, int unset)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                object value = key?.GetValue(name);
                return value is int number ? number : unset;
            }
        }

        private static void Write(string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }
    }
}
