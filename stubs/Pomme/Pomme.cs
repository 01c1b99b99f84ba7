// Stand-in for Pomme, the device access library through which PodLift reads an iPod or iPhone.
// No device is reached here: the connected device is the folder that the environment variable
// POMME_DEVICE_ROOT names, laid out as the device's drive, so that a path X:\a\b of the device
// is the file a/b in that folder. No such folder: no device.
using System;
using System.IO;

namespace Pomme
{
    public enum iDeviceType
    {
        Unknown,
        iPod,
        iPhone
    }

    public class iDevice
    {
        private string root;

        private iDevice(string root)
        {
            this.root = root;
        }

        public iDeviceType DeviceType
        {
            get { return Directory.Exists(Path.Combine(root, "iPod_Control")) ? iDeviceType.iPod : iDeviceType.iPhone; }
        }

        public string DriveLetter
        {
            get { return "E"; }
        }

        /// <summary>
        /// The connected device, or null when there is none
        /// </summary>
        public static iDevice GetConnectedDevice()
        {
            string root = Environment.GetEnvironmentVariable("POMME_DEVICE_ROOT");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return null;
            }
            return new iDevice(root);
        }

        internal string LocalPath(string path)
        {
            string drive = DriveLetter + ":\\";
            if (!path.StartsWith(drive, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(path + " is not on the device");
            }
            return Path.Combine(root, path.Substring(drive.Length).Replace('\\', Path.DirectorySeparatorChar));
        }
    }

    public class iFileInfo
    {
        private FileInfo file;

        public iFileInfo(string path, iDevice device)
        {
            file = new FileInfo(device.LocalPath(path));
        }

        public bool Exists
        {
            get { return file.Exists; }
        }

        public long Length
        {
            get { return file.Length; }
        }
    }

    public class iFileStream : FileStream
    {
        public iFileStream(string path, iDevice device, FileAccess access, FileShare share)
            : base(device.LocalPath(path), FileMode.Open, access, share)
        {
        }
    }
}
