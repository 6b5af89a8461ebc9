/*
 * Declares the P/Invoke entry points of the native rcdev64 driver, a point record marshalled to
 * match it, and two managed wrappers over calls that take byte buffers. Most calls take the int
 * handle that RCOpenDevice returns. The wrappers hide the raw buffers: one decodes the device id
 * into a string, the other forwards the caller's array for reading DMX data.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RayComposer
{
    // Imports of RayComposer's native driver library. Every function returns a negative value on error.
    public static class RCDev
    {
        /// <summary>
        /// The name has no extension; the runtime's library probing adds the platform's prefix and
        /// suffix when it loads the file.
        /// </summary>
        private const string dll = "rcdev64";

        /// <summary>
        /// Sequential layout keeps the fields in declared order, so each point marshals as one
        /// 16-byte record: two 2-byte coordinates plus six 2-byte channels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RCPoint
        {
            /// <summary>
            /// Coordinates are signed, -32768 to 32767, while the colour, intensity and user
            /// channels below are unsigned, 0 to 65535.
            /// </summary>
            public Int16 x;
            public Int16 y;
            public UInt16 red;
            public UInt16 green;
            public UInt16 blue;
            public UInt16 intensity;
            public UInt16 user1;
            public UInt16 user2;
        }

        [DllImport(dll)]
        public static extern int RCInit();

        [DllImport(dll)]
        public static extern int RCExit();

        [DllImport(dll)]
        public static extern int RCEnumerateDevices();

        [DllImport(dll)]
        private static extern int RCDeviceID(uint deviceIndex, byte[] deviceId, uint length);

        // Gets the id of an enumerated device. The native call writes it nul-terminated and returns its length with the nul.
        public static int RCDeviceID(uint deviceIndex, out string deviceId)
        {
            // A 256-byte buffer bounds the id length, and its size is passed so the call knows how
            // much room it has.
            byte[] buffer = new byte[256];
            int result = RCDeviceID(deviceIndex, buffer, (uint)buffer.Length);
            // Dropping one byte removes the nul: for "RC Laser A" the call returns 11 and 10 bytes
            // are decoded. A result of zero or below leaves the id null.
            deviceId = result > 0 ? Encoding.UTF8.GetString(buffer, 0, result - 1) : null;
            return result;
        }

        [DllImport(dll)]
        public static extern int RCOpenDevice(string deviceId);

        [DllImport(dll)]
        public static extern int RCCloseDevice(int handle);

        [DllImport(dll)]
        public static extern int RCStartOutput(int handle);

        [DllImport(dll)]
        public static extern int RCStopOutput(int handle);

        [DllImport(dll)]
        public static extern int RCWaitForReady(int handle, uint timeout);

        [DllImport(dll)]
        public static extern int RCMaxSpeed(int handle);

        [DllImport(dll)]
        public static extern int RCWriteFrame(int handle, RCPoint[] points, uint count, uint speed, uint repeat);

        [DllImport(dll)]
        public static extern int RCUniverseWrite(int handle, uint universe, uint offset, byte[] data, uint count);

        [DllImport(dll)]
        public static extern int RCUniverseUpdate(int handle, uint universe);

        [DllImport(dll)]
        private static extern int RCUniverseRead(int handle, uint universe, uint offset, byte[] data, uint count);

        /// <summary>
        /// A byte array is pinned and passed in place, so what the native call writes lands in the
        /// caller's array; the wrapper forwards that same array and never replaces it.
        /// </summary>
        public static int RCUniverseRead(int handle, uint universe, uint offset, ref byte[] data, uint count)
        {
            return RCUniverseRead(handle, universe, offset, data, count);
        }
    }
}
