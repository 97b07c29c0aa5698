// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which this machine
// lacks. It holds only what the launcher calls: WshShell.CreateShortcut(path) and the shortcut's
// TargetPath and Arguments, read from the .lnk file's MS-SHLLINK layout.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string Arguments { get; set; }
    }

    public class WshShell
    {
        /// <summary>
        /// Loads the shortcut at an existing path; any other path gives an empty shortcut.
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            var shortcut = new WshShortcut();
            if (File.Exists(PathLink))
            {
                shortcut.Load(File.ReadAllBytes(PathLink));
            }

            return shortcut;
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private const int HasLinkTargetIdList = 0x01;
        private const int HasLinkInfo = 0x02;
        private const int IsUnicode = 0x80;

        public string TargetPath { get; set; } = string.Empty;

        public string Arguments { get; set; } = string.Empty;

        /// <summary>
        /// Header (76 bytes, link flags at 20), the target ID list skipped, LinkInfo's local base
        /// path and common path suffix, then StringData up to the command-line arguments.
        /// </summary>
        internal void Load(byte[] data)
        {
            var flags = BitConverter.ToInt32(data, 20);
            var offset = 76;
            if ((flags & HasLinkTargetIdList) != 0)
            {
                offset += 2 + BitConverter.ToUInt16(data, offset);
            }

            if ((flags & HasLinkInfo) != 0)
            {
                var linkInfoFlags = BitConverter.ToInt32(data, offset + 8);
                if ((linkInfoFlags & 1) != 0)
                {
                    TargetPath = ReadAnsi(data, offset + BitConverter.ToInt32(data, offset + 16)) +
                                 ReadAnsi(data, offset + BitConverter.ToInt32(data, offset + 24));
                }

                offset += BitConverter.ToInt32(data, offset);
            }

            // StringData: name, relative path, working dir, then arguments, each only if flagged.
            var unicode = (flags & IsUnicode) != 0;
            for (var bit = 0x04; bit <= 0x20; bit <<= 1)
            {
                if ((flags & bit) == 0)
                {
                    continue;
                }

                var count = BitConverter.ToUInt16(data, offset);
                var length = unicode ? count * 2 : count;
                var text = (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset + 2, length);
                offset += 2 + length;
                if (bit == 0x20)
                {
                    Arguments = text;
                }
            }
        }

        private static string ReadAnsi(byte[] data, int start)
        {
            var end = Array.IndexOf(data, (byte)0, start);
            return Encoding.Default.GetString(data, start, end - start);
        }
    }
}
