/*
 * Command-line helper that loads a Steam API library from an absolute path, initializes it with
 * app id 570 in the environment, checks that the logged-on account matches an expected id, and
 * reports on one workshop item as JSON lines prefixed "NEC_UGC" on stdout. Main validates six
 * arguments and runs one of three modes: "status" reads the item state once, "query" fetches item
 * details through QueryItem, and "prepare" subscribes, downloads, reports progress and waits for
 * install confirmation. Both waiting paths pump the library's manual callback dispatch, drain and
 * free queued messages, then sleep for the poll interval until a deadline. A background stdin
 * reader sets the shared cancelled flag, which Session checks along with identity and online
 * status. Exceptions raised in Main's try block become an error event and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Web.Script.Serialization;

internal static class SteamWorkshop
{
    /// <summary>
    /// Module handle set once in Main; Api resolves every export against it, so no Api call may
    /// happen before the library is loaded.
    /// </summary>
    private static IntPtr library = IntPtr.Zero;
    /// <summary>
    /// Written by the stdin reader thread and read by Session on the main thread, hence volatile.
    /// </summary>
    private static volatile bool cancelled;

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
    [DllImport("kernel32.dll", CharSet=CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Signatures for the flat C exports, all Cdecl; bool returns and arguments are marshalled as
    /// one byte (I1). Delegates taking self receive an interface pointer obtained in Main.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr Interface();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Init(IntPtr error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Pipe();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Dispatch(int pipe);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Next(int pipe, out Callback message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Result(int pipe, ulong call, IntPtr result, int size, int expected,
        [MarshalAs(UnmanagedType.I1)] out bool failed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ulong Identity(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Online(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint AppId(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ulong Query(IntPtr self, [In] ulong[] items, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Cache(IntPtr self, ulong query,
        uint age);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ulong SendQuery(IntPtr self, ulong query);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool ReleaseQuery(IntPtr self, ulong query);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Details(IntPtr self, ulong query,
        uint index, IntPtr details);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool Download(IntPtr self, ulong item, [MarshalAs(UnmanagedType.I1)] bool priority);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool DownloadInfo(IntPtr self, ulong item,
        out ulong downloaded, out ulong total);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint State(IntPtr self, ulong item);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool InstallInfo(IntPtr self, ulong item,
        out ulong size, StringBuilder folder, uint capacity, out uint timestamp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ulong Subscribe(IntPtr self, ulong item);

    /// <summary>
    /// Header of a queued callback message: Id selects the kind and Data points to Size bytes of
    /// payload. Messages are matched on both Id and Size before Data is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    private struct Callback
    {
        public int User;
        public int Id;
        public IntPtr Data;
        public int Size;
    }

    /// <summary>
    /// Payload of callback 703; Handle names the finished call, and Id and Size describe its result
    /// so they can be checked before fetching it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    private struct Completed
    {
        public ulong Handle;
        public int Id;
        public uint Size;
    }

    /// <summary>
    /// With Pack=8 the 4-byte Result is followed by 4 bytes of padding, so Item sits at offset 8
    /// and Marshal.SizeOf gives 16, the size compared against the completion record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    private struct Subscribed
    {
        public int Result;
        public ulong Item;
    }

    /// <summary>
    /// Laid out as App at 0, padding, Item at 8, Result at 16, for 24 bytes in total; a message of
    /// any other size is ignored.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    private struct Downloaded
    {
        public uint App;
        public ulong Item;
        public int Result;
    }

    /// <summary>
    /// Size works out to 8+4+4+4+1+256 = 277 bytes, rounded up to 280 by the 8-byte alignment of
    /// Handle; QueryItem requires the completion record to report exactly this size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    private struct QueryCompleted
    {
        public ulong Handle;
        public int Result;
        public uint Count;
        public uint Total;
        public byte Cached;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=256)]
        public byte[] Cursor;
    }

    /// <summary>
    /// Read from the same unmanaged buffer as QueryCompleted; only Item, Result, FileType,
    /// Consumer, Banned and Updated are inspected, and the byte arrays are fixed-size text fields
    /// left undecoded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    private struct ItemDetails
    {
        public ulong Item;
        public int Result;
        public int FileType;
        public uint Creator;
        public uint Consumer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=129)]
        public byte[] Title;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8000)]
        public byte[] Description;
        public ulong Owner;
        public uint Created;
        public uint Updated;
        public uint Added;
        public int Visibility;
        public byte Banned;
        public byte Accepted;
        public byte TagsTruncated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=1025)]
        public byte[] Tags;
        public ulong File;
        public ulong Preview;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=260)]
        public byte[] FileName;
        public int FileSize;
        public int PreviewSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=256)]
        public byte[] Url;
        public uint VotesUp;
        public uint VotesDown;
        public float Score;
        public uint Children;
    }

    /// <summary>
    /// Resolves "SteamAPI_" plus name on every call without caching; a missing export surfaces as
    /// "api_unavailable".
    /// </summary>
    private static T Api<T>(string name) where T : class
    {
        IntPtr address = GetProcAddress(library, "SteamAPI_" + name);
        if (address == IntPtr.Zero) throw new Exception("api_unavailable");
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    /// <summary>
    /// Writes one serialized object per line, property names taken from the anonymous type; the
    /// flush makes each event visible to the reading process immediately.
    /// </summary>
    private static void Emit(object value)
    {
        Console.WriteLine("NEC_UGC " + new JavaScriptSerializer().Serialize(value));
        Console.Out.Flush();
    }

    /// <summary>
    /// Checks cancellation first, then that the account id still equals the expected one, then that
    /// it is logged on; called before each native step and on every poll iteration, so a cancel or
    /// account switch stops work within roughly one poll interval.
    /// </summary>
    private static void Session(IntPtr user, ulong expected)
    {
        if (cancelled) throw new Exception("cancelled");
        if (Api<Identity>("ISteamUser_GetSteamID").Invoke(user) != expected)
            throw new Exception("account_changed");
        if (!Api<Online>("ISteamUser_BLoggedOn").Invoke(user))
            throw new Exception("steam_offline");
    }

    /// <summary>
    /// Resolves every export and initializes manual dispatch before creating a request, so a
    /// missing export fails before any query handle exists.
    /// </summary>
    private static void QueryItem(IntPtr ugc, IntPtr user, ulong expected,
        ulong item, int timeout, int poll)
    {
        Query create = Api<Query>("ISteamUGC_CreateQueryUGCDetailsRequest");
        Cache cache = Api<Cache>("ISteamUGC_SetAllowCachedResponse");
        SendQuery send = Api<SendQuery>("ISteamUGC_SendQueryUGCRequest");
        ReleaseQuery release = Api<ReleaseQuery>("ISteamUGC_ReleaseQueryUGCRequest");
        Details details = Api<Details>("ISteamUGC_GetQueryUGCResult");
        State state = Api<State>("ISteamUGC_GetItemState");
        Dispatch run = Api<Dispatch>("ManualDispatch_RunFrame");
        Dispatch free = Api<Dispatch>("ManualDispatch_FreeLastCallback");
        Next nextCallback = Api<Next>("ManualDispatch_GetNextCallback");
        Result resultCall = Api<Result>("ManualDispatch_GetAPICallResult");
        int pipe = Api<Pipe>("GetHSteamPipe").Invoke();
        Api<VoidCall>("ManualDispatch_Init").Invoke();
        // ulong.MaxValue marks "no handle"; the finally block releases only a real handle, and a
        // creation call returning this value counts as failure.
        ulong query = ulong.MaxValue;
        try {
            Session(user, expected);
            query = create.Invoke(ugc, new ulong[] { item }, 1);
            // Passing age 0 to the cached-response setter goes with the later check that the
            // result is not cached.
            if (query == ulong.MaxValue || !cache.Invoke(ugc, query, 0))
                throw new Exception("query_failed");
            ulong remote = send.Invoke(ugc, query);
            // A call handle of 0 means the request was not sent.
            if (remote == 0) throw new Exception("query_failed");
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeout) {
                Session(user, expected);
                run.Invoke(pipe);
                Callback message;
                // Each dequeued message is freed by the finally block, including those skipped
                // with continue, since continue inside try still runs it.
                while (nextCallback.Invoke(pipe, out message)) {
                    try {
                        // Only call-completion messages of the exact record size are considered;
                        // everything else is skipped.
                        if (message.Id != 703 || message.Size != Marshal.SizeOf(typeof(Completed)))
                            continue;
                        Completed completed = (Completed)Marshal.PtrToStructure(
                            message.Data, typeof(Completed));
                        // Completions of other calls are skipped, but a matching handle with the
                        // wrong result id or size is treated as a protocol error rather than
                        // skipped.
                        if (completed.Handle != remote) continue;
                        int queryResultSize = Marshal.SizeOf(typeof(QueryCompleted));
                        if (completed.Id != 3401 || completed.Size != queryResultSize)
                            throw new Exception("api_protocol_error");
                        // Sized to the larger of the two records so the same buffer holds the
                        // query completion first and then the item details.
                        IntPtr queryResult = Marshal.AllocHGlobal(Math.Max(queryResultSize,
                            Marshal.SizeOf(typeof(ItemDetails))));
                        try {
                            bool failed;
                            if (!resultCall.Invoke(pipe, remote, queryResult,
                                    queryResultSize, 3401, out failed) || failed)
                                throw new Exception("query_failed");
                            QueryCompleted result = (QueryCompleted)Marshal.PtrToStructure(
                                queryResult, typeof(QueryCompleted));
                            // The result must name this query, report result 1, contain exactly
                            // one item and not be cached.
                            if (result.Handle != query || result.Result != 1
                                || result.Count != 1 || result.Cached != 0)
                                throw new Exception("query_failed");
                            // Index 0 is the only entry, since the request was created for one
                            // item.
                            if (!details.Invoke(ugc, query, 0, queryResult))
                                throw new Exception("query_failed");
                            ItemDetails itemDetails = (ItemDetails)Marshal.PtrToStructure(
                                queryResult, typeof(ItemDetails));
                            // Rejects a result whose item id differs, whose consumer app is not
                            // 570, whose result is not 1, which is banned, or whose file type is
                            // non-zero.
                            if (itemDetails.Item != item || itemDetails.Consumer != 570
                                || itemDetails.Result != 1 || itemDetails.Banned != 0
                                || itemDetails.FileType != 0)
                                throw new Exception("query_failed");
                            // State is read first and Session runs again before emitting, so a
                            // report is only produced if the account is still valid after the
                            // reads.
                            uint itemState = state.Invoke(ugc, item);
                            Session(user, expected);
                            // installed is bit 4 of the state: state 5 gives 5 & 4 = 4, so true;
                            // state 1 gives false. The id goes out as a string, so values above
                            // 2^53 survive readers that parse JSON numbers as doubles.
                            Emit(new { type = "query", itemId = item.ToString(),
                                appId = itemDetails.Consumer, installed = (itemState & 4) != 0,
                                state = itemState, updated = itemDetails.Updated });
                            // Returning runs the finally blocks in order: free the buffer, free
                            // the callback, release the query.
                            return;
                        } finally { Marshal.FreeHGlobal(queryResult); }
                    } finally { free.Invoke(pipe); }
                }
                Thread.Sleep(poll);
            }
            // Reached when the deadline passes without a matching completion; the deadline is
            // counted from just after the request was sent.
            throw new Exception("timeout");
        } finally {
            if (query != ulong.MaxValue) release.Invoke(ugc, query);
        }
    }

    public static int Main(string[] args)
    {
        // Guards Shutdown in the finally block; set only after InitFlat returns 0.
        bool initialized = false;
        // 1024-byte buffer handed to InitFlat for its error text; the text is not read, and the
        // buffer is freed in the finally block.
        IntPtr errorMessage = IntPtr.Zero;
        try {
            ulong expected, item;
            int timeout, poll;
            // Requires exactly six arguments: a rooted path whose file name is exactly
            // "steam_api64.dll", an account id, a non-zero item id, a mode, a timeout of 1000 to
            // 1800000 ms and a poll interval of 20 to 1000 ms. For example, a timeout of "999" or
            // a poll of "1500" fails.
            if (args.Length != 6 || !Path.IsPathRooted(args[0])
                || Path.GetFileName(args[0]) != "steam_api64.dll"
                || !ulong.TryParse(args[1], out expected)
                || !ulong.TryParse(args[2], out item) || item == 0
                || (args[3] != "status" && args[3] != "prepare"
                    && args[3] != "query")
                || !int.TryParse(args[4], out timeout) || timeout < 1000
                || timeout > 1800000 || !int.TryParse(args[5], out poll)
                || poll < 20 || poll > 1000)
                throw new Exception("invalid_request");
            // Set before the library is loaded, so both values are in the process environment when
            // InitFlat runs.
            Environment.SetEnvironmentVariable("SteamAppId", "570");
            Environment.SetEnvironmentVariable("SteamGameId", "570");
            library = LoadLibraryEx(args[0], IntPtr.Zero, 0x00001100);
            if (library == IntPtr.Zero) throw new Exception("api_unavailable");
            errorMessage = Marshal.AllocHGlobal(1024);
            // Any non-zero return counts as failure.
            if (Api<Init>("InitFlat").Invoke(errorMessage) != 0)
                throw new Exception("api_init_failed");
            initialized = true;
            // A null interface pointer or an app id other than 570 aborts before any item is
            // touched.
            IntPtr ugc = Api<Interface>("SteamUGC_v021").Invoke();
            IntPtr user = Api<Interface>("SteamUser_v023").Invoke();
            IntPtr utils = Api<Interface>("SteamUtils_v010").Invoke();
            if (ugc == IntPtr.Zero || user == IntPtr.Zero || utils == IntPtr.Zero
                || Api<AppId>("ISteamUtils_GetAppID").Invoke(utils) != 570)
                throw new Exception("api_unavailable");
            // Every mode is gated on this identity and online check.
            Session(user, expected);
            State stateRead = Api<State>("ISteamUGC_GetItemState");
            // Status mode makes one state read, with no callback dispatch and no stdin reader.
            if (args[3] == "status") {
                Emit(new { type = "status", state = stateRead.Invoke(ugc, item) });
                return 0;
            }
            // Started only for the waiting modes; as a background thread it does not keep the
            // process alive after Main returns.
            Thread reader = new Thread(delegate() {
                Console.In.ReadLine();
                cancelled = true;
            });
            reader.IsBackground = true;
            reader.Start();
            if (args[3] == "query") {
                QueryItem(ugc, user, expected, item, timeout, poll);
                return 0;
            }
            // Prepare-mode exports are resolved up front, so a missing one fails before
            // subscribing.
            Subscribe subscribe = Api<Subscribe>("ISteamUGC_SubscribeItem");
            Download download = Api<Download>("ISteamUGC_DownloadItem");
            DownloadInfo downloadInfo = Api<DownloadInfo>("ISteamUGC_GetItemDownloadInfo");
            InstallInfo installInfo = Api<InstallInfo>("ISteamUGC_GetItemInstallInfo");
            Dispatch run = Api<Dispatch>("ManualDispatch_RunFrame");
            Dispatch free = Api<Dispatch>("ManualDispatch_FreeLastCallback");
            Next nextCallback = Api<Next>("ManualDispatch_GetNextCallback");
            Result resultCall = Api<Result>("ManualDispatch_GetAPICallResult");
            int pipe = Api<Pipe>("GetHSteamPipe").Invoke();
            Api<VoidCall>("ManualDispatch_Init").Invoke();
            // Started before subscribing, so the timeout bounds subscription, download and install
            // together.
            Stopwatch clock = Stopwatch.StartNew();
            Session(user, expected);
            ulong subscription = subscribe.Invoke(ugc, item);
            // A call handle of 0 means the subscription call was not issued.
            if (subscription == 0) throw new Exception("subscribe_failed");
            Emit(new { type = "subscribing" });
            // Progress flags are set once each and only in order: subscribed, then
            // downloadStarted, then downloaded.
            bool subscribed = false, downloadStarted = false, downloaded = false;
            // Sentinels that make the first state reading and first progress reading differ from
            // any prior value, so both are emitted.
            uint lastState = uint.MaxValue;
            ulong lastCurrent = ulong.MaxValue, lastTotal = ulong.MaxValue;
            // Lets the first progress check pass at once: at 0 ms elapsed, 0 - (-1000) = 1000,
            // which is at least 250.
            long lastProgress = -1000;
            while (clock.ElapsedMilliseconds < timeout) {
                Session(user, expected);
                run.Invoke(pipe);
                Callback message;
                while (nextCallback.Invoke(pipe, out message)) {
                    try {
                        if (message.Id == 703 && message.Size == Marshal.SizeOf(typeof(Completed))) {
                            Completed completed = (Completed)Marshal.PtrToStructure(message.Data, typeof(Completed));
                            // Only the completion of this subscription call is handled; a
                            // mismatched result id or size for it is a protocol error.
                            if (completed.Handle == subscription) {
                                int resultSize = Marshal.SizeOf(typeof(Subscribed));
                                if (completed.Id != 1313 || completed.Size != resultSize)
                                    throw new Exception("api_protocol_error");
                                IntPtr result = Marshal.AllocHGlobal(resultSize);
                                try {
                                    bool failed;
                                    if (!resultCall.Invoke(pipe, subscription, result,
                                            resultSize, 1313, out failed) || failed)
                                        throw new Exception("subscribe_failed");
                                    Subscribed value = (Subscribed)Marshal.PtrToStructure(result, typeof(Subscribed));
                                    // Requires result 1 and the requested item id.
                                    if (value.Result != 1 || value.Item != item)
                                        throw new Exception("subscribe_failed");
                                    subscribed = true;
                                } finally { Marshal.FreeHGlobal(result); }
                            }
                        } else if (message.Id == 3406 && message.Size == Marshal.SizeOf(typeof(Downloaded))) {
                            // Ignored unless the download was already requested and the event
                            // names app 570 and this item, so earlier or unrelated events do not
                            // end the wait.
                            Downloaded value = (Downloaded)Marshal.PtrToStructure(message.Data, typeof(Downloaded));
                            if (downloadStarted && value.App == 570 && value.Item == item) {
                                if (value.Result != 1) throw new Exception("download_failed");
                                downloaded = true;
                            }
                        }
                    } finally { free.Invoke(pipe); }
                }
                // The download is requested once, right after the subscription is confirmed, after
                // the queue has been drained.
                if (subscribed && !downloadStarted) {
                    Session(user, expected);
                    if (!download.Invoke(ugc, item, false))
                        throw new Exception("download_failed");
                    downloadStarted = true;
                    Emit(new { type = "downloading" });
                }
                // Progress is polled at most every 250 ms and emitted only when the byte counts
                // change and form a plausible pair: total above 0 and current not above total.
                if (downloadStarted && !downloaded && clock.ElapsedMilliseconds - lastProgress >= 250) {
                    lastProgress = clock.ElapsedMilliseconds;
                    ulong current, total;
                    if (downloadInfo.Invoke(ugc, item, out current, out total)
                            && total > 0 && current <= total) {
                        if (current != lastCurrent || total != lastTotal) {
                            Emit(new { type = "downloading", current = current.ToString(),
                                total = total.ToString() });
                            lastCurrent = current;
                            lastTotal = total;
                        }
                    }
                }
                // State is read every iteration and emitted only on change.
                uint state = stateRead.Invoke(ugc, item);
                if (state != lastState) { Emit(new { type = "state", state = state }); lastState = state; }
                // Mask 5 requires bits 1 and 4 set and mask 56 requires bits 8, 16 and 32 clear:
                // state 5 passes, while state 13 fails because 13 & 56 = 8.
                if (downloaded && (state & 5) == 5 && (state & 56) == 0) {
                    Session(user, expected);
                    StringBuilder folder = new StringBuilder(4096);
                    ulong size;
                    uint timestamp;
                    // Install details must be readable for the run to count as complete; the
                    // capacity passed matches the builder's 4096.
                    if (!installInfo.Invoke(ugc, item, out size, folder, 4096, out timestamp))
                        throw new Exception("install_unconfirmed");
                    Emit(new { type = "installed", state = state, size = size.ToString(),
                        folder = folder.ToString() });
                    return 0;
                }
                Thread.Sleep(poll);
            }
            // Reached when the deadline passes before install is confirmed.
            throw new Exception("timeout");
        } catch (Exception exception) {
            // Each failure reaches the reader as a single error event carrying the exception
            // message.
            Emit(new { type = "error", error = exception.Message });
            return 1;
        } finally {
            // Shutdown runs only after a successful InitFlat, on every exit path including status
            // mode and errors.
            if (initialized)
                Api<VoidCall>("Shutdown").Invoke();
            if (errorMessage != IntPtr.Zero)
                Marshal.FreeHGlobal(errorMessage);
        }
    }
}
