/*
 * Reads and changes two Smooth Motion settings in the NVIDIA driver's per-application profiles by
 * calling nvapi64.dll directly. Every driver function is fetched by numeric id through
 * nvapi_QueryInterface and called through a matching delegate. Structs are built in zeroed
 * unmanaged Buffer blocks. Each public call opens its own Session, works with profile handles from
 * that session, then disposes it. Only Apply and Reset call Save, so only they persist changes.
 * Non-zero driver statuses become NvapiException, which Probe, Apply and Reset turn into Error
 * text.
 */
using System.Runtime.InteropServices;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Smooth Motion on the NVIDIA driver's per-application profiles, through nvapi64.dll.
    /// </summary>
    public static class SmoothMotionNvapi
    {
        public class ProbeResult
        {
            public bool Available { get; set; }
            public uint DriverVersion { get; set; }
            public string Branch { get; set; } = "";
            public bool SmoothMotionSupported { get; set; }
            public bool BaseEnabled { get; set; }
            public string? Error { get; set; }
        }

        public class GameRef
        {
            public GameRef(string exePath, string name) { ExePath = exePath; Name = name; }
            public string ExePath { get; }
            public string Name { get; }
        }

        public class GameState
        {
            public string ProfileName { get; set; } = "";
            public bool ProfileFound { get; set; }
            public bool Enabled { get; set; }
            /// <summary>
            /// Kept at 7 when the profile has no readable APIs setting.
            /// </summary>
            public int ApiMask { get; set; } = 7;
            public string Error { get; set; } = "";
        }

        public class ApplyResult
        {
            public bool Success { get; set; }
            public bool Enabled { get; set; }
            public int ApiMask { get; set; }
            public string ProfileName { get; set; } = "";
            public string? Error { get; set; }
            public string? Warning { get; set; }
        }

        private const uint SmoothMotionEnableId = 0xB0D384C0;
        private const uint SmoothMotionApisId = 0xB0CC0875;
        /// <summary>
        /// Statuses that mean absent rather than failed: a setting not in the profile, or an exe
        /// with no profile.
        /// </summary>
        private const int NvapiSettingNotFound = -160;
        private const int NvapiExecutableNotFound = -166;
        private const int UnicodeBytes = 4096;
        /// <summary>
        /// Byte sizes of the structs handed to the driver: profile info is 4116 bytes with its name
        /// at offset 4, an application record 12296, and a setting 12320. Each size also goes into
        /// that struct's version word.
        /// </summary>
        private const int ProfileSize = 4 + UnicodeBytes + 16;
        private const int AppSize = 8 + 3 * UnicodeBytes;
        private const int SettingSize = 4 + UnicodeBytes + 20 + 2 * 4100;

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QueryInterface(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NoArgs();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DriverVersionFn(out uint version, IntPtr branch);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OutHandleFn(out IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionFn(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionOutFn(IntPtr session, out IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FindAppFn(IntPtr session, IntPtr name, out IntPtr profile, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int BufferOutFn(IntPtr session, IntPtr buffer, out IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int HandleBufferFn(IntPtr session, IntPtr profile, IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSettingFn(IntPtr session, IntPtr profile, uint id, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteSettingFn(IntPtr session, IntPtr profile, uint id);

        /// <summary>
        /// Resolved on every call rather than cached. A zero pointer becomes
        /// EntryPointNotFoundException, which callers group with a missing DLL.
        /// </summary>
        private static T Fn<T>(uint id) where T : Delegate
        {
            IntPtr p = QueryInterface(id);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException("nvapi 0x" + id.ToString("X8"));
            return Marshal.GetDelegateForFunctionPointer<T>(p);
        }

        private static void Check(int status, string call)
        {
            // Any non-zero status is an error. Callers that expect -160 or -166 test the status
            // themselves instead.
            if (status != 0) throw new NvapiException(call + " 失败：" + status);
        }

        private sealed class NvapiException(string message) : Exception(message);

        /// <summary>An unmanaged NVAPI struct: zeroed, with its version (size | 1 &lt;&lt; 16) at the start.</summary>
        private sealed class Buffer : IDisposable
        {
            public readonly IntPtr Ptr;
            public Buffer(int size, bool versioned = true)
            {
                Ptr = Marshal.AllocHGlobal(size);
                for (int i = 0; i < size; i++) Marshal.WriteByte(Ptr, i, 0);
                // Example: a profile buffer of 4116 bytes starts with 4116 | 65536 = 69652. Plain
                // name buffers are passed unversioned.
                if (versioned) Marshal.WriteInt32(Ptr, size | (1 << 16));
            }
            public void SetString(int offset, string value)
            {
                // Writes UTF-16 units with no terminator; the zero fill supplies it. The cap of
                // 2047 characters keeps the last two bytes of a 4096-byte field zero.
                for (int i = 0; i < value.Length && i < UnicodeBytes / 2 - 1; i++) Marshal.WriteInt16(Ptr, offset + i * 2, value[i]);
            }
            /// <summary>
            /// Reads up to the first zero code unit.
            /// </summary>
            public string GetString(int offset) => Marshal.PtrToStringUni(Ptr + offset) ?? "";
            public void Dispose() => Marshal.FreeHGlobal(Ptr);
        }

        /// <summary>A loaded driver settings session.</summary>
        private sealed class Session : IDisposable
        {
            public readonly IntPtr Handle;
            public Session()
            {
                // The settings are loaded into the session before any lookup or write uses it.
                Check(Fn<NoArgs>(0x0150E828)(), "NvAPI_Initialize");
                Check(Fn<OutHandleFn>(0x0694D52E)(out Handle), "NvAPI_DRS_CreateSession");
                Check(Fn<SessionFn>(0x375DBD6B)(Handle), "NvAPI_DRS_LoadSettings");
            }
            public void Save() => Check(Fn<SessionFn>(0xFCBC7E14)(Handle), "NvAPI_DRS_SaveSettings");
            /// <summary>
            /// The status is ignored, so disposal never throws while unwinding.
            /// </summary>
            public void Dispose() => Fn<SessionFn>(0xDAD9CFF8)(Handle);

            public int FindApp(string exePath, out IntPtr profile)
            {
                // The exe's file name, not its full path, is what gets matched. The application
                // record serves only as an output.
                using var name = new Buffer(UnicodeBytes, false);
                using var app = new Buffer(AppSize);
                name.SetString(0, Path.GetFileName(exePath));
                // The raw status is returned so callers can tell -166, no profile, from real
                // failures.
                return Fn<FindAppFn>(0xEEE566B2)(Handle, name.Ptr, out profile, app.Ptr);
            }

            public string ProfileName(IntPtr profile)
            {
                using var info = new Buffer(ProfileSize);
                Check(Fn<HandleBufferFn>(0x61CD6FD6)(Handle, profile, info.Ptr), "NvAPI_DRS_GetProfileInfo");
                return info.GetString(4);
            }

            public int Get(IntPtr profile, uint id, out uint value)
            {
                using var setting = new Buffer(SettingSize);
                int status = Fn<GetSettingFn>(0x73BF8338)(Handle, profile, id, setting.Ptr);
                // The value is read at offset SettingSize - 4100 = 8220. On failure it is reported
                // as 0.
                value = status == 0 ? (uint)Marshal.ReadInt32(setting.Ptr, SettingSize - 4100) : 0;
                return status;
            }

            public int Set(IntPtr profile, uint id, uint value)
            {
                using var setting = new Buffer(SettingSize);
                // The id goes after the version and the 4096-byte name field, at offset 4100. The
                // value goes where Get reads it.
                Marshal.WriteInt32(setting.Ptr, 4 + UnicodeBytes, (int)id);
                Marshal.WriteInt32(setting.Ptr, SettingSize - 4100, (int)value);
                return Fn<HandleBufferFn>(0x577DD202)(Handle, profile, setting.Ptr);
            }

            public int Delete(IntPtr profile, uint id) => Fn<DeleteSettingFn>(0xE4A26362)(Handle, profile, id);

            /// <summary>The exe's profile; a new one named after the game holds it when there is none.</summary>
            public IntPtr FindOrCreate(string exePath, string name)
            {
                // A profile that already owns the exe is reused, and the given name is then
                // ignored.
                if (FindApp(exePath, out var profile) == 0) return profile;
                // With no usable name the exe name is used, e.g. Foo.exe gives Foo.
                string profileName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(exePath) : name;
                using var info = new Buffer(ProfileSize);
                info.SetString(4, profileName);
                using var nameBuf = new Buffer(UnicodeBytes, false);
                nameBuf.SetString(0, profileName);
                // The name-only call runs first, and NvAPI_DRS_CreateProfile runs only when it
                // returns non-zero.
                if (Fn<BufferOutFn>(0x7E4A9A0B)(Handle, nameBuf.Ptr, out profile) != 0)
                    Check(Fn<BufferOutFn>(0xCC176068)(Handle, info.Ptr, out profile), "NvAPI_DRS_CreateProfile");
                using var app = new Buffer(AppSize);
                app.SetString(8, Path.GetFileName(exePath));
                // The exe name goes at offset 8 of the application record.
                Check(Fn<HandleBufferFn>(0x4347A9DE)(Handle, profile, app.Ptr), "NvAPI_DRS_CreateApplication");
                return profile;
            }
        }

        public static ProbeResult Probe()
        {
            var result = new ProbeResult();
            try
            {
                using var session = new Session();
                // 64 bytes for the ANSI branch string, freed even when the version call throws.
                IntPtr branch = Marshal.AllocHGlobal(64);
                try
                {
                    Check(Fn<DriverVersionFn>(0x2926AAAD)(out uint version, branch), "NvAPI_SYS_GetDriverAndBranchVersion");
                    result.DriverVersion = version;
                    result.Branch = Marshal.PtrToStringAnsi(branch) ?? "";
                }
                finally { Marshal.FreeHGlobal(branch); }
                Check(Fn<SessionOutFn>(0xDA8466A0)(session.Handle, out var baseProfile), "NvAPI_DRS_GetBaseProfile");
                int status = session.Get(baseProfile, SmoothMotionEnableId, out uint value);
                // Reached only after the session and version calls succeed. A status other than 0
                // or -160 leaves Available true but Smooth Motion unsupported.
                result.Available = true;
                // Example: driver 57200 with the setting absent gives supported true and enabled
                // false; driver 56500 gives supported false whatever the status.
                result.SmoothMotionSupported = (status == 0 || status == NvapiSettingNotFound) && result.DriverVersion >= 57100;
                result.BaseEnabled = status == 0 && value != 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                result.Error = "无法加载 nvapi64.dll，没有检测到 NVIDIA 驱动";
            }
            catch (NvapiException ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>Each exe's profile state, in the order of refs.</summary>
        public static List<GameState> ReadGames(List<GameRef> refs)
        {
            // There is no catch here, so a missing DLL or a failed session reaches the caller.
            using var session = new Session();
            var states = new List<GameState>();
            foreach (var r in refs)
            {
                var state = new GameState();
                int status = session.FindApp(r.ExePath, out var profile);
                if (status == 0)
                {
                    state.ProfileFound = true;
                    state.ProfileName = session.ProfileName(profile);
                    // A failed read counts as disabled, and a failed mask read leaves ApiMask at
                    // 7.
                    state.Enabled = session.Get(profile, SmoothMotionEnableId, out uint on) == 0 && on != 0;
                    if (session.Get(profile, SmoothMotionApisId, out uint mask) == 0) state.ApiMask = (int)mask;
                }
                else if (status != NvapiExecutableNotFound) state.Error = "NvAPI_DRS_FindApplicationByName 失败：" + status;
                states.Add(state);
            }
            return states;
        }

        public static ApplyResult Apply(string exePath, string name, bool enabled, int apiMask)
        {
            var result = new ApplyResult { Enabled = enabled, ApiMask = apiMask };
            try
            {
                using var session = new Session();
                // A profile may be created even when the switch is being turned off.
                IntPtr profile = session.FindOrCreate(exePath, name);
                result.ProfileName = session.ProfileName(profile);
                Check(session.Set(profile, SmoothMotionEnableId, enabled ? 1u : 0u), "写入 Smooth Motion 开关");
                // The mask is written only when enabling, so disabling leaves any stored mask in
                // place.
                if (enabled) Check(session.Set(profile, SmoothMotionApisId, (uint)apiMask), "写入 Enabled APIs");
                // Nothing persists until this call; an exception before it discards the changes
                // with the session.
                session.Save();
                result.Success = true;
            }
            catch (Exception ex) when (ex is NvapiException or DllNotFoundException or EntryPointNotFoundException)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Removes both settings from the exe's profile. A refused APIs removal still saves the
        /// switch and comes back as a warning carrying the driver status.
        /// </summary>
        public static ApplyResult Reset(string exePath, string name)
        {
            var result = new ApplyResult { ApiMask = 7 };
            try
            {
                using var session = new Session();
                // An exe with no profile has none of these settings to remove, so success comes
                // back without a save.
                if (session.FindApp(exePath, out var profile) != 0) return new ApplyResult { Success = true, ApiMask = 7 };
                result.ProfileName = session.ProfileName(profile);
                int status = session.Delete(profile, SmoothMotionEnableId);
                // The switch removal must succeed; -160 means it was already absent.
                if (status != 0 && status != NvapiSettingNotFound) Check(status, "删除 Smooth Motion 开关");
                status = session.Delete(profile, SmoothMotionApisId);
                // A refused APIs removal does not stop Save, so the switch removal still persists.
                if (status != 0 && status != NvapiSettingNotFound) result.Warning = "恢复 Enabled APIs 需要管理员权限（" + status + "）";
                session.Save();
                result.Success = true;
            }
            catch (Exception ex) when (ex is NvapiException or DllNotFoundException or EntryPointNotFoundException)
            {
                result.Error = ex.Message;
            }
            return result;
        }
    }
}
