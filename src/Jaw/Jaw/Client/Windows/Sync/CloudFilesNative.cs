/*
 * Defines constants, sequential-layout structs and generated P/Invoke entry points that mirror the
 * Cloud Files API. These let managed code register and connect a sync root, create or convert
 * placeholders and answer data requests. Every struct is passed by pointer, so field order and
 * field sizes must match the native layout exactly. The connection, transfer and request keys in
 * CallbackInfo have counterparts in OperationInfo, which lets a fetch callback reply through
 * CfExecute.
 */
using System.Runtime.InteropServices;

namespace Jaw.Client.Windows.Sync;

/// <summary>
/// P/Invoke bindings for Windows Cloud Files API (cldapi.dll).
/// Available on Windows 10 1709+.
/// </summary>
internal static partial class CloudFilesNative
{
    /// <summary>
    /// Each LibraryImport below resolves against this one module name, so renaming it changes every
    /// binding at once.
    /// </summary>
    private const string CldApi = "cldapi.dll";

    // ── Callback type enum ──
    public const uint CallbackTypeFetchData = 0;
    /// <summary>
    /// An entry with this type marks the end of the CallbackRegistration table that
    /// CfConnectSyncRoot reads.
    /// </summary>
    public const uint CallbackTypeNone = 0xFFFFFFFF;

    // ── Flags ──
    public const uint RegisterFlagUpdate = 0x00000001;
    /// <summary>
    /// These are bit flags and can be combined with OR; for example, update plus mark-in-sync gives
    /// 0x1 | 0x4 = 0x5.
    /// </summary>
    public const uint RegisterFlagMarkInSyncOnRoot = 0x00000004;

    // ── Hydration policy constants ──
    public const ushort HydrationFull = 2;

    // ── Population policy constants ──
    public const ushort PopulationAlwaysFull = 3;

    // ── Placeholder create flags ──
    public const uint PlaceholderCreateMarkInSync = 0x00000002;

    // ── Convert flags ──
    public const uint ConvertMarkInSync = 0x00000001;

    // ── File attributes for placeholders ──
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    // ── Operation types ──
    public const uint OperationTransferData = 0x00;

    // ── Status ──
    public const int StatusSuccess = 0x00000000;
    /// <summary>
    /// The unchecked cast is needed because 0xC0000001 exceeds int.MaxValue, so it is stored as a
    /// negative int with the high failure bit set.
    /// </summary>
    public const int StatusUnsuccessful = unchecked((int)0xC0000001);

    // ── Chunk size used in fetch ──
    public const int Chunk = 4096;

