// Stand-in for the Windows package identity (Windows.ApplicationModel.Package), which needs
// Windows: the running process stands for the package.
using System.Diagnostics;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current
        {
            get { return new Package { DisplayName = Process.GetCurrentProcess().ProcessName }; }
        }

        public string DisplayName { get; private set; }
    }
}
