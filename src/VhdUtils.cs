/*
 * The VHD footer: the 512-byte record that ends every VHD file and, for a fixed disk, follows the
 * raw disk data directly. Fields are big-endian, laid out as in the published VHD image format:
 * cookie "conectix", features, format version, data offset (none for a fixed disk), time stamp,
 * creator, original and current size, CHS geometry, disk type, checksum and unique id.
 */
using System;
using System.Text;

namespace AzureSDKWrapper
{
    public static class VhdUtils
    {
        /// <summary>
        /// Disk type field of the footer.
        /// </summary>
        public enum FileType : uint
        {
            Fixed = 2,
        }

        /// <summary>
        /// A VHD footer for a disk of a given size.
        /// </summary>
        public class Footer
        {
            private const int Size = 512;

            private static readonly DateTime VhdEpoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            private readonly long CurrentSize;
            private readonly Guid UniqueId;
            private readonly FileType DiskType;
            private readonly uint TimeStamp;

            /// <summary>
            /// diskSizeInBytes is the size of the data area. A null uniqueId gets a new id.
            /// </summary>
            public Footer(long diskSizeInBytes, Guid? uniqueId, FileType diskType)
            {
                CurrentSize = diskSizeInBytes;
                UniqueId = uniqueId ?? Guid.NewGuid();
                DiskType = diskType;
                TimeStamp = (uint)(DateTime.UtcNow - VhdEpoch).TotalSeconds;
            }

            /// <summary>
            /// Serializes the footer into a new 512-byte buffer, checksum included.
            /// </summary>
            public void ToBytes(out byte[] buffer)
            {
                buffer = new byte[Size];
                Encoding.ASCII.GetBytes("conectix").CopyTo(buffer, 0);
                PutUInt32(buffer, 8, 0x00000002);           // features: reserved bit set
                PutUInt32(buffer, 12, 0x00010000);          // file format version 1.0
                PutUInt64(buffer, 16, ulong.MaxValue);      // data offset: none for a fixed disk
                PutUInt32(buffer, 24, TimeStamp);
                Encoding.ASCII.GetBytes("win ").CopyTo(buffer, 28); // creator application
                PutUInt32(buffer, 32, 0x00060001);          // creator version
                PutUInt32(buffer, 36, 0x5769326B);          // creator host OS: "Wi2k"
                PutUInt64(buffer, 40, (ulong)CurrentSize);  // original size
                PutUInt64(buffer, 48, (ulong)CurrentSize);  // current size
                PutUInt32(buffer, 56, GetGeometry(CurrentSize));
                PutUInt32(buffer, 60, (uint)DiskType);
                UniqueId.ToByteArray().CopyTo(buffer, 68);
                // buffer[84] saved state and the reserved bytes stay 0

                uint checksum = 0;
                foreach (byte b in buffer)
                {
                    checksum += b;
                }
                PutUInt32(buffer, 64, ~checksum);
            }

            /// <summary>
            /// Cylinders (2 bytes), heads (1) and sectors per track (1) for a disk size, by the
            /// CHS calculation of the VHD format.
            /// </summary>
            private static uint GetGeometry(long diskSizeInBytes)
            {
                long totalSectors = diskSizeInBytes / 512;
                long sectorsPerTrack, heads, cylinderTimesHeads;

                if (totalSectors > 65535L * 16 * 255)
                {
                    totalSectors = 65535L * 16 * 255;
                }

                if (totalSectors >= 65535L * 16 * 63)
                {
                    sectorsPerTrack = 255;
                    heads = 16;
                    cylinderTimesHeads = totalSectors / sectorsPerTrack;
                }
                else
                {
                    sectorsPerTrack = 17;
                    cylinderTimesHeads = totalSectors / sectorsPerTrack;
                    heads = (cylinderTimesHeads + 1023) / 1024;
                    if (heads < 4)
                    {
                        heads = 4;
                    }
                    if (cylinderTimesHeads >= heads * 1024 || heads > 16)
                    {
                        sectorsPerTrack = 31;
                        heads = 16;
                        cylinderTimesHeads = totalSectors / sectorsPerTrack;
                    }
                    if (cylinderTimesHeads >= heads * 1024)
                    {
                        sectorsPerTrack = 63;
                        heads = 16;
                        cylinderTimesHeads = totalSectors / sectorsPerTrack;
                    }
                }

                long cylinders = cylinderTimesHeads / heads;
                return (uint)((cylinders << 16) | (heads << 8) | sectorsPerTrack);
            }

            private static void PutUInt32(byte[] buffer, int offset, uint value)
            {
                for (int i = 3; i >= 0; i--)
                {
                    buffer[offset + i] = (byte)value;
                    value >>= 8;
                }
            }

            private static void PutUInt64(byte[] buffer, int offset, ulong value)
            {
                for (int i = 7; i >= 0; i--)
                {
                    buffer[offset + i] = (byte)value;
                    value >>= 8;
                }
            }
        }
    }
}
