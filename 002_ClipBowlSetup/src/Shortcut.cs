using System;
using System.IO;
using System.Text;

namespace ClipBowl.Setup
{
    /// <summary>Writes and deletes Windows shortcuts (.lnk). The file is written in the
    /// Shell Link binary format itself rather than through the shell's COM object, which
    /// Mono lacks, so the same code runs on Windows and under Mono.</summary>
    internal static class Shortcut
    {
        // LinkFlags bits: the link carries LinkInfo (the target's path), a description, a
        // working folder and arguments, and its strings are UTF-16.
        private const int HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;

        /// <summary>Writes a shortcut at link that starts target. Never throws: a shortcut
        /// that can't be written is simply missing.</summary>
        public static void Create(string link, string target, string arguments, string workingDirectory, string description)
        {
            try
            {
                int flags = HasLinkInfo | IsUnicode;
                if (!string.IsNullOrEmpty(description)) flags |= HasName;
                if (!string.IsNullOrEmpty(workingDirectory)) flags |= HasWorkingDir;
                if (!string.IsNullOrEmpty(arguments)) flags |= HasArguments;

                using (BinaryWriter w = new BinaryWriter(File.Create(link)))
                {
                    // ShellLinkHeader, 76 bytes: its size, the shell link class id and the flags;
                    // then the target's attributes (archive), three file times and its size, left
                    // at zero; icon 0, shown normally, no hot key, and ten reserved bytes.
                    w.Write(0x4C);
                    w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                    w.Write(flags);
                    w.Write(0x20);
                    w.Write(new byte[28]);
                    w.Write(0);
                    w.Write(1);
                    w.Write(new byte[12]);

                    WriteLinkInfo(w, target);
                    // The strings follow in this order, each as a count of characters then the
                    // characters, without a terminator.
                    foreach (string text in new string[] { description, workingDirectory, arguments })
                    {
                        if (string.IsNullOrEmpty(text)) continue;
                        w.Write((ushort)text.Length);
                        w.Write(Encoding.Unicode.GetBytes(text));
                    }
                    // No extra data blocks: a zero terminal block ends the file.
                    w.Write(0);
                }
            }
            catch { }
        }

        /// <summary>Deletes the shortcut. A missing link or folder is harmless, and a link
        /// that can't be deleted is left.</summary>
        public static void Delete(string link)
        {
            try { File.Delete(link); }
            catch { }
        }

        /// <summary>LinkInfo: the target as a local path on a fixed drive, in the ANSI code
        /// page and again in UTF-16, with an empty common suffix.</summary>
        private static void WriteLinkInfo(BinaryWriter w, string target)
        {
            byte[] ansi = Encoding.Default.GetBytes(target);
            byte[] wide = Encoding.Unicode.GetBytes(target);
            // The header is 36 bytes, with the Unicode offsets; the VolumeID after it is 17.
            // Each offset counts from the start of LinkInfo.
            const int headerSize = 0x24, volumeSize = 0x11;
            int local = headerSize + volumeSize;
            int suffix = local + ansi.Length + 1;
            int localWide = suffix + 1;
            int suffixWide = localWide + wide.Length + 2;

            w.Write(suffixWide + 2);
            w.Write(headerSize);
            // VolumeIDAndLocalBasePath; no network share.
            w.Write(1);
            w.Write(headerSize);
            w.Write(local);
            w.Write(0);
            w.Write(suffix);
            w.Write(localWide);
            w.Write(suffixWide);

            // VolumeID: its size, DRIVE_FIXED, no serial number, and an empty label right after
            // the 16 bytes of fields.
            w.Write(volumeSize);
            w.Write(3);
            w.Write(0);
            w.Write(0x10);
            w.Write((byte)0);

            w.Write(ansi);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(wide);
            w.Write((short)0);
            w.Write((short)0);
        }
    }
}
