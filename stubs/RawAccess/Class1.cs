// Stand-in for RawAccess.Class1, the raw volume reader: a native device library that can't be had
// here. It reads a volume image file in place of the device: the file named by the environment
// variable RAWACCESS_DRIVE_<letter> (RAWACCESS_DRIVE_E for drive E:). Init fails for a letter
// that names none. Only the members that the client calls are here.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RawAccess
{
    public unsafe class Class1
    {
        private const uint BYTES_PER_SECTOR = 512;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_HANDLE_EOF = 38;

        private FileStream volume;
        private IntPtr buffer = IntPtr.Zero;
        private uint bufferBytes;
        private int lastError;

        public int Init(sbyte driveLetter)
        {
            string image = Environment.GetEnvironmentVariable("RAWACCESS_DRIVE_" + char.ToUpperInvariant((char)driveLetter));
            if (string.IsNullOrEmpty(image) || !File.Exists(image))
            {
                lastError = ERROR_FILE_NOT_FOUND;
                return lastError;
            }
            volume = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return 0;
        }

        public int getLastError()
        {
            return lastError;
        }

        public uint GetBytesPerSector()
        {
            return BYTES_PER_SECTOR;
        }

        public uint GetSectorsPerCluster()
        {
            return 1;
        }

        public uint GetTotalNumberOfClusters()
        {
            return (uint)(volume.Length / BYTES_PER_SECTOR);
        }

        public int AllocateBuffer(uint sectors)
        {
            FreeBuffer();
            bufferBytes = sectors * BYTES_PER_SECTOR;
            buffer = Marshal.AllocHGlobal((int)bufferBytes);
            return 0;
        }

        /// <summary>
        /// Fills the buffer from the given byte offset; 0 on success.
        /// </summary>
        public int ReadSectors(long byteOffset)
        {
            byte[] read = new byte[bufferBytes];
            volume.Seek(byteOffset, SeekOrigin.Begin);
            int total = 0;
            int count;
            while (total < read.Length && (count = volume.Read(read, total, read.Length - total)) > 0)
            {
                total += count;
            }
            if (total < read.Length)
            {
                lastError = ERROR_HANDLE_EOF;
                return lastError;
            }
            Marshal.Copy(read, 0, buffer, read.Length);
            return 0;
        }

        public byte* GetBuffer()
        {
            return (byte*)buffer;
        }

        public void Close()
        {
            FreeBuffer();
            if (volume != null)
            {
                volume.Dispose();
                volume = null;
            }
        }

        private void FreeBuffer()
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
        }
    }
}
