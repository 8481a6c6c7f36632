/*
 * Loads a Steamworks API library from a path given on the command line, initializes it, and writes
 * its results to standard output as single-line JSON objects. Main picks one of three modes from
 * the arguments: listing immediate friends with name, online state and optional PNG avatar files;
 * sending one chat message read from standard input; or streaming incoming friend chat messages
 * until a line or end of input arrives on standard input. Every native export is looked up by name
 * through Function and turned into a Cdecl delegate. The friends interface pointer and the friend
 * count and index delegates are passed on to IsFriend, VerifyUser and Listen. Failures are thrown
 * as exceptions whose message becomes the error code in an {"ok":false} object, and Main's finally
 * block shuts down and unloads the library.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class SteamFriendsBridge
{
    /// <summary>
    /// Passed as the flags argument to every friend count and friend index call, so enumeration and
    /// IsFriend work on the same set of friends.
    /// </summary>
    const int ImmediateFriends = 4;
    /// <summary>
    /// A persona state equal to this value is reported as offline; any other state counts as
    /// online.
    /// </summary>
    const int PersonaOffline = 0;
    /// <summary>
    /// Listen forwards only callbacks whose Id equals this value; all other callbacks are freed
    /// without being read.
    /// </summary>
    const int FriendChatCallback = 343;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr module);

    /// <summary>
    /// Resolves an export by name and wraps it in a delegate of the given type. A missing export
    /// throws with the export name appended to the code, so callers that try alternatives catch
    /// this exception and move on, and in Main it ends up as the printed error code.
    /// </summary>
    static Delegate Function(IntPtr module, string name, Type type)
    {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new Exception("STEAM_EXPORT_MISSING:" + name);
        return Marshal.GetDelegateForFunctionPointer(address, type);
    }

    /// <summary>
    /// Decodes a nul-terminated UTF-8 string from native memory byte by byte. The scan stops at the
    /// first zero byte or after 4096 bytes, so longer names are cut off at that limit. A null
    /// pointer yields an empty string rather than null, which lets callers test for missing names
    /// with IsNullOrEmpty.
    /// </summary>
    static String Utf8(IntPtr value)
    {
        if (value == IntPtr.Zero) return "";
        var bytes = new List<byte>();
        for (var index = 0; index < 4096; index++)
        {
            var current = Marshal.ReadByte(value, index);
            if (current == 0) break;
            bytes.Add(current);
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    static String Json(string value)
    {
        if (value == null) return "null";
        var builder = new StringBuilder("\"");
        foreach (var character in value)
        {
            if (character == '\\') builder.Append("\\\\");
            else if (character == '"') builder.Append("\\\"");
            else if (character == '\r') builder.Append("\\r");
            else if (character == '\n') builder.Append("\\n");
            else if (character < 32) builder.Append("\\u").Append(((int)character).ToString("x4"));
            else builder.Append(character);
        }
        // The closing quote is appended here, pairing with the opening quote given to the builder.
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Every error goes out as one JSON line, and the flush makes sure a reading process sees it
    /// before the program exits.
    /// </summary>
    static void PrintError(string code)
    {
        Console.WriteLine("{\"ok\":false,\"error\":" + Json(code) + "}");
        Console.Out.Flush();
    }

    /// <summary>
    /// Linear scan of the immediate friend list, asking the native side for each entry in turn. It
    /// returns true on the first index whose ID equals target. A count of zero or a negative count
    /// skips the loop and returns false.
    /// </summary>
    static bool IsFriend(
        IntPtr friends,
        ulong target,
        GetFriendCountDelegate getCount,
        GetFriendByIndexDelegate getByIndex
    )
    {
        var count = getCount(friends, ImmediateFriends);
        for (var index = 0; index < count; index++)
        {
            if (getByIndex(friends, index, ImmediateFriends) == target) return true;
        }
        return false;
    }

    /// <summary>
    /// Checks that the signed-in Steam account is still the one given on the command line. The user
    /// interface accessor is tried under three export names in order, and the first one found is
    /// used. It throws when no accessor exists, when the accessor returns a null interface, or when
    /// the current ID differs from expected, so any of these ends the caller's work.
    /// </summary>
    static void VerifyUser(IntPtr module, ulong expected)
    {
        FriendsAccessorDelegate getUser = null;
        string[] names = {
            "SteamAPI_SteamUser_v023",
            "SteamAPI_SteamUser_v022",
            "SteamAPI_SteamUser_v021",
        };
        foreach (var name in names)
        {
            // A missing export throws inside Function; swallowing it here lets the loop try the
            // next name.
            try {
                getUser = (FriendsAccessorDelegate)Function(
                    module,
                    name,
                    typeof(FriendsAccessorDelegate)
                );
                break;
            } catch { }
        }
        if (getUser == null) throw new Exception("STEAM_USER_INTERFACE_MISSING");
        var user = getUser();
        if (user == IntPtr.Zero) throw new Exception("STEAM_USER_INTERFACE_MISSING");
        var getSteamId = (GetSteamIdDelegate)Function(
            module,
            "SteamAPI_ISteamUser_GetSteamID",
            typeof(GetSteamIdDelegate)
        );
        // Also called from Listen about every twentieth poll, so a change of account while
        // listening ends the loop with this error.
        if (getSteamId(user) != expected) throw new Exception("STEAM_ACCOUNT_CHANGED");
    }

    /// <summary>
    /// Streams friend chat messages using manual callback dispatch. Once all exports are resolved
    /// and the pipe is known, it starts a background thread that flips a shared flag when a line or
    /// end of input arrives on standard input. It then enables message listening and loops: it runs
    /// a dispatch frame, drains every pending callback, and sleeps pollMs between rounds. Each
    /// accepted message is printed as a JSON line with its body and the sender's ID as a string.
    /// </summary>
    static void Listen(
        IntPtr module,
        IntPtr friends,
        ulong expected,
        int pollMs,
        GetFriendCountDelegate getCount,
        GetFriendByIndexDelegate getByIndex
    )
    {
        VerifyUser(module, expected);
        var setListen = (ListenForMessagesDelegate)Function(
            module,
            "SteamAPI_ISteamFriends_SetListenForFriendsMessages",
            typeof(ListenForMessagesDelegate)
        );
        var getMessage = (GetFriendMessageDelegate)Function(
            module,
            "SteamAPI_ISteamFriends_GetFriendMessage",
            typeof(GetFriendMessageDelegate)
        );
        var getPipe = (PipeDelegate)Function(
            module,
            "SteamAPI_GetHSteamPipe",
            typeof(PipeDelegate)
        );
        var manualInit = (ShutdownDelegate)Function(
            module,
            "SteamAPI_ManualDispatch_Init",
            typeof(ShutdownDelegate)
        );
        var dispatch = (DispatchDelegate)Function(
            module,
            "SteamAPI_ManualDispatch_RunFrame",
            typeof(DispatchDelegate)
        );
        var getCallback = (NextCallbackDelegate)Function(
            module,
            "SteamAPI_ManualDispatch_GetNextCallback",
            typeof(NextCallbackDelegate)
        );
        var freeCallback = (DispatchDelegate)Function(
            module,
            "SteamAPI_ManualDispatch_FreeLastCallback",
            typeof(DispatchDelegate)
        );
        // Manual dispatch is initialized before the pipe is fetched and before any RunFrame or
        // GetNextCallback call, since all of these work on the same pipe.
        manualInit();
        var pipe = getPipe();
        // A zero pipe is treated as fatal because the dispatch calls below need a valid pipe.
        if (pipe == 0) throw new Exception("STEAM_PIPE_MISSING");
        int stopped = 0;
        // ReadLine blocks until a line or end of input arrives; either one sets stopped, so the
        // parent can stop listening by writing a line or closing the stream.
        var stopReader = new System.Threading.Thread(() => {
            Console.In.ReadLine();
            System.Threading.Interlocked.Exchange(ref stopped, 1);
        });
        // As a background thread it cannot keep the process alive after Main returns, even if it
        // is still blocked in ReadLine.
        stopReader.IsBackground = true;
        stopReader.Start();
        // This call sits outside the try, so if listening is rejected, the finally that turns
        // listening off does not run.
        if (!setListen(friends, true)) throw new Exception("STEAM_CHAT_LISTEN_REJECTED");
        try {
            // This acknowledgement is printed only after listening was accepted, so a reader can
            // wait for it before expecting message lines.
            Console.WriteLine("{\"ok\":true,\"listening\":true}");
            Console.Out.Flush();
            var pollCount = 0;
            // VolatileRead pairs with the Interlocked.Exchange on the reader thread, so the loop
            // sees the flag change on its next round.
            while (System.Threading.Thread.VolatileRead(ref stopped) == 0)
            {
                // With pollMs at 500 the account is checked again about every 10 seconds, plus the
                // time spent dispatching.
                if (++pollCount >= 20)
                {
                    VerifyUser(module, expected);
                    pollCount = 0;
                }
                dispatch(pipe);
                CallbackMessage callback;
                // Drains every queued callback before sleeping, so a burst of messages is handled
                // within one round.
                while (getCallback(pipe, out callback))
                {
                    try
                    {
                        // The payload is read as an 8-byte sender ID at offset 0 and a 4-byte
                        // message ID at offset 8, which is why at least 12 bytes are needed. A
                        // continue here still runs the finally below, so each callback is freed.
                        if (callback.Id != FriendChatCallback || callback.Size < 12
                            || callback.Data == IntPtr.Zero) continue;
                        var steamId = (ulong)Marshal.ReadInt64(callback.Data);
                        // Messages from IDs that are not on the immediate friend list are dropped
                        // without being fetched.
                        if (!IsFriend(friends, steamId, getCount, getByIndex)) continue;
                        var messageId = Marshal.ReadInt32(callback.Data, 8);
                        // A fresh 4096-byte buffer for each message sets the largest message body
                        // that can be fetched.
                        var bytes = new byte[4096];
                        int entry;
                        var length = getMessage(
                            friends,
                            steamId,
                            messageId,
                            bytes,
                            bytes.Length,
                            out entry
                        );
                        // Only entries whose type is 1 and whose length fits the buffer go on;
                        // anything else is skipped.
                        if (entry != 1 || length <= 0 || length > bytes.Length) continue;
                        // Text is cut at the first nul within the returned length, so a terminator
                        // counted in length does not end up in the body.
                        var end = Array.IndexOf(bytes, (byte)0, 0, length);
                        var body = Encoding.UTF8.GetString(
                            bytes,
                            0,
                            end >= 0 ? end : length
                        );
                        // Bodies that are empty or whitespace only produce no output line.
                        if (String.IsNullOrWhiteSpace(body)) continue;
                        Console.WriteLine(
                            "{\"ok\":true,\"message\":" + Json(body) +
                            ",\"steamId\":" + Json(steamId.ToString()) + "}"
                        );
                        Console.Out.Flush();
                    }
                    finally { freeCallback(pipe); }
                }
                System.Threading.Thread.Sleep(pollMs);
            }
        } finally { setListen(friends, false); }
    }

    /// <summary>
    /// Writes one friend's avatar as directory/&lt;id&gt;.png and reports whether a file was
    /// written. It returns false without touching the disk for a non-positive image handle, a
    /// missing utils pointer or delegate, a failed size query, a zero size, a side over 512, or a
    /// failed pixel copy. The directory is created only once the pixels are in hand.
    /// </summary>
    static bool SaveAvatar(
        string directory,
        ulong id,
        int image,
        IntPtr utils,
        GetImageSizeDelegate getSize,
        GetImageRGBADelegate getPixels
    )
    {
        if (image <= 0 || utils == IntPtr.Zero || getSize == null || getPixels == null)
            return false;
        uint width;
        uint height;
        if (!getSize(utils, image, out width, out height) || width == 0 || height == 0
            || width > 512 || height > 512) return false;
        // Four bytes per pixel; a 64 by 64 image needs 16384 bytes, and the 512 cap keeps the
        // product at most 1048576, well inside int.
        var length = checked((int)(width * height * 4));
        var pixels = new byte[length];
        if (!getPixels(utils, image, pixels, length)) return false;
        Directory.CreateDirectory(directory);
        using (var bitmap = new Bitmap(
            (int)width,
            (int)height,
            PixelFormat.Format32bppArgb
        ))
        {
            for (var y = 0; y < (int)height; y++)
            {
                for (var x = 0; x < (int)width; x++)
                {
                    // Row-major RGBA: with width 64, the pixel at x 2, y 1 starts at byte (64 + 2)
                    // * 4 = 264.
                    var offset = (y * (int)width + x) * 4;
                    bitmap.SetPixel(
                        x,
                        y,
                        Color.FromArgb(
                            pixels[offset + 3],
                            pixels[offset],
                            pixels[offset + 1],
                            pixels[offset + 2]
                        )
                    );
                }
            }
            bitmap.Save(Path.Combine(directory, id + ".png"), ImageFormat.Png);
        }
        return true;
    }

    /// <summary>
    /// Mirrors the native callback record that GetNextCallback fills. Field order and 8-byte
    /// packing decide where Data and Size sit, so they must match the native layout. Listen reads
    /// only Id, Data and Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    struct CallbackMessage
    {
        public int User;
        public int Id;
        public IntPtr Data;
        public int Size;
    }

    /// <summary>
    /// Every delegate uses Cdecl. The bool results marked I1 are read back as one byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool InitDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void RunCallbacksDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void ShutdownDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr FriendsAccessorDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetFriendCountDelegate(IntPtr self, int flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong GetFriendByIndexDelegate(IntPtr self, int index, int flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetFriendPersonaStateDelegate(IntPtr self, ulong steamId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr GetFriendPersonaNameDelegate(IntPtr self, ulong steamId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate bool RequestUserInformationDelegate(IntPtr self, ulong steamId, bool requireNameOnly);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetLargeFriendAvatarDelegate(IntPtr self, ulong steamId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr UtilsAccessorDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool GetImageSizeDelegate(IntPtr self, int image, out uint width, out uint height);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool GetImageRGBADelegate(IntPtr self, int image, [Out] byte[] pixels, int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool ReplyToFriendMessageDelegate(IntPtr self, ulong steamId, IntPtr message);
    /// <summary>
    /// The enabled flag is also passed as a single byte, in line with the one-byte return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool ListenForMessagesDelegate(
        IntPtr self,
        [MarshalAs(UnmanagedType.I1)] bool enabled
    );
    /// <summary>
    /// Copies the text of one message into data, up to size bytes, returns the byte count, and
    /// reports the entry's type through entryType.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetFriendMessageDelegate(
        IntPtr self,
        ulong steamId,
        int messageId,
        [Out] byte[] data,
        int size,
        out int entryType
    );
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int PipeDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void DispatchDelegate(int pipe);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool NextCallbackDelegate(int pipe, out CallbackMessage message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong GetSteamIdDelegate(IntPtr self);

    /// <summary>
    /// Arguments: library path and app ID, plus an avatar directory when there are three arguments.
    /// With five arguments the third is --send or --listen, the fourth is the caller's own 17-digit
    /// ID, and the fifth is a friend's ID or a poll interval in milliseconds. Returns 2 for bad
    /// argument shapes, 1 after printing an error object, and 0 on success.
    /// </summary>
    static int Main(String[] args)
    {
        bool sending = args.Length == 5 && args[2] == "--send";
        bool listening = args.Length == 5 && args[2] == "--listen";
        // Five arguments whose third is not --send or --listen fall through to the error here.
        if (!sending && !listening && args.Length != 2 && args.Length != 3)
        {
            PrintError("INVALID_ARGUMENTS");
            return 2;
        }
        IntPtr module = IntPtr.Zero;
        ShutdownDelegate shutdown = null;
        try
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            // Both variables are set to the given app ID before the library is loaded and
            // initialized.
            Environment.SetEnvironmentVariable("SteamAppId", args[1]);
            Environment.SetEnvironmentVariable("SteamGameId", args[1]);
            module = LoadLibrary(args[0]);
            if (module == IntPtr.Zero) throw new Exception("STEAM_DLL_LOAD_FAILED");
            InitDelegate init;
            // SteamAPI_InitSafe is tried first, and SteamAPI_Init is the fallback. If both are
            // missing, the second lookup's exception gives the error code.
            try
            {
                init = (InitDelegate)Function(
                    module,
                    "SteamAPI_InitSafe",
                    typeof(InitDelegate)
                );
            }
            catch
            {
                init = (InitDelegate)Function(
                    module,
                    "SteamAPI_Init",
                    typeof(InitDelegate)
                );
            }
            shutdown = (ShutdownDelegate)Function(
                module,
                "SteamAPI_Shutdown",
                typeof(ShutdownDelegate)
            );
            var run = (RunCallbacksDelegate)Function(
                module,
                "SteamAPI_RunCallbacks",
                typeof(RunCallbacksDelegate)
            );
            var getFriends = (FriendsAccessorDelegate)Function(
                module,
                "SteamAPI_SteamFriends_v018",
                typeof(FriendsAccessorDelegate)
            );
            // The utils accessor is optional and is tried under two export names in turn. If both
            // are missing, getUtils stays null and avatars are turned off later, while listing
            // still works.
            UtilsAccessorDelegate getUtils = null;
            try
            {
                getUtils = (UtilsAccessorDelegate)Function(
                    module,
                    "SteamAPI_SteamUtils_v010",
                    typeof(UtilsAccessorDelegate)
                );
            }
            catch
            {
                try
                {
                    getUtils = (UtilsAccessorDelegate)Function(
                        module,
                        "SteamAPI_SteamUtils_v009",
                        typeof(UtilsAccessorDelegate)
                    );
                }
                catch { }
            }
            // Exports were only looked up so far; interfaces are taken only after initialization
            // succeeds.
            if (!init()) throw new Exception("STEAM_API_INIT_FAILED");
            var friends = getFriends();
            if (friends == IntPtr.Zero) throw new Exception("STEAM_FRIENDS_INTERFACE_MISSING");
            var getCount = (GetFriendCountDelegate)Function(
                module,
                "SteamAPI_ISteamFriends_GetFriendCount",
                typeof(GetFriendCountDelegate)
            );
            var getByIndex = (GetFriendByIndexDelegate)Function(
                module,
                "SteamAPI_ISteamFriends_GetFriendByIndex",
                typeof(GetFriendByIndexDelegate)
            );
            if (sending || listening)
            {
                ulong ownSteamId;
                // An own ID must parse as an unsigned 64-bit number and have exactly 17
                // characters, so values with leading signs or spaces, or shorter numbers, are
                // rejected.
                if (!UInt64.TryParse(args[3], out ownSteamId) || args[3].Length != 17)
                    throw new Exception("INVALID_STEAM_ID");
                if (listening)
                {
                    int pollMs;
                    // The poll interval is limited to 100 to 1000 ms, which also sets how often
                    // Listen checks the account again.
                    if (!Int32.TryParse(args[4], out pollMs) || pollMs < 100 || pollMs > 1000)
                        throw new Exception("INVALID_ARGUMENTS");
                    Listen(module, friends, ownSteamId, pollMs, getCount, getByIndex);
                    // Shutting down here and clearing the delegate stops the finally block from
                    // calling shutdown a second time.
                    shutdown();
                    shutdown = null;
                    return 0;
                }
                ulong friendSteamId;
                if (!UInt64.TryParse(args[4], out friendSteamId) || args[4].Length != 17)
                    throw new Exception("INVALID_STEAM_ID");
                // The message is everything on standard input up to end of input, so the parent
                // must close the stream before a send can go ahead.
                var body = Console.In.ReadToEnd();
                // Empty or whitespace-only text, an embedded nul, or more than 2048 UTF-8 bytes is
                // rejected. An embedded nul would cut the message short in the native string.
                if (String.IsNullOrWhiteSpace(body) || body.IndexOf('\0') >= 0
                    || Encoding.UTF8.GetByteCount(body) > 2048)
                    throw new Exception("INVALID_MESSAGE");
                VerifyUser(module, ownSteamId);
                if (!IsFriend(friends, friendSteamId, getCount, getByIndex))
                    throw new Exception("STEAM_FRIEND_NOT_FOUND");
                var sendMessage = (ReplyToFriendMessageDelegate)Function(
                    module,
                    "SteamAPI_ISteamFriends_ReplyToFriendMessage",
                    typeof(ReplyToFriendMessageDelegate)
                );
                // A nul is appended so the native side gets a terminated UTF-8 string. The
                // unmanaged copy is freed in the finally even if the send call throws.
                var encoded = Encoding.UTF8.GetBytes(body + "\0");
                var native = Marshal.AllocHGlobal(encoded.Length);
                bool sent;
                try
                {
                    Marshal.Copy(encoded, 0, native, encoded.Length);
                    sent = sendMessage(friends, friendSteamId, native);
                }
                finally { Marshal.FreeHGlobal(native); }
                if (!sent) throw new Exception("STEAM_CHAT_SEND_REJECTED");
                Console.WriteLine("{\"ok\":true,\"sent\":true}");
                Console.Out.Flush();
                shutdown();
                shutdown = null;
                return 0;
            }
            var getState = (GetFriendPersonaStateDelegate)Function(
                module,
                "SteamAPI_ISteamFriends_GetFriendPersonaState",
                typeof(GetFriendPersonaStateDelegate)
            );
            var getName = (GetFriendPersonaNameDelegate)Function(
                module,
                "SteamAPI_ISteamFriends_GetFriendPersonaName",
                typeof(GetFriendPersonaNameDelegate)
            );
            // Requesting user information is optional; without it, names are only read from
            // whatever the client already has.
            RequestUserInformationDelegate requestInfo = null;
            try
            {
                requestInfo = (RequestUserInformationDelegate)Function(
                    module,
                    "SteamAPI_ISteamFriends_RequestUserInformation",
                    typeof(RequestUserInformationDelegate)
                );
            }
            catch { }
            GetLargeFriendAvatarDelegate getAvatar = null;
            GetImageSizeDelegate getImageSize = null;
            GetImageRGBADelegate getImagePixels = null;
            var utils = getUtils == null ? IntPtr.Zero : getUtils();
            if (utils != IntPtr.Zero)
            {
                try
                {
                    getAvatar = (GetLargeFriendAvatarDelegate)Function(
                        module,
                        "SteamAPI_ISteamFriends_GetLargeFriendAvatar",
                        typeof(GetLargeFriendAvatarDelegate)
                    );
                    getImageSize = (GetImageSizeDelegate)Function(
                        module,
                        "SteamAPI_ISteamUtils_GetImageSize",
                        typeof(GetImageSizeDelegate)
                    );
                    getImagePixels = (GetImageRGBADelegate)Function(
                        module,
                        "SteamAPI_ISteamUtils_GetImageRGBA",
                        typeof(GetImageRGBADelegate)
                    );
                }
                catch { getAvatar = null; }
            }
            // Callbacks run once before the friend list is read.
            run();
            var count = getCount(friends, ImmediateFriends);
            var steamIds = new List<ulong>();
            // Zero IDs are skipped, and each kept friend gets a request for its details and its
            // large avatar, so the wait loop below can see results come in.
            for (var index = 0; index < count; index++)
            {
                var steamId = getByIndex(friends, index, ImmediateFriends);
                if (steamId == 0) continue;
                steamIds.Add(steamId);
                if (requestInfo != null) requestInfo(friends, steamId, false);
                if (getAvatar != null) getAvatar(friends, steamId);
            }
            // Waits up to 30 rounds with 50 ms of sleep each, about 1.5 seconds of sleep in all,
            // and stops early once no friend is still missing data. A friend counts as missing
            // while its name is empty or equals its own ID as text, or while its avatar query
            // returns -1.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                run();
                var missing = false;
                foreach (var steamId in steamIds)
                {
                    var currentName = Utf8(getName(friends, steamId));
                    if (String.IsNullOrEmpty(currentName) || currentName == steamId.ToString()
                        || getAvatar != null && getAvatar(friends, steamId) == -1)
                        missing = true;
                }
                if (!missing) break;
                System.Threading.Thread.Sleep(50);
            }
            // The object is built by hand; each friend entry has steamId, persona, name, online,
            // status, avatarCached, game and statusSource.
            var output = new StringBuilder(
                "{\"ok\":true,\"source\":\"steamworks\"," +
                "\"statusReliable\":true,\"friends\":["
            );
            foreach (var steamId in steamIds)
            {
                var state = getState(friends, steamId);
                var online = state != PersonaOffline;
                var name = Utf8(getName(friends, steamId));
                // A comma goes before every entry except the first, which is found by the builder
                // still ending in the opening bracket.
                if (output[output.Length - 1] != '[')
                    output.Append(',');
                output.Append("{\"steamId\":").Append(Json(steamId.ToString()))
                    .Append(",\"persona\":").Append(Json(name))
                    .Append(",\"name\":").Append(Json(name))
                    .Append(",\"online\":").Append(online ? "true" : "false")
                    .Append(",\"status\":").Append(
                        Json(online ? "\u5728\u7ebf" : "\u79bb\u7ebf")
                    );
                var avatarCached = false;
                // Avatars are written only when a directory argument was given. Any exception
                // while saving leaves avatarCached false for that friend and the listing carries
                // on.
                if (args.Length == 3 && getAvatar != null)
                {
                    try
                    {
                        avatarCached = SaveAvatar(
                            args[2],
                            steamId,
                            getAvatar(friends, steamId),
                            utils,
                            getImageSize,
                            getImagePixels
                        );
                    }
                    catch { }
                }
                output.Append(",\"avatarCached\":")
                    .Append(avatarCached ? "true" : "false")
                    .Append(",\"game\":\"\",\"statusSource\":\"steamworks\"}");
            }
            output.Append("]}");
            Console.WriteLine(output.ToString());
            Console.Out.Flush();
            shutdown();
            shutdown = null;
            return 0;
        }
        catch (Exception exception)
        {
            // The exception message, such as a code thrown above or an export name from Function,
            // becomes the printed error code.
            PrintError(exception.Message);
            return 1;
        }
        finally
        {
            // Shutdown runs here only for paths that did not already call it and clear it, such as
            // errors. Any exception it throws is ignored so the library is still unloaded.
            if (shutdown != null) { try { shutdown(); } catch { } }
            if (module != IntPtr.Zero) FreeLibrary(module);
        }
    }
}
