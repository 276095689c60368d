// Replacement for SharpDX.DirectInput, which is not served here: only what RadioWindow calls, doing
// the work on Windows through winmm's joystick functions (up to 32 buttons per controller).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharpDX.DirectInput
{
    public enum DeviceClass { GameControl }
    public enum DeviceEnumerationFlags { AttachedOnly }

    public class DeviceInstance
    {
        public string InstanceName { get; init; } = "";
        public Guid InstanceGuid { get; init; }
    }

    public class JoystickState
    {
        /// <summary>
        /// SharpDX's JoystickState has 128 buttons, but this stub has 32, and button i is bit i of
        /// winmm's button mask.
        /// </summary>
        public bool[] Buttons { get; } = new bool[32];
    }

    public class DirectInput
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JOYCAPS
        {
            public ushort wMid, wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)] public uint[] valores;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
        }

        [DllImport("winmm.dll")] private static extern uint joyGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "joyGetDevCapsW")] private static extern uint joyGetDevCaps(UIntPtr uJoyID, ref JOYCAPS pjc, uint cbjc);
        [DllImport("winmm.dll")] private static extern uint joyGetPosEx(uint uJoyID, [In, Out] uint[] pji);

        // JOYINFOEX as 13 DWORDs: dwSize, dwFlags (JOY_RETURNBUTTONS = 0x80), ..., dwButtons at index 8.
        internal static uint? LeerBotones(uint id)
        {
            var info = new uint[13];
            info[0] = 13 * sizeof(uint);
            info[1] = 0x80;
            return joyGetPosEx(id, info) == 0 ? info[8] : null;
        }

        // Attached controllers are those whose position can be read.
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            var lista = new List<DeviceInstance>();
            // The stub ignores deviceClass and flags, which SharpDX filters by, and builds each
            // GUID from the winmm id alone.
            for (uint id = 0; id < joyGetNumDevs(); id++)
            {
                var caps = new JOYCAPS();
                if (LeerBotones(id) == null || joyGetDevCaps((UIntPtr)id, ref caps, (uint)Marshal.SizeOf<JOYCAPS>()) != 0) continue;
                lista.Add(new DeviceInstance { InstanceName = caps.szPname, InstanceGuid = new Guid((int)id, 0, 0, new byte[8]) });
            }
            return lista;
        }
    }

    public class Joystick : IDisposable
    {
        private readonly uint id;
        private uint botones;

        public Joystick(DirectInput directInput, Guid instanceGuid) => id = (uint)BitConverter.ToInt32(instanceGuid.ToByteArray(), 0);

        /// <summary>
        /// These do nothing here, whereas SharpDX acquires and releases the device.
        /// </summary>
        public void Acquire() { }
        public void Unacquire() { }
        public void Dispose() { }

        public void Poll() => botones = DirectInput.LeerBotones(id) ?? 0;

        public JoystickState GetCurrentState()
        {
            var estado = new JoystickState();
            for (int i = 0; i < estado.Buttons.Length; i++) estado.Buttons[i] = (botones & (1u << i)) != 0;
            return estado;
        }
    }
}
