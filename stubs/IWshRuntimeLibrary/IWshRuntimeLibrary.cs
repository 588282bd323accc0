// Plain stand-in for the Windows Script Host object model interop (Interop.IWshRuntimeLibrary):
// only the shell object's CreateShortcut and the shortcut's TargetPath, Arguments, Description,
// IconLocation and Save. There is no COM here; Save writes a small text file at the shortcut path
// that describes the target, so the result can be seen.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class IWshShell_Class
    {
        public object CreateShortcut(string PathLink)
        {
            return new IWshShortcut_Class(PathLink);
        }
    }

    public class IWshShortcut_Class
    {
        private readonly string _fullName;

        public IWshShortcut_Class(string fullName)
        {
            _fullName = fullName;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(_fullName, new[]
            {
                "[Shortcut]",
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "Description=" + Description,
                "IconLocation=" + IconLocation
            });
        }
    }
}