    // ── Structures ──

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct SyncRegistration
    {
        /// <summary>
        /// Set this to the struct's own size before passing it, so the native side can tell which
        /// layout it received.
        /// </summary>
        public uint StructSize;
        /// <summary>
        /// These raw pointers are not owned by the struct, so their strings must stay pinned for
        /// the whole native call.
        /// </summary>
        public char* ProviderName;
        public char* ProviderVersion;
        public void* SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public void* FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SyncPolicies
    {
        /// <summary>
        /// Each policy is a primary/modifier ushort pair, for example HydrationFull with modifier
        /// 0.
        /// </summary>
        public uint StructSize;
        public ushort HydrationPrimary;
        public ushort HydrationModifier;
        public ushort PopulationPrimary;
        public ushort PopulationModifier;
        public uint InSync;
        public uint HardLink;
        public uint PlaceholderManagement;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CallbackRegistration
    {
        public uint Type;
        /// <summary>
        /// This holds an unmanaged function pointer, which must remain callable for as long as the
        /// sync root stays connected.
        /// </summary>
        public IntPtr Callback;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct CallbackInfo
    {
        public uint StructSize;
        public long ConnectionKey;
        public void* CallbackContext;
        public char* VolumeGuidName;
        public char* VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public void* SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public void* FileIdentity;
        public uint FileIdentityLength;
        public char* NormalizedPath;
        /// <summary>
        /// TransferKey and RequestKey, together with ConnectionKey, are copied into OperationInfo
        /// to identify which request a CfExecute reply answers.
        /// </summary>
        public long TransferKey;
        public byte PriorityHint;
        public void* CorrelationVector;
        public void* ProcessInfo;
        public long RequestKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct OperationInfo
    {
        public uint StructSize;
        public uint Type;
        public long ConnectionKey;
        public long TransferKey;
        public void* CorrelationVector;
        public void* SyncStatus;
        public long RequestKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FetchDataParameters
    {
        // CF_OPERATION_PARAMETERS union is 8-byte aligned (contains pointers),
        // so there must be padding between ParamSize and the union data.
        public uint ParamSize;
        /// <summary>
        /// With this padding, ParamSize sits at offset 0, Flags at 8 and RequiredFileOffset at 16.
        /// </summary>
        public uint UnionPadding;
        public uint Flags;
        public uint FlagsPadding;
        public long RequiredFileOffset;
        public long RequiredLength;
        public long OptionalFileOffset;
        public long OptionalLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct TransferDataParameters
    {
        // CF_OPERATION_PARAMETERS union is 8-byte aligned (contains pointers),
        // so there must be padding between ParamSize and the union data.
        public uint ParamSize;
        /// <summary>
        /// The resulting offsets are ParamSize 0, Flags 8, CompletionStatus 12, Buffer 16, Offset
        /// 24 and Length 32, for 40 bytes in total.
        /// </summary>
        public uint UnionPadding;
        public uint Flags;
        /// <summary>
        /// Takes an NTSTATUS such as StatusSuccess or StatusUnsuccessful to report the outcome of
        /// the transfer.
        /// </summary>
        public int CompletionStatus;
        public void* Buffer;
        public long Offset;
        public long Length;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct PlaceholderCreateInfo
    {
        public char* RelativeFileName;
        public FileBasicInfo BasicInfo;
        public long FileSize;
        public void* FileIdentity;
        public uint FileIdentityLength;
        public uint Flags;
        /// <summary>
        /// The native call fills this in for each entry, so one failed placeholder can be told
        /// apart from the rest of the batch.
        /// </summary>
        public int Result;
        public long CreateUsn;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FileBasicInfo
    {
        /// <summary>
        /// The time fields are 64-bit FILETIME-style values, counting 100-ns intervals since 1601
        /// UTC.
        /// </summary>
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    // ── P/Invoke declarations ──

    [LibraryImport(CldApi)]
    public static partial int CfDisconnectSyncRoot(long connectionKey);

    /// <summary>
    /// These bindings return an HRESULT as an int, where 0 means success and negative values mean
    /// failure.
    /// </summary>
    [LibraryImport(CldApi, StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int CfRegisterSyncRoot(
        string syncRootPath,
        SyncRegistration* registration,
        SyncPolicies* policies,
        uint flags);

    [LibraryImport(CldApi, StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int CfUnregisterSyncRoot(string syncRootPath);

    /// <summary>
    /// The key written to connectionKey is the one that CfDisconnectSyncRoot later needs.
    /// </summary>
    [LibraryImport(CldApi, StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int CfConnectSyncRoot(
        string syncRootPath,
        CallbackRegistration* callbackTable,
        void* callbackContext,
        uint flags,
        out long connectionKey);

    /// <summary>
    /// entriesProcessed can be lower than count, and entries past that point were not attempted.
    /// </summary>
    [LibraryImport(CldApi, StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int CfCreatePlaceholders(
        string baseDirectoryPath,
        PlaceholderCreateInfo* placeholders,
        uint count,
        uint flags,
        out uint entriesProcessed);

    /// <summary>
    /// The handle is passed as a raw nint, and a zero overlapped pointer makes the call
    /// synchronous.
    /// </summary>
    [LibraryImport(CldApi)]
    public static unsafe partial int CfConvertToPlaceholder(
        nint fileHandle,
        void* fileIdentity,
        uint fileIdentityLength,
        uint flags,
        out long convertUsn,
        nint overlapped);

    [LibraryImport(CldApi, StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int CfGetSyncRootInfoByPath(
        string filePath,
        int infoClass,
        void* infoBuffer,
        uint infoBufferLength,
        out uint returnedLength);

    /// <summary>
    /// The parameter is typed as TransferDataParameters, so this binding can only send
    /// data-transfer replies.
    /// </summary>
    [LibraryImport(CldApi)]
    public static unsafe partial int CfExecute(
        OperationInfo* operationInfo,
        TransferDataParameters* operationParameters);
}
