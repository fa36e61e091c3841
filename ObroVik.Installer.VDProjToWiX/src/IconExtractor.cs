using System;
using System.Drawing;
using System.IO;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Reads the icons of an .exe or .dll from the file's own PE resources: each icon group
    /// (RT_GROUP_ICON) lists its images, which are separate RT_ICON resources, and the two
    /// together make up an .ico file. The constructor throws when the file is not a PE image.
    /// </summary>
    internal class IconExtractor : IDisposable
    {
        private const int RT_ICON = 3;

        private const int RT_GROUP_ICON = 14;

        private const int GroupHeaderSize = 6;

        private const int GroupEntrySize = 14;

        private const int IcoEntrySize = 16;

        private byte[] image;

        // File offset and RVA of the resource table, to turn the RVAs of resource data into file
        // offsets; offsets inside the resource tree count from the table's start.
        private int resourceOffset;

        private uint resourceRva;

        public IconExtractor(string path)
        {
            this.image = File.ReadAllBytes(path);
            if (this.image.Length < 0x40 || ReadUInt16(0) != 0x5A4D)
            {
                throw new BadImageFormatException("The file is not an executable image.", path);
            }
            int peHeader = (int)ReadUInt32(0x3C);
            if (peHeader < 0 || peHeader + 24 > this.image.Length || ReadUInt32(peHeader) != 0x00004550)
            {
                throw new BadImageFormatException("The file is not a PE image.", path);
            }
            int sectionCount = ReadUInt16(peHeader + 6);
            int optionalHeaderSize = ReadUInt16(peHeader + 20);
            int optionalHeader = peHeader + 24;
            // The data directories follow the fixed part of the optional header, which is longer in
            // PE32+ (0x20B) than in PE32 (0x10B); the resource table is directory 2.
            int directories = optionalHeader + (ReadUInt16(optionalHeader) == 0x20B ? 112 : 96);
            uint directoryCount = ReadUInt32(directories - 4);
            this.resourceOffset = -1;
            if (directoryCount > 2)
            {
                uint resourceTableRva = ReadUInt32(directories + 2 * 8);
                int sections = optionalHeader + optionalHeaderSize;
                for (int i = 0; i < sectionCount && resourceTableRva != 0; i++)
                {
                    int section = sections + i * 40;
                    uint virtualSize = ReadUInt32(section + 8);
                    uint virtualAddress = ReadUInt32(section + 12);
                    uint rawSize = ReadUInt32(section + 16);
                    uint rawPointer = ReadUInt32(section + 20);
                    if (resourceTableRva >= virtualAddress && resourceTableRva < virtualAddress + Math.Max(virtualSize, rawSize))
                    {
                        this.resourceOffset = (int)(rawPointer + (resourceTableRva - virtualAddress));
                        this.resourceRva = resourceTableRva;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the icon of the icon group with the given resource id, with all of its images, or
        /// null when the file has no such group.
        /// </summary>
        public Icon GetIconByResourceId(int resourceId)
        {
            if (this.image == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            int group = FindResource(RT_GROUP_ICON, resourceId);
            if (group < 0)
            {
                return null;
            }
            int groupOffset = DataOffset(group);
            int count = ReadUInt16(groupOffset + 4);
            using (MemoryStream ico = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ico))
            {
                // ICONDIR: reserved, type 1 (icon), image count.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)count);
                byte[][] images = new byte[count][];
                int imageOffset = GroupHeaderSize + count * IcoEntrySize;
                for (int i = 0; i < count; i++)
                {
                    int entry = groupOffset + GroupHeaderSize + i * GroupEntrySize;
                    int icon = FindResource(RT_ICON, ReadUInt16(entry + 12));
                    if (icon < 0)
                    {
                        return null;
                    }
                    int size = (int)ReadUInt32(icon + 4);
                    images[i] = new byte[size];
                    Buffer.BlockCopy(this.image, DataOffset(icon), images[i], 0, size);
                    // Width, height, colours, reserved, planes and bit count are the same in both
                    // formats; the .ico entry then holds the image's size and its offset in the
                    // file instead of the resource id.
                    writer.Write(this.image, entry, 8);
                    writer.Write((uint)size);
                    writer.Write((uint)imageOffset);
                    imageOffset += size;
                }
                foreach (byte[] data in images)
                {
                    writer.Write(data);
                }
                writer.Flush();
                ico.Position = 0;
                return new Icon(ico);
            }
        }

        public void Dispose()
        {
            this.image = null;
        }

        /// <summary>
        /// Walks the resource tree (type, name, language) to the data entry of the resource with
        /// the given type and integer id, in its first language; returns the entry's file offset
        /// or -1.
        /// </summary>
        private int FindResource(int type, int id)
        {
            if (this.resourceOffset < 0)
            {
                return -1;
            }
            int names = FindEntry(this.resourceOffset, type);
            if (names < 0)
            {
                return -1;
            }
            int languages = FindEntry(names, id);
            if (languages < 0)
            {
                return -1;
            }
            int languageCount = ReadUInt16(languages + 12) + ReadUInt16(languages + 14);
            if (languageCount == 0)
            {
                return -1;
            }
            uint target = ReadUInt32(languages + 16 + 4);
            if ((target & 0x80000000) != 0)
            {
                return -1;
            }
            return this.resourceOffset + (int)target;
        }

        /// <summary>
        /// Looks in the resource directory at the given file offset for the entry with the given
        /// integer id, and returns the file offset of the directory it points to, or -1.
        /// </summary>
        private int FindEntry(int directory, int id)
        {
            int namedCount = ReadUInt16(directory + 12);
            int idCount = ReadUInt16(directory + 14);
            for (int i = namedCount; i < namedCount + idCount; i++)
            {
                int entry = directory + 16 + i * 8;
                uint name = ReadUInt32(entry);
                uint target = ReadUInt32(entry + 4);
                if (name == (uint)id && (target & 0x80000000) != 0)
                {
                    return this.resourceOffset + (int)(target & 0x7FFFFFFF);
                }
            }
            return -1;
        }

        /// <summary>
        /// The file offset of the data that a resource data entry describes.
        /// </summary>
        private int DataOffset(int dataEntry)
        {
            return this.resourceOffset + (int)(ReadUInt32(dataEntry) - this.resourceRva);
        }

        private ushort ReadUInt16(int offset)
        {
            return BitConverter.ToUInt16(this.image, offset);
        }

        private uint ReadUInt32(int offset)
        {
            return BitConverter.ToUInt32(this.image, offset);
        }
    }
}
