// Stand-in for the support framework's mount helper: reads PID.txt from the mount folder of a
// volume label at the system root.
using System;
using System.IO;

namespace HP.SupportFramework.Common.Utilities
{
    /// <summary>
    /// The mount folder of one volume label.
    /// </summary>
    public class MountDrives
    {
        private readonly string folder;

        public MountDrives(string label)
        {
            folder = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + label + "_mountBRIVAZA";
        }

        /// <summary>
        /// The text of PID.txt in the mount folder, "" when it is missing.
        /// </summary>
        public string ReadFile()
        {
            string file = Path.Combine(folder, "PID.txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
