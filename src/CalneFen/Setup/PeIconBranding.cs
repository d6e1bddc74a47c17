/*
 * Produces a copy of a native runner executable whose icon resources are replaced by the images of
 * an .ico file. CreateBrandedCopy copies the source to a uniquely named temporary file beside the
 * destination and edits that copy with Apply. Only after Apply succeeds is the copy moved or
 * swapped into place, so a failed edit leaves the destination as it was. Apply reads and checks
 * the icon file, then lists each group-icon name and language in the executable through a
 * data-only module load. It writes the icon images and a rebuilt group directory for each pair in
 * one resource-update session, which is committed at the end or discarded on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CalneFen.Setup {
    internal static class PeIconBranding {
        /// <summary>
        /// LoadLibraryEx flag that maps the file only for reading its resources, without running
        /// any of its code.
        /// </summary>
        private const int LoadLibraryAsDataFile = 0x00000002;
        /// <summary>
        /// Resource type numbers for single icon images and icon group directories, passed to the
        /// API as integer values cast to IntPtr.
        /// </summary>
        private const int RtIcon = 3;
        private const int RtGroupIcon = 14;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FreeLibrary(IntPtr module);
        private delegate bool EnumResourceNamesCallback(IntPtr module, IntPtr type, IntPtr name, IntPtr parameter);
        private delegate bool EnumResourceLanguagesCallback(IntPtr module, IntPtr type, IntPtr name, ushort language, IntPtr parameter);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool EnumResourceNames(IntPtr module, IntPtr type, EnumResourceNamesCallback callback, IntPtr parameter);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool EnumResourceLanguages(IntPtr module, IntPtr type, IntPtr name, EnumResourceLanguagesCallback callback, IntPtr parameter);
        /// <summary>
        /// Called with deleteExistingResources false, so resources this class does not write stay
        /// in the file.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr BeginUpdateResource(string fileName, bool deleteExistingResources);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool UpdateResource(IntPtr update, IntPtr type, IntPtr name, ushort language, byte[] data, uint size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool EndUpdateResource(IntPtr update, bool discard);

        /// <summary>
        /// Throws FileNotFoundException before touching the disk if either input is missing, and
        /// creates the destination folder when it does not exist.
        /// </summary>
        internal static void CreateBrandedCopy(string source, string destination, string iconPath) {
            if (!File.Exists(source)) throw new FileNotFoundException("Не найден нативный GameMaker runner.", source);
            if (!File.Exists(iconPath)) throw new FileNotFoundException("Не найдена иконка Soul Chain.", iconPath);
            var directory = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(directory);
            // The temporary copy sits in the destination folder so the later Replace or Move stays
            // on one volume, and the random name keeps parallel runs from clashing.
            var temp = Path.Combine(directory, ".soulchain-runner-" + System.Guid.NewGuid().ToString("N") + ".exe");
            try {
                // Overwrite is false; with a fresh random name the copy only fails for real I/O
                // errors.
                File.Copy(source, temp, false);
                Apply(temp, iconPath);
                if (File.Exists(destination)) {
                    var backup = temp + ".old";
                    // Swaps the branded copy into the existing destination, leaving the previous
                    // file as a backup, which is then deleted.
                    File.Replace(temp, destination, backup, true);
                    if (File.Exists(backup)) File.Delete(backup);
                } else {
                    File.Move(temp, destination);
                }
            } finally {
                // After a successful Move or Replace the temp name no longer exists; this only
                // removes a copy left behind when copying, Apply or the swap threw.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// A resource name is either a 16-bit numeric id or a string, matching the two forms the
        /// resource API accepts.
        /// </summary>
        private sealed class ResourceName {
            public ushort Id; public string Text;
            /// <summary>
            /// Each read of Pointer allocates a new unmanaged string for text names, which the
            /// caller must free with FreeHGlobal; numeric ids are passed as the integer itself and
            /// need no freeing.
            /// </summary>
            public IntPtr Pointer { get { return Text != null ? Marshal.StringToHGlobalUni(Text) : new IntPtr(Id); } }
        }
        private sealed class ResourceTarget { public ResourceName Name; public ushort Language; }
        /// <summary>
        /// Returns one target per existing group-icon name and language pair, so every language
        /// variant of every group is overwritten.
        /// </summary>
        private static List<ResourceTarget> EnumerateGroupIconTargets(string executable) {
            var targets = new List<ResourceTarget>();
            var loaded = LoadLibraryEx(executable, IntPtr.Zero, LoadLibraryAsDataFile);
            if (loaded == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Runner не является допустимым PE-файлом.");
            try {
                EnumResourceNamesCallback callback = (module, type, name, parameter) => {
                    // The name pointer is only valid during the callback, so it is copied into a
                    // managed ResourceName before the nested enumeration.
                    var copy = CopyResourceName(name);
                    EnumResourceLanguagesCallback languageCallback = (innerModule, innerType, innerName, language, innerParameter) => {
                        targets.Add(new ResourceTarget { Name = copy, Language = language });
                        return true;
                    };
                    // Lists each language stored under this group name; every language found adds
                    // a target sharing the same copied name.
                    EnumResourceLanguages(module, new IntPtr(RtGroupIcon), name, languageCallback, IntPtr.Zero);
                    return true;
                };
                EnumResourceNames(loaded, new IntPtr(RtGroupIcon), callback, IntPtr.Zero);
            } finally { FreeLibrary(loaded); }
            return targets;
        }
        /// <summary>
        /// A value whose bits above the low 16 are zero is an integer id, for example 0x0065 gives
        /// Id 101; any other value is a pointer to a UTF-16 string name.
        /// </summary>
        private static ResourceName CopyResourceName(IntPtr name) {
            var value = name.ToInt64();
            return ((value >> 16) == 0) ? new ResourceName { Id = (ushort)value } : new ResourceName { Text = Marshal.PtrToStringUni(name) };
        }
        internal static void Apply(string executable, string iconPath) {
            var icons = ReadIcon(iconPath);
            var groupTargets = EnumerateGroupIconTargets(executable);
            // When the executable has no icon group, one is created with numeric id 32512 and
            // language 0.
            if (groupTargets.Count == 0) groupTargets.Add(new ResourceTarget { Name = new ResourceName { Id = 32512 }, Language = 0 });
            var update = BeginUpdateResource(executable, false);
            if (update == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Не удалось открыть PE-ресурсы runner.");
            var committed = false;
            try {
                foreach (var groupTarget in groupTargets) {
                    var ids = new ushort[icons.Count];
                    for (var index = 0; index < icons.Count; index++) {
                        // Image ids start at 30001, so a three-image icon uses 30001, 30002 and
                        // 30003; the same ids are reused for every target, and a second target
                        // with the same language rewrites those images with the same data.
                        ids[index] = (ushort)(30001 + index);
                        if (!UpdateResource(update, new IntPtr(RtIcon), new IntPtr(ids[index]), groupTarget.Language, icons[index].Data, (uint)icons[index].Data.Length))
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Не удалось записать ресурс иконки Soul Chain.");
                    }
                    // The group directory references the images just written by these ids.
                    var group = BuildGroup(icons, ids);
                    var namePointer = groupTarget.Name.Pointer;
                    try {
                        if (!UpdateResource(update, new IntPtr(RtGroupIcon), namePointer, groupTarget.Language, group, (uint)group.Length))
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Не удалось записать группу иконок Soul Chain.");
                    } finally { if (groupTarget.Name.Text != null) Marshal.FreeHGlobal(namePointer); }
                }
                if (!EndUpdateResource(update, false)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Не удалось сохранить PE-ресурсы runner.");
                // Set only after a successful commit; on any earlier exception the finally block
                // discards every pending change, leaving the file unchanged.
                committed = true;
            } finally { if (!committed) EndUpdateResource(update, true); }
        }

        /// <summary>
        /// Mirrors an ICO directory entry, with the byte size and file offset replaced by the image
        /// bytes themselves.
        /// </summary>
        private sealed class IconEntry { public byte Width; public byte Height; public byte ColorCount; public byte Reserved; public ushort Planes; public ushort BitCount; public byte[] Data; }
        private static List<IconEntry> ReadIcon(string path) {
            var data = File.ReadAllBytes(path);
            // Requires the ICO header: reserved word 0 and type 1, with at least the six header
            // bytes present.
            if (data.Length < 6 || ReadUInt16(data, 0) != 0 || ReadUInt16(data, 2) != 1) throw new InvalidDataException("Иконка Soul Chain имеет неверный ICO-заголовок.");
            var count = ReadUInt16(data, 4);
            // Accepts 1 to 64 images and needs the 16-byte directory entries to fit in the file,
            // for example 3 images need at least 6 + 48 = 54 bytes.
            if (count < 1 || count > 64 || 6 + (count * 16) > data.Length) throw new InvalidDataException("Иконка Soul Chain имеет неверную таблицу размеров.");
            var icons = new List<IconEntry>();
            for (var index = 0; index < count; index++) {
                var entry = 6 + (index * 16);
                var size = ReadUInt32(data, entry + 8);
                var offset = ReadUInt32(data, entry + 12);
                // Written as size > length - offset so the bounds check cannot overflow; with a
                // 1000-byte file, offset 900 and size 200 is rejected since only 100 bytes remain.
                if (size == 0 || offset > data.Length || size > data.Length - offset) throw new InvalidDataException("Иконка Soul Chain содержит повреждённый размер.");
                var payload = new byte[size];
                Buffer.BlockCopy(data, (int)offset, payload, 0, (int)size);
                icons.Add(new IconEntry {
                    Width = data[entry], Height = data[entry + 1], ColorCount = data[entry + 2], Reserved = data[entry + 3],
                    Planes = ReadUInt16(data, entry + 4), BitCount = ReadUInt16(data, entry + 6), Data = payload
                });
            }
            return icons;
        }
        /// <summary>
        /// The group directory uses the same 6-byte header but 14-byte entries whose last field is
        /// the 2-byte resource id instead of a 4-byte file offset, so 3 images give 6 + 42 = 48
        /// bytes; the reserved header word stays 0 from array initialisation.
        /// </summary>
        private static byte[] BuildGroup(List<IconEntry> icons, ushort[] ids) {
            var result = new byte[6 + (icons.Count * 14)];
            WriteUInt16(result, 2, 1); WriteUInt16(result, 4, (ushort)icons.Count);
            for (var index = 0; index < icons.Count; index++) {
                var entry = 6 + (index * 14);
                result[entry] = icons[index].Width; result[entry + 1] = icons[index].Height; result[entry + 2] = icons[index].ColorCount; result[entry + 3] = icons[index].Reserved;
                WriteUInt16(result, entry + 4, icons[index].Planes); WriteUInt16(result, entry + 6, icons[index].BitCount); WriteUInt32(result, entry + 8, (uint)icons[index].Data.Length); WriteUInt16(result, entry + 12, ids[index]);
            }
            return result;
        }
        /// <summary>
        /// BitConverter uses the machine byte order, which matches the little-endian ICO and
        /// resource layout on little-endian Windows machines.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int offset) { return System.BitConverter.ToUInt16(data, offset); }
        private static uint ReadUInt32(byte[] data, int offset) { return System.BitConverter.ToUInt32(data, offset); }
        private static void WriteUInt16(byte[] data, int offset, ushort value) { var bytes = System.BitConverter.GetBytes(value); Buffer.BlockCopy(bytes, 0, data, offset, bytes.Length); }
        private static void WriteUInt32(byte[] data, int offset, uint value) { var bytes = System.BitConverter.GetBytes(value); Buffer.BlockCopy(bytes, 0, data, offset, bytes.Length); }
    }
}
