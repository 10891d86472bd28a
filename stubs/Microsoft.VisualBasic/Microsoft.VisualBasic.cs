// Stand-in for Microsoft.VisualBasic.dll, which Debian's Mono does not ship: only the members this program calls.
using System;

namespace Microsoft.VisualBasic
{
    public static class Strings
    {
        /// <summary>
        /// Unlike Visual Basic, named styles such as "Percent" get no special handling here.
        /// </summary>
        public static string Format(object Expression, string Style)
        {
            IFormattable oValue = Expression as IFormattable;
            return oValue != null ? oValue.ToString(Style, null) : Convert.ToString(Expression);
        }
    }
}

namespace Microsoft.VisualBasic.Devices
{
    public class Computer
    {
        public FileSystem FileSystem { get; } = new FileSystem();
    }

    public class FileSystem
    {
        public SpecialDirectories SpecialDirectories { get; } = new SpecialDirectories();
    }

    public class SpecialDirectories
    {
        public string MyDocuments
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
        }
    }
}
