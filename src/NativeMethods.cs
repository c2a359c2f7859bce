/*
 * Binds the native ePassportAPI library and a few C runtime and Windows helpers, and bridges them
 * to managed code in both directions. Outgoing calls return an int status; ThrowOnReturnCode turns
 * a nonzero status into an EPassportAPIException, and the converter methods translate enum and
 * error values between the two sides. Incoming calls from native code (custom reader I/O, logging,
 * terminal authentication) arrive through the delegates kept in static fields. They find their
 * managed object through a GCHandle stored as an int in the first four bytes of a native handler
 * block, and they report failure as a status code rather than an exception. Blocks handed to
 * native code are malloc'd here and go back through the matching free paths, so allocation and
 * release must stay paired.
 */
using EPassportAPI;
using std;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class NativeMethods {
    /// <summary>
    /// Binds msvcrt's free under the name delete. The Delete* helpers below call it to release a
    /// handler or list block when bit 0 of their flags is set, using the same runtime free as the
    /// free import further down.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention  = CallingConvention.Cdecl, EntryPoint = "free", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void delete(void* memory);

    [DllImport("kernel32", CallingConvention  = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    /// <summary>
    /// Like the other ePassportAPI imports, this returns 0 on success and a nonzero status
    /// otherwise. Callers pass that status to ThrowOnReturnCode, which maps it through
    /// ConvertToErrorCode.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIRemoveRevocationList(RevocationListHandle* revocationList);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetRevocationList(int p0, RevocationListHandle** p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetRevocationListCount(int* p0);

    /// <summary>
    /// reference is a pointer-to-pointer, so the library writes the resulting handle address into
    /// the caller's variable.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIAddRevocationList(EPassportAPIDataBuffer* revocationList, RevocationListHandle** reference);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetX509CertificateInfo(EPassportAPIDataBuffer* p0, EPassportAPIX509CertificateInfo** p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetCVCertificateInfo(EPassportAPIDataBuffer* p0, EPassportAPICVCertificateInfo** p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIRemoveCertificate(CertificateHandle* certificate);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetX509Certificate(CertificateHandle* p0, int p1, CertificateHandle** p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetX509CertificateCount(CertificateHandle* p0, int* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIAddX509Certificate(EPassportAPIDataBuffer* certificate, CertificateHandle** reference);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetCVCertificate(CertificateHandle* p0, int p1, CertificateHandle** p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetCVCertificateCount(CertificateHandle* p0, int* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIAddCVCertificate(EPassportAPIDataBuffer* certificate, CertificateHandle** reference);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPISaveCertificateDatabase(sbyte* p0);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPILoadCertificateDatabase(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetRawRevocationList(RevocationListHandle* p0, EPassportAPIDataBuffer** p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPISetCVCertificateKey(CertificateHandle* p0, EPassportAPIDataBuffer* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetPrivateKey(CertificateHandle* p0, EPassportAPIDataBuffer** p1);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIFree(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetRawCertificate(CertificateHandle* p0, EPassportAPIDataBuffer** p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIConvertImage(EPassportAPIImageFormat p0, EPassportAPIDataBuffer* p1, EPassportAPIImageFormat p2, EPassportAPIDataBuffer** p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetIDLOptionalIssuingAuthorityDetails(EPassportAPIDataBuffer* p0, EPassportAPIIDLOptionalIssuingAuthorityDetails** p1);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetIDLOptionalLicenseHolderDetails(EPassportAPIDataBuffer* p0, EPassportAPIIDLOptionalLicenseHolderDetails** p1);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetIDLMandatoryTextElements(EPassportAPIDataBuffer* p0, EPassportAPIIDLMandatoryTextElements** p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetAdditionalDocumentDetails(EPassportAPIDataBuffer* p0, EPassportAPIAdditionalDocumentDetails** p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetAdditionalPersonalDetails(EPassportAPIDataBuffer* p0, EPassportAPIAdditionalPersonalDetails** p1);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetIDLImages(EPassportAPIDataBuffer* p0, EPassportAPIBiometricImageVector** p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetImages(EPassportAPIDataBuffer* p0, EPassportAPIBiometricImageVector** p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetMRZ(EPassportAPIDataBuffer* p0, sbyte** p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetPassports(sbyte* p0, EPassportAPIReaderOptions* p1, EPassportAPIStringVector** p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetPassportReaders(EPassportAPIStringVector** p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIUnregisterCustomReader(sbyte* name);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIRegisterCustomReader(sbyte* name, EPassportAPICustomReaderInterface* reader);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ePassportAPIClearPassiveAuthenticationInterface();

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ePassportAPIInitPassiveAuthenticationLocalStorage();

    /// <summary>
    /// configuration has the form CreateWebserviceConfiguration builds, with its string fields as
    /// native ANSI pointers.
    /// </summary>
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIInitPassiveAuthenticationTCCInterface(EPassportAPIWebserviceConfiguration* configuration);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ePassportAPIClearTerminalAuthenticationInterface();

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int ePassportAPIInitTerminalAuthenticationLocalStorage();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIInitTerminalAuthenticationTCCInterface(EPassportAPIWebserviceConfiguration* configuration);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIInitTerminalAuthenticationCallbackInterfaceEx(EPassportAPITerminalAuthenticationInterface* callbackInterface, uint flags);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ePassportAPIFrameworkDestroy();

    /// <summary>
    /// logFunction is a raw function pointer; NativeLoggingFunction below has the matching cdecl
    /// (arg, message) shape.
    /// </summary>
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIFrameworkInit(uint flags, IntPtr logFunction, void* logArgument);

    /// <summary>
    /// Called twice by the converters below. The first call passes a null destination and zero size
    /// to get the needed length; the second fills the buffer. It returns the number of wide chars,
    /// or 0 on failure.
    /// </summary>
    [DllImport("kernel32", CallingConvention  = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* multiByteString, int byteCount, char* wideString, int charCount);

    /// <summary>
    /// Returns the byte count before the terminating zero. ReadNativeString passes it as the length
    /// to convert, so the terminator itself is not converted.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe uint strlen(sbyte* str);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIFreePassport(PassportHandle* passport, EPassportAPIDisconnectMode mode);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetDocumentSignerCertificate(PassportHandle* p0, EPassportAPIFileType p1, EPassportAPIDataBuffer** p2, EPassportAPIDataBuffer** p3);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPICheckDatagroupHash(PassportHandle* p0, int p1, EPassportAPICheckResult* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPICheckFileSignatureWithCSCACertificates(PassportHandle* p0, EPassportAPIFileType p1, EPassportAPIDataBufferArray* p2, EPassportAPISignatureValidationResult* p3);

    /// <summary>
    /// p2 is marshalled as a single byte, 1 for true and 0 for false.
    /// </summary>
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPICheckFileSignature(PassportHandle* p0, EPassportAPIFileType p1, [MarshalAs(UnmanagedType.U1)] bool p2, EPassportAPISignatureValidationResult* p3);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIGetDatagroup(PassportHandle* p0, int p1, EPassportAPIDataBuffer** p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetDatagroups(PassportHandle* passport, EPassportAPIFileType fileType, uint* mask);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIGetFile(PassportHandle* p0, EPassportAPIFileType p1, EPassportAPIDataBuffer** p2);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIPerformTerminalAuthentication2(PassportHandle* passport, uint flags);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIPerformChipAuthentication(PassportHandle* passport);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIPerformActiveAuthentication(PassportHandle* passport);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIGetPassportInfo(PassportHandle* p0, EPassportAPIPassportInfo** p1);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ePassportAPIPerformBap(PassportHandle* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIPerformPace(PassportHandle* p0, EPassportAPISecretType p1, sbyte* p2);

    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ePassportAPIPerformBac(PassportHandle* p0, sbyte* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int ePassportAPIInitPassport(sbyte* reader, EPassportAPIReaderOptions* options, PassportHandle** passport);

    /// <summary>
    /// Blocks malloc'd in this class (data buffers, buffer arrays, held replies and the reader
    /// list) are released with the C runtime free, not with ePassportAPIFree.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint size);

    /// <summary>
    /// Returns the text for the most recent failure. ThrowOnReturnCode copies it into the exception
    /// message.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ePassportAPI", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe sbyte* ePassportAPIGetLastError();

    /// <summary>
    /// Returns 0 on success and an error number otherwise; ConvertToUtcTime passes that value
    /// through unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("msvcrt", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _gmtime64_s(tm* _Tm, long* _Time);

    [DllImport("msvcrt", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* memory);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention  = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    internal static unsafe int ConnectCustomReader(void* userptr)
    {
        int result;
        // Native code passes the handler as an untyped userptr. This overload recasts it and
        // forwards to the typed overload, which does the work, and returns that status unchanged.
        result = ConnectCustomReader((CustomReaderHandler*)userptr);
        return result;
    }

    internal static unsafe int DisconnectCustomReader(void* userptr)
    {
        int result;
        // Same recast-and-forward as the connect wrapper; status 0 means the reader disconnected
        // without throwing.
        result = DisconnectCustomReader((CustomReaderHandler*)userptr);
        return result;
    }

    internal static unsafe int ResetCustomReader(void* userptr)
    {
        int result;
        // Same recast-and-forward; the typed overload calls Reset on the managed reader.
        result = ResetCustomReader((CustomReaderHandler*)userptr);
        return result;
    }

    internal static unsafe int TransmitToCustomReader(void* userptr, EPassportAPIDataBuffer* request, EPassportAPIDataBuffer** response)
    {
        int result;
        // Forwards the request and the response slot unchanged; the typed overload fills the slot
        // with the handler's held reply.
        result = TransmitToCustomReader((CustomReaderHandler*)userptr, request, response);
        return result;
    }

    internal static unsafe int ReleaseCustomReaderResponse(void* userptr, EPassportAPIDataBuffer* data)
    {
        int result;
        // Forwards to the typed release, which frees the handler's held reply.
        result = ReleaseCustomReaderResponse((CustomReaderHandler*)userptr, data);
        return result;
    }

    internal static unsafe int ConnectCustomReader(CustomReaderHandler* handler)
    {
        int result;
        CustomReaderInterface readerInterface;
        try
        {
            // The handler's first four bytes are read as the GCHandle slot that
            // SetCustomReaderInterface filled, which gives back the managed reader object.
            readerInterface = GetCustomReaderInterface((CustomReaderInterfaceHolder*)handler);
            readerInterface.Connect();
            // 0 is returned only when Connect comes back without throwing.
            result = 0;
        }
        catch (EPassportAPIException ex)
        {
            // A library exception carries its own ErrorCode, which is mapped back to the native
            // number. For example, CardErrorAccessDenied becomes 26.
            result = ConvertFromErrorCode(ex.Error);
        }
        catch (Exception)
        {
            // Any other exception becomes 1, the generic failure code, so no managed exception
            // passes back into the native caller.
            result = 1;
        }
        return result;
    }

    internal static unsafe int DisconnectCustomReader(CustomReaderHandler* handler)
    {
        int result;
        CustomReaderInterface readerInterface;
        try
        {
            readerInterface = GetCustomReaderInterface((CustomReaderInterfaceHolder*)handler);
            // Same pattern as connect: success gives 0, a library exception gives its mapped code,
            // and anything else gives 1.
            readerInterface.Disconnect();
            result = 0;
        }
        catch (EPassportAPIException ex)
        {
            result = ConvertFromErrorCode(ex.Error);
        }
        catch (Exception)
        {
            result = 1;
        }
        return result;
    }

    internal static unsafe int ResetCustomReader(CustomReaderHandler* handler)
    {
        int result;
        CustomReaderInterface readerInterface;
        try
        {
            readerInterface = GetCustomReaderInterface((CustomReaderInterfaceHolder*)handler);
            // Same status contract as connect and disconnect.
            readerInterface.Reset();
            result = 0;
        }
        catch (EPassportAPIException ex)
        {
            result = ConvertFromErrorCode(ex.Error);
        }
        catch (Exception)
        {
            result = 1;
        }
        return result;
    }

    internal static unsafe int ReleaseCustomReaderResponse(CustomReaderHandler* handler, EPassportAPIDataBuffer* data)
    {
        int result;
        // Frees the handler's held reply, which is the buffer TransmitToCustomReader handed out;
        // the data argument is not read. FreeStringBuffer zeroes the buffer, so a later transmit
        // or destroy finds nothing left to free.
        FreeStringBuffer(&handler->Reply);
        // Reports success unconditionally, since freeing the held reply cannot fail here.
        result = 0;
        return result;
    }

    internal static unsafe CustomReaderInterfaceHolder* SetCustomReaderInterface(CustomReaderInterfaceHolder* holder, CustomReaderInterface readerInterface)
    {
        CustomReaderInterfaceHolder* result;
        // GCHandle.Alloc keeps the reader reachable and gives it a handle value that stays fixed
        // even if the collector moves the object. The value is stored as an int in the holder's
        // first four bytes and is released by FreeCustomReaderInterface.
        IntPtr handle = (IntPtr)GCHandle.Alloc(readerInterface);
        *(int*)holder = handle.ToInt32();
        // Returns the holder itself, so the caller can keep using the same block.
        result = holder;
        return result;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeCustomReaderInterface(CustomReaderInterfaceHolder* holder)
    {
        // Rebuilds the GCHandle from the int stored in the slot. The slot must hold a live handle
        // made by SetCustomReaderInterface.
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        // After Free the slot is zeroed, so no stale handle value remains in the block.
        handle.Free();
        *(int*)holder = 0;
    }

    internal static unsafe CustomReaderInterface GetCustomReaderInterface(CustomReaderInterfaceHolder* holder)
    {
        CustomReaderInterface result;
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        // Target is cast to CustomReaderInterface; if the slot held a handle to an object of
        // another type, the cast would throw InvalidCastException.
        result = (CustomReaderInterface)handle.Target;
        return result;
    }

    internal static unsafe uint GetWideCharBufferSize(sbyte* _str, uint _count)
    {
        uint size = 0;
        // MultiByteToWideChar takes an int count, so counts above int.MaxValue are refused before
        // the cast.
        if (_count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        // A null destination with size 0 only asks for the number of wide chars needed. Because
        // _count excludes the terminator, that number excludes it too.
        size = (uint)MultiByteToWideChar(3u, 0u, _str, (int)_count, null, 0);
        // 0 with a nonzero input means the conversion failed, while 0 for an empty input is the
        // correct count. For example, _count 0 gives 0 here and 1 after the next step.
        if (size == 0u && _count != 0u)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        // Adds one slot for the '\0' that ConvertMultiByteToWide appends. For example, 5
        // single-byte characters need 5 wide chars, so the buffer size is 6.
        size = size + 1u;
        return size;
    }

    internal static unsafe void ConvertMultiByteToWide(char* _dest, uint _size, sbyte* _src, uint _count)
    {
        // Both values are cast to int for the native call, so either one above int.MaxValue is
        // refused first.
        if (_size > int.MaxValue || _count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        // Converts into _dest with room for _size chars. Because _count excludes the terminator,
        // the output is not terminated yet.
        uint written = (uint)MultiByteToWideChar(3u, 0u, _src, (int)_count, _dest, (int)_size);
        // The output must leave at least one slot for the terminator, so written equal to _size
        // fails. A result of 0 is accepted only for the one-slot buffer made for an empty string:
        // _size 1 and _count 0 give written 0, which passes.
        if (written >= _size || written == 0u && _size != 1u)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        // Terminates the text so that new string(char*) in ConvertMultiByteToString stops at the
        // right place.
        _dest[written] = '\0';
    }

    internal static unsafe string ReadNativeString(sbyte** _from_object)
    {
        string result;
        // A null native pointer yields a null string, not an empty one; an empty native string
        // yields "".
        if (*_from_object == null)
        {
            result = null;
        }
        else
        {
            // strlen gives the byte length without the terminator, which ConvertMultiByteToString
            // turns into a wide buffer size.
            result = ConvertMultiByteToString(*_from_object, strlen(*_from_object));
        }
        return result;
    }

    internal static unsafe string MarshalNativeString(sbyte** _from_object)
    {
        // Forwards to ReadNativeString with the same null handling.
        return ReadNativeString(_from_object);
    }

    internal static unsafe void* DeleteLoggingHandler(LoggingHandler* handler, uint flags)
    {
        void* result;
        // Releases what the handler holds (its callback GCHandle) before the block itself may be
        // freed, while the slot is still readable.
        DestroyLoggingHandler(handler);
        // Bit 0 of flags decides whether the handler block is freed as well. Every caller in this
        // class passes 1, for example ResetLoggingHandlerPointer.
        if ((flags & 1u) != 0u)
        {
            delete(handler);
        }
        // Returns the address that was passed in, whether or not its block was freed.
        result = handler;
        return result;
    }

    internal static unsafe void* DeleteCustomReaderHandler(CustomReaderHandler* handler, uint flags)
    {
        void* result;
        // Frees the reader's GCHandle and its held reply before the block itself.
        DestroyCustomReaderHandler(handler);
        if ((flags & 1u) != 0u)
        {
            delete(handler);
        }
        result = handler;
        return result;
    }

    internal static unsafe void* DeleteCustomReaderList(CustomReaderList* list, uint flags)
    {
        void* result;
        // Deletes every handler in the list's dictionary and frees the dictionary's handle before
        // the list block.
        DestroyCustomReaderList(list);
        if ((flags & 1u) != 0u)
        {
            delete(list);
        }
        result = list;
        return result;
    }

    internal static unsafe void* DeleteTerminalAuthenticationHandler(TerminalAuthenticationHandler* handler, uint flags)
    {
        void* result;
        // Frees the GCHandle holding the callback, so the callback object is no longer kept
        // reachable by it.
        DestroyTerminalAuthenticationHandler(handler);
        if ((flags & 1u) != 0u)
        {
            delete(handler);
        }
        result = handler;
        return result;
    }

    internal static unsafe void DestroyLoggingHandler(LoggingHandler* handler)
    {
        // The handler is read as a LoggingCallbackHolder whose first four bytes hold the handle
        // that AllocateLoggingCallbackHandle stored.
        FreeLoggingCallbackHandle((LoggingCallbackHolder*)handler);
    }

    internal static unsafe void DestroyCustomReaderList(CustomReaderList* list)
    {
        DestroyCustomReaderMap((CustomReaderMap*)list);
    }

    internal static unsafe void DestroyTerminalAuthenticationHandler(TerminalAuthenticationHandler* handler)
    {
        // The handler is read as a TerminalAuthenticationCallbackHolder, with the handle in its
        // first four bytes.
        FreeTerminalAuthenticationHandle((TerminalAuthenticationCallbackHolder*)handler);
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeLoggingCallbackHandle(LoggingCallbackHolder* holder)
    {
        // The slot must hold a handle made by AllocateLoggingCallbackHandle. It is freed and then
        // the slot is zeroed.
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)holder = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeTerminalAuthenticationHandle(TerminalAuthenticationCallbackHolder* holder)
    {
        // The slot must hold the handle made by AllocateTerminalAuthenticationHandle, whatever its
        // current target. It is freed and then zeroed.
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)holder = 0;
    }

    /// <summary>
    /// The owner holds a single pointer. Setting it does not delete any previous handler, so
    /// the caller must reset or release the old one first.
    /// </summary>
    internal static unsafe LoggingHandlerPointer* SetLoggingHandlerPointer(LoggingHandlerPointer* owner, LoggingHandler* _Ptr)
    {
        // Stores the raw pointer as a native-sized integer in the owner's first field; a null _Ptr
        // leaves the owner empty.
        LoggingHandlerPointer* result;
        *(nint*)owner = (nint)_Ptr;
        result = owner;
        return result;
    }

    internal static unsafe void ResetLoggingHandlerPointer(LoggingHandlerPointer* owner)
    {
        // Reads the pointer from the owner; an empty owner means there is nothing to delete.
        LoggingHandler* handler = (LoggingHandler*)*(nint*)owner;
        if (handler != null)
        {
            // Flag 1 frees the callback handle and then the handler block. The owner's stored
            // value is not changed here.
            DeleteLoggingHandler(handler, 1u);
        }
    }

    internal static unsafe LoggingHandler* GetLoggingHandlerPointer(LoggingHandlerPointer* owner)
    {
        LoggingHandler* result;
        // Returns the held pointer without changing ownership; the owner keeps it for a later
        // reset.
        LoggingHandler* handler = (LoggingHandler*)*(nint*)owner;
        result = handler;
        return result;
    }

    internal static unsafe LoggingHandler* ReleaseLoggingHandlerPointer(LoggingHandlerPointer* owner)
    {
        LoggingHandler* result;
        // Hands the pointer to the caller and empties the owner, so a later
        // ResetLoggingHandlerPointer deletes nothing. The caller now owns the handler.
        LoggingHandler* handler = (LoggingHandler*)*(nint*)owner;
        *(nint*)owner = 0;
        result = handler;
        return result;
    }

    internal static unsafe CustomReaderHandlerPointer* SetCustomReaderPointer(CustomReaderHandlerPointer* owner, CustomReaderHandler* _Ptr)
    {
        // Uses the same single-pointer owner as the logging handler: setting a new reader handler
        // does not delete the previous one.
        CustomReaderHandlerPointer* result;
        *(nint*)owner = (nint)_Ptr;
        result = owner;
        return result;
    }

    internal static unsafe void ResetCustomReaderPointer(CustomReaderHandlerPointer* owner)
    {
        // Reads the held reader handler; null means there is nothing to delete.
        CustomReaderHandler* handler = (CustomReaderHandler*)*(nint*)owner;
        if (handler != null)
        {
            // Flag 1 frees the reader's GCHandle and its held reply, then the block. The owner's
            // stored value stays as it was.
            DeleteCustomReaderHandler(handler, 1u);
        }
    }

    internal static unsafe CustomReaderHandler* GetCustomReaderPointer(CustomReaderHandlerPointer* owner)
    {
        CustomReaderHandler* result;
        // Returns the held reader handler; ownership stays with the owner.
        CustomReaderHandler* handler = (CustomReaderHandler*)*(nint*)owner;
        result = handler;
        return result;
    }

    internal static unsafe CustomReaderHandler* ReleaseCustomReaderPointer(CustomReaderHandlerPointer* owner)
    {
        CustomReaderHandler* result;
        // The caller takes ownership, and the owner is emptied so a later reset deletes nothing.
        CustomReaderHandler* handler = (CustomReaderHandler*)*(nint*)owner;
        *(nint*)owner = 0;
        result = handler;
        return result;
    }

    internal static unsafe int ConvertToUtcTime(tm* _Tm, long* _Time)
    {
        int result;
        // Fills *_Tm with broken-down UTC fields from the 64-bit time in *_Time. The result is 0
        // on success.
        result = _gmtime64_s(_Tm, _Time);
        return result;
    }

    internal static unsafe void ThrowOnReturnCode(int returncode)
    {
        sbyte* message;
        // 0 is success and returns without reading any error text.
        if (returncode != 0)
        {
            // Reads the library's text for the failure and uses it as the exception message, with
            // the code mapped by ConvertToErrorCode. For example, 25 becomes
            // CardErrorFileNotFound.
            message = ePassportAPIGetLastError();
            throw new EPassportAPIException(ConvertToErrorCode(returncode), new string(message));
        }
    }

    internal static EPassportAPIFileType ConvertToNativeFileType(FileType type, bool idl)
    {
        EPassportAPIFileType result;
        switch (type)
        {
        case FileType.Unknwon:
            result = (EPassportAPIFileType)0;
            break;
        // SOD and COM each have two native values, and idl picks the second set. SOD gives 8 when
        // idl is true and 1 otherwise; COM gives 7 or 2.
        case FileType.SOD:
        {
            EPassportAPIFileType sodType;
            if (idl)
            {
                sodType = (EPassportAPIFileType)8;
            }
            else
            {
                sodType = (EPassportAPIFileType)1;
            }
            result = sodType;
            break;
        }
        case FileType.COM:
        {
            EPassportAPIFileType comType;
            if (idl)
            {
                comType = (EPassportAPIFileType)7;
            }
            else
            {
                comType = (EPassportAPIFileType)2;
            }
            result = comType;
            break;
        }
        // The remaining types ignore idl and map to a single native value.
        case FileType.CVCA:
            result = (EPassportAPIFileType)3;
            break;
        case FileType.CardSecurity:
            result = (EPassportAPIFileType)4;
            break;
        case FileType.CardAccess:
            result = (EPassportAPIFileType)5;
            break;
        case FileType.ChipSecurity:
            result = (EPassportAPIFileType)6;
            break;
        // A value outside the listed cases throws instead of being passed on to native code.
        default:
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPI.FileType)");
        }
        return result;
    }

    internal static AccessProtocol ConvertToAccessProtocol(EPassportAPIAccessProtocol protocol)
    {
        AccessProtocol result;
        // Native 0 to 3 map one-to-one to the managed protocols; any other value throws.
        switch (protocol)
        {
        case (EPassportAPIAccessProtocol)0:
            result = AccessProtocol.Plain;
            break;
        case (EPassportAPIAccessProtocol)1:
            result = AccessProtocol.BAC;
            break;
        case (EPassportAPIAccessProtocol)2:
            result = AccessProtocol.PACE;
            break;
        case (EPassportAPIAccessProtocol)3:
            result = AccessProtocol.BAP;
            break;
        default:
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPIAccessProtocol)");
        }
        return result;
    }

    internal static EACVersion ConvertToEACVersion(int eacversion)
    {
        EACVersion result;
        // Only 1 and 2 are known versions. Any other value becomes EACNone instead of throwing: 0
        // gives EACNone, and so does 3.
        switch (eacversion)
        {
        case 1:
            result = EACVersion.EAC1_11;
            break;
        case 2:
            result = EACVersion.EAC2;
            break;
        default:
            result = EACVersion.EACNone;
            break;
        }
        return result;
    }

    internal static CheckResult ConvertToCheckResult(EPassportAPICheckResult result)
    {
        CheckResult converted;
        // Native 0 is Valid, the two other accepted values are compared by name, and any other
        // value throws.
        if ((int)result == 0)
        {
            converted = CheckResult.Valid;
        }
        else if (result == EPassportAPICheckResult.Invalid)
        {
            converted = CheckResult.Invalid;
        }
        else if (result == EPassportAPICheckResult.NotChecked)
        {
            converted = CheckResult.NotChecked;
        }
        else
        {
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPICheckResult)");
        }
        return converted;
    }

    internal static CertificateValidity ConvertToCertificateValidity(EPassportAPICertificateValidity validity)
    {
        CertificateValidity result;
        // Native 0 to 3 map one-to-one. Other values throw rather than falling back to Unknown.
        switch (validity)
        {
        case (EPassportAPICertificateValidity)0:
            result = CertificateValidity.Valid;
            break;
        case (EPassportAPICertificateValidity)1:
            result = CertificateValidity.Expired;
            break;
        case (EPassportAPICertificateValidity)2:
            result = CertificateValidity.NotYetValid;
            break;
        case (EPassportAPICertificateValidity)3:
            result = CertificateValidity.Unknown;
            break;
        default:
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPICertificateValidity)");
        }
        return result;
    }

    internal static ImageFormat ConvertToImageFormat(EPassportAPIImageFormat format)
    {
        ImageFormat result;
        // Native 0 to 6 map one-to-one. ConvertToNativeImageFormat is the exact inverse over the
        // same range, so a round trip keeps the value.
        switch (format)
        {
        case (EPassportAPIImageFormat)0:
            result = ImageFormat.Unknown;
            break;
        case (EPassportAPIImageFormat)1:
            result = ImageFormat.Bmp;
            break;
        case (EPassportAPIImageFormat)2:
            result = ImageFormat.Png;
            break;
        case (EPassportAPIImageFormat)3:
            result = ImageFormat.Jpeg;
            break;
        case (EPassportAPIImageFormat)4:
            result = ImageFormat.Jpeg2000;
            break;
        case (EPassportAPIImageFormat)5:
            result = ImageFormat.Wsq;
            break;
        case (EPassportAPIImageFormat)6:
            result = ImageFormat.LosslessJpeg;
            break;
        default:
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPIImageFormat)");
        }
        return result;
    }

    internal static EPassportAPIImageFormat ConvertToNativeImageFormat(ImageFormat format)
    {
        EPassportAPIImageFormat result;
        // Unknown maps to 0, so an unknown target format is passed to native code as 0 rather than
        // throwing.
        switch (format)
        {
        case ImageFormat.Bmp:
            result = (EPassportAPIImageFormat)1;
            break;
        case ImageFormat.Png:
            result = (EPassportAPIImageFormat)2;
            break;
        case ImageFormat.Jpeg:
            result = (EPassportAPIImageFormat)3;
            break;
        case ImageFormat.Jpeg2000:
            result = (EPassportAPIImageFormat)4;
            break;
        case ImageFormat.Wsq:
            result = (EPassportAPIImageFormat)5;
            break;
        case ImageFormat.LosslessJpeg:
            result = (EPassportAPIImageFormat)6;
            break;
        case ImageFormat.Unknown:
            result = (EPassportAPIImageFormat)0;
            break;
        default:
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPI.ImageFormat)");
        }
        return result;
    }

    /// <summary>
    /// None maps to native 0, OpenSSL to 1 and WindowsINetAPI to 2. Anything else throws.
    /// </summary>
    internal static EPassportAPISSLImplementation ConvertToNativeSSLImplementation(SSLImplementation impl)
    {
        EPassportAPISSLImplementation result;
        if (impl == SSLImplementation.None)
        {
            result = (EPassportAPISSLImplementation)0;
        }
        else if (impl == SSLImplementation.OpenSSL)
        {
            result = (EPassportAPISSLImplementation)1;
        }
        else if (impl == SSLImplementation.WindowsINetAPI)
        {
            result = (EPassportAPISSLImplementation)2;
        }
        else
        {
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPI.SSLImplementation)");
        }
        return result;
    }

    internal static CertificateHolderRole ConvertToCertificateHolderRole(EPassportAPICertificateHolderRole role)
    {
        CertificateHolderRole result;
        // Unlike most converters here, an unrecognised role does not throw: native 4, for example,
        // becomes Unknown.
        switch (role)
        {
        case (EPassportAPICertificateHolderRole)0:
            result = CertificateHolderRole.Terminal;
            break;
        case (EPassportAPICertificateHolderRole)1:
            result = CertificateHolderRole.ForeignDV;
            break;
        case (EPassportAPICertificateHolderRole)2:
            result = CertificateHolderRole.DomesticDV;
            break;
        case (EPassportAPICertificateHolderRole)3:
            result = CertificateHolderRole.CVCA;
            break;
        default:
            result = CertificateHolderRole.Unknown;
            break;
        }
        return result;
    }

    internal static TerminalType ConvertToTerminalType(EPassportAPITerminalType type)
    {
        TerminalType result;
        // An unrecognised terminal type also becomes Unknown rather than throwing.
        switch (type)
        {
        case (EPassportAPITerminalType)0:
            result = TerminalType.InspectionSystem;
            break;
        case (EPassportAPITerminalType)1:
            result = TerminalType.AuthenticationTerminal;
            break;
        case (EPassportAPITerminalType)2:
            result = TerminalType.SignatureTerminal;
            break;
        default:
            result = TerminalType.Unknown;
            break;
        }
        return result;
    }

    internal static ErrorCode ConvertToErrorCode(int error)
    {
        ErrorCode result;
        // The native numbers come in groups with gaps (0-6, 10-14, 20-26, 30-35, 40-42). Any
        // unlisted value, for example 7, becomes FunctionFailed, and ConvertFromErrorCode then
        // turns it into 1, not 7.
        switch (error)
        {
        case 0:
            result = ErrorCode.Ok;
            break;
        case 1:
            result = ErrorCode.FunctionFailed;
            break;
        case 2:
            result = ErrorCode.NotSupported;
            break;
        case 3:
            result = ErrorCode.NoValidLicense;
            break;
        case 4:
            result = ErrorCode.NotInitialized;
            break;
        case 5:
            result = ErrorCode.InvalidParameter;
            break;
        case 6:
            result = ErrorCode.InvalidReference;
            break;
        case 10:
            result = ErrorCode.FileNotFound;
            break;
        case 11:
            result = ErrorCode.WriteFailed;
            break;
        case 12:
            result = ErrorCode.DecodingFailed;
            break;
        case 13:
            result = ErrorCode.EncodingFailed;
            break;
        case 14:
            result = ErrorCode.ItemExists;
            break;
        case 20:
            result = ErrorCode.CardError;
            break;
        case 21:
            result = ErrorCode.CardErrorCommunicationFailure;
            break;
        case 22:
            result = ErrorCode.CardErrorInvalidCommand;
            break;
        case 23:
            result = ErrorCode.CardErrorInvalidParameter;
            break;
        case 24:
            result = ErrorCode.CardErrorInvalidReference;
            break;
        case 25:
            result = ErrorCode.CardErrorFileNotFound;
            break;
        case 26:
            result = ErrorCode.CardErrorAccessDenied;
            break;
        case 30:
            result = ErrorCode.UnknownCertificateHolderReference;
            break;
        case 31:
            result = ErrorCode.UnknownCertificateAuthorityReference;
            break;
        case 32:
            result = ErrorCode.BuildCertificateChainFailed;
            break;
        case 33:
            result = ErrorCode.InvalidKeyReference;
            break;
        case 34:
            result = ErrorCode.InvalidCertificate;
            break;
        case 35:
            result = ErrorCode.SelectApplicationFailed;
            break;
        case 40:
            result = ErrorCode.RemoteServiceNoResponse;
            break;
        case 41:
            result = ErrorCode.RemoteServiceAuthenticationError;
            break;
        case 42:
            result = ErrorCode.RemoteServiceCommunicationError;
            break;
        default:
            result = ErrorCode.FunctionFailed;
            break;
        }
        return result;
    }

    internal static int ConvertFromErrorCode(ErrorCode error)
    {
        int result;
        // Inverse of ConvertToErrorCode for every listed code. The callback wrappers use it to
        // hand a library exception's code back to native callers, and unlisted values fall back to
        // 1.
        switch (error)
        {
        case ErrorCode.Ok:
            result = 0;
            break;
        case ErrorCode.FunctionFailed:
            result = 1;
            break;
        case ErrorCode.NotSupported:
            result = 2;
            break;
        case ErrorCode.NoValidLicense:
            result = 3;
            break;
        case ErrorCode.NotInitialized:
            result = 4;
            break;
        case ErrorCode.InvalidParameter:
            result = 5;
            break;
        case ErrorCode.InvalidReference:
            result = 6;
            break;
        case ErrorCode.FileNotFound:
            result = 10;
            break;
        case ErrorCode.WriteFailed:
            result = 11;
            break;
        case ErrorCode.DecodingFailed:
            result = 12;
            break;
        case ErrorCode.EncodingFailed:
            result = 13;
            break;
        case ErrorCode.ItemExists:
            result = 14;
            break;
        case ErrorCode.CardError:
            result = 20;
            break;
        case ErrorCode.CardErrorCommunicationFailure:
            result = 21;
            break;
        case ErrorCode.CardErrorInvalidCommand:
            result = 22;
            break;
        case ErrorCode.CardErrorInvalidParameter:
            result = 23;
            break;
        case ErrorCode.CardErrorInvalidReference:
            result = 24;
            break;
        case ErrorCode.CardErrorFileNotFound:
            result = 25;
            break;
        case ErrorCode.CardErrorAccessDenied:
            result = 26;
            break;
        case ErrorCode.UnknownCertificateHolderReference:
            result = 30;
            break;
        case ErrorCode.UnknownCertificateAuthorityReference:
            result = 31;
            break;
        case ErrorCode.BuildCertificateChainFailed:
            result = 32;
            break;
        case ErrorCode.InvalidKeyReference:
            result = 33;
            break;
        case ErrorCode.InvalidCertificate:
            result = 34;
            break;
        case ErrorCode.SelectApplicationFailed:
            result = 35;
            break;
        case ErrorCode.RemoteServiceNoResponse:
            result = 40;
            break;
        case ErrorCode.RemoteServiceAuthenticationError:
            result = 41;
            break;
        case ErrorCode.RemoteServiceCommunicationError:
            result = 42;
            break;
        default:
            result = 1;
            break;
        }
        return result;
    }

    /// <summary>
    /// Exclusive maps to native 0, Shared to 1 and Direct to 2. Anything else throws.
    /// </summary>
    internal static EPassportAPIReaderShareMode ConvertToReaderShareMode(PassportReaderShareMode mode)
    {
        EPassportAPIReaderShareMode result;
        if (mode == PassportReaderShareMode.Exclusive)
        {
            result = (EPassportAPIReaderShareMode)0;
        }
        else if (mode == PassportReaderShareMode.Shared)
        {
            result = (EPassportAPIReaderShareMode)1;
        }
        else if (mode == PassportReaderShareMode.Direct)
        {
            result = (EPassportAPIReaderShareMode)2;
        }
        else
        {
            throw new EPassportAPIException(ErrorCode.FunctionFailed, "Invalid Enum Value (EPassportAPI.PassportReaderShareMode)");
        }
        return result;
    }

    internal static unsafe byte[] ReadDataBufferBytes(EPassportAPIDataBuffer* source)
    {
        byte[] bytes = null;
        byte[] result;
        // A null buffer gives a null array, and a buffer with Length 0 gives an empty one.
        if (source == null)
        {
            result = null;
        }
        else
        {
            bytes = new byte[source->Length];
            // Length is a uint and is cast to int for the copy, so Length must match the bytes
            // actually at Data.
            Marshal.Copy((IntPtr)source->Data, bytes, 0, (int)source->Length);
            result = bytes;
        }
        return result;
    }

    internal static unsafe void FreeDataBuffer(EPassportAPIDataBuffer* buf)
    {
        // For blocks built by AllocateDataBuffer the header and data share one allocation, so this
        // single free releases both.
        free(buf);
    }

    internal static unsafe LoggingHandler* InitializeLoggingHandler(LoggingHandler* handler, LoggingCallback log)
    {
        LoggingHandler* result;
        // Stores a GCHandle to log in the handler's first four bytes; DestroyLoggingHandler frees
        // it.
        AllocateLoggingCallbackHandle((LoggingCallbackHolder*)handler, log);
        result = handler;
        return result;
    }

    internal static unsafe void InvokeLoggingCallback(void* arg, sbyte* message)
    {
        // arg is read as the holder filled by AllocateLoggingCallbackHandle, and the native
        // message becomes a managed string for the callback.
        LoggingCallback callback = GetLoggingCallback((LoggingCallbackHolder*)arg);
        callback.Invoke(new string(message));
    }

    internal static unsafe LoggingCallbackHolder* AllocateLoggingCallbackHandle(LoggingCallbackHolder* holder, LoggingCallback callback)
    {
        LoggingCallbackHolder* result;
        // Allocated like the reader handle, with the handle value kept as an int in the slot.
        IntPtr handle = (IntPtr)GCHandle.Alloc(callback);
        *(int*)holder = handle.ToInt32();
        result = holder;
        return result;
    }

    internal static unsafe LoggingCallback GetLoggingCallback(LoggingCallbackHolder* holder)
    {
        LoggingCallback result;
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        // The handle's target is cast to LoggingCallback and returned; the handle itself stays
        // allocated.
        result = (LoggingCallback)handle.Target;
        return result;
    }

    internal static unsafe TerminalAuthenticationHandler* InitializeTerminalAuthenticationHandler(TerminalAuthenticationHandler* handler)
    {
        TerminalAuthenticationHandler* result;
        // The handle is created with a null target, so the slot holds a valid handle before any
        // callback exists. SetTerminalAuthenticationCallback later changes the target in place,
        // and the value in the slot stays the same.
        AllocateTerminalAuthenticationHandle((TerminalAuthenticationCallbackHolder*)handler, null);
        result = handler;
        return result;
    }

    internal static unsafe void SetTerminalAuthenticationCallback(TerminalAuthenticationHandler* handler, TerminalAuthenticationCallback callback)
    {
        // Replaces the callback behind the existing handle rather than allocating a new one.
        SetTerminalAuthenticationHandleTarget((TerminalAuthenticationCallbackHolder*)handler, callback);
    }

    internal static unsafe int ReleaseDataBufferCallback(void* userptr, EPassportAPIDataBuffer* data)
    {
        int result;
        // Frees a buffer laid out by AllocateDataBuffer with a single free; userptr is not used.
        FreeDataBuffer(data);
        // Reports success unconditionally.
        result = 0;
        return result;
    }

    internal static unsafe int ReleaseDataBufferArrayCallback(void* userptr, EPassportAPIDataBufferArray* data)
    {
        int result;
        // Frees each item and then the array block, as FreeDataBufferArray does; userptr is not
        // used.
        FreeDataBufferArray(data);
        result = 0;
        return result;
    }

    internal static unsafe TerminalAuthenticationCallbackHolder* AllocateTerminalAuthenticationHandle(TerminalAuthenticationCallbackHolder* holder, TerminalAuthenticationCallback callback)
    {
        TerminalAuthenticationCallbackHolder* result;
        // A null callback is accepted here; the handle then has no target until
        // SetTerminalAuthenticationHandleTarget sets one.
        IntPtr handle = (IntPtr)GCHandle.Alloc(callback);
        *(int*)holder = handle.ToInt32();
        result = holder;
        return result;
    }

    [DebuggerStepThrough]
    internal static unsafe TerminalAuthenticationCallbackHolder* SetTerminalAuthenticationHandleTarget(TerminalAuthenticationCallbackHolder* holder, TerminalAuthenticationCallback callback)
    {
        TerminalAuthenticationCallbackHolder* result;
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        // Changing Target leaves both the handle and the int in the slot unchanged, so later
        // lookups through the same slot see the new callback.
        handle.Target = callback;
        result = holder;
        return result;
    }

    internal static unsafe TerminalAuthenticationCallback GetTerminalAuthenticationCallback(TerminalAuthenticationCallbackHolder* holder)
    {
        TerminalAuthenticationCallback result;
        nint pointer = new IntPtr(*(int*)holder);
        GCHandle handle = (GCHandle)pointer;
        // Returns null while no callback has been set. The entry points then hit a
        // NullReferenceException, which they turn into status 1.
        result = (TerminalAuthenticationCallback)handle.Target;
        return result;
    }

    /// <summary>
    /// Cdecl delegate shapes for the function pointers that native code calls back. Each userptr or
    /// arg is a block whose first four bytes hold a GCHandle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void NativeLoggingFunction(void* arg, sbyte* message);

    /// <summary>
    /// Shared by connect, disconnect and reset, which take only the handler.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int NativeCustomReaderFunction(void* userptr);

    /// <summary>
    /// response receives a pointer that stays owned on the managed side until the matching release
    /// call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int NativeTransmitFunction(void* userptr, EPassportAPIDataBuffer* request, EPassportAPIDataBuffer** response);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int NativeReleaseDataBufferFunction(void* userptr, EPassportAPIDataBuffer* data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int NativeReleaseDataBufferArrayFunction(void* userptr, EPassportAPIDataBufferArray* data);

    /// <summary>
    /// chain receives a malloc'd array, and selected receives the index chosen by the callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int NativeCertificateChainFunction(void* userptr, EPassportAPIDataBufferArray* authorityReferences, EPassportAPIDataBufferArray** chain, int* selected);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int NativeSignChallengeFunction(void* userptr, EPassportAPIDataBuffer* holderReference, EPassportAPIDataBuffer* challenge, EPassportAPIDataBuffer** signature);

    /// <summary>
    /// The delegates behind the function pointers handed to native code. Held in static fields,
    /// they live as long as the library may call them.
    /// </summary>
    internal static readonly unsafe NativeLoggingFunction LoggingEntry = InvokeLoggingCallback;
    /// <summary>
    /// Method group conversion picks the void* overloads, which cast userptr to CustomReaderHandler
    /// and forward to the typed ones.
    /// </summary>
    internal static readonly unsafe NativeCustomReaderFunction ConnectEntry = ConnectCustomReader;
    internal static readonly unsafe NativeCustomReaderFunction DisconnectEntry = DisconnectCustomReader;
    internal static readonly unsafe NativeCustomReaderFunction ResetEntry = ResetCustomReader;
    /// <summary>
    /// Wraps the void* transmit overload, which hands out the handler's held reply as the response.
    /// </summary>
    internal static readonly unsafe NativeTransmitFunction TransmitEntry = TransmitToCustomReader;
    internal static readonly unsafe NativeReleaseDataBufferFunction ReleaseResponseEntry = ReleaseCustomReaderResponse;
    /// <summary>
    /// ReleaseDataBufferArrayEntry frees arrays of the layout this callback builds.
    /// </summary>
    internal static readonly unsafe NativeCertificateChainFunction CertificateChainEntry = GetCertificateChainCallback;
    internal static readonly unsafe NativeReleaseDataBufferArrayFunction ReleaseDataBufferArrayEntry = ReleaseDataBufferArrayCallback;
    /// <summary>
    /// SignChallengeCallback returns single AllocateDataBuffer blocks, which is the layout
    /// ReleaseDataBufferEntry frees.
    /// </summary>
    internal static readonly unsafe NativeSignChallengeFunction SignChallengeEntry = SignChallengeCallback;
    internal static readonly unsafe NativeReleaseDataBufferFunction ReleaseDataBufferEntry = ReleaseDataBufferCallback;

    /// <summary>
    /// Sends the request to the reader and keeps a malloc'd copy of the reply in the handler's
    /// StringBuffer, freeing the previous one, until ReleaseCustomReaderResponse. Same
    /// error-to-code contract as ConnectCustomReader.
    /// </summary>
    internal static unsafe int TransmitToCustomReader(CustomReaderHandler* handler, EPassportAPIDataBuffer* request, EPassportAPIDataBuffer** reply)
    {
        int result;
        CustomReaderInterface readerInterface;
        try
        {
            // Reads the managed reader from the handler's first slot.
            readerInterface = GetCustomReaderInterface((CustomReaderInterfaceHolder*)handler);
            // Sends the request bytes; a null request becomes a null array passed to SendAPDU.
            byte[] response = readerInterface.SendAPDU(ReadDataBufferBytes(request));
            // If SendAPDU throws, the previous reply stays in place; it is freed only once a
            // response array comes back.
            FreeStringBuffer(&handler->Reply);
            // A null response throws NullReferenceException here, after the old reply has been
            // freed, and that becomes status 1. For example, a 2-byte response gets a 2-byte block
            // with Length 2.
            handler->Reply.Data = (byte*)malloc((uint)response.Length);
            handler->Reply.Length = (uint)response.Length;
            // The reply is handed out as a pointer to the handler's own StringBuffer, read as a
            // data buffer, so the code relies on the two types sharing a layout. The pointer stays
            // valid until the next transmit, release or destroy.
            Marshal.Copy(response, 0, (IntPtr)handler->Reply.Data, response.Length);
            *reply = (EPassportAPIDataBuffer*)&handler->Reply;
            result = 0;
        }
        catch (EPassportAPIException ex)
        {
            result = ConvertFromErrorCode(ex.Error);
        }
        catch (Exception)
        {
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Frees the held reply and zeroes the buffer, so that a second call frees nothing.
    /// </summary>
    internal static unsafe void FreeStringBuffer(StringBuffer* buffer)
    {
        free(buffer->Data);
        buffer->Data = null;
        buffer->Length = 0u;
    }

    /// <summary>
    /// Frees the reader's GCHandle and its last reply.
    /// </summary>
    internal static unsafe void DestroyCustomReaderHandler(CustomReaderHandler* handler)
    {
        // The handle is freed first, while the block is intact. Both steps leave their slots
        // zeroed.
        FreeCustomReaderInterface((CustomReaderInterfaceHolder*)handler);
        FreeStringBuffer(&handler->Reply);
    }

    /// <summary>
    /// Creates the reader list with an empty name-to-handler dictionary in its slot.
    /// DeleteCustomReaderList frees both.
    /// </summary>
    internal static unsafe CustomReaderList* CreateCustomReaderList()
    {
        // The block is malloc'd, so DeleteCustomReaderList with flag 1 can release it through
        // delete, which is the msvcrt free.
        CustomReaderList* result = (CustomReaderList*)malloc((uint)sizeof(CustomReaderList));
        // Keys are reader names and values are CustomReaderHandler pointers stored as nint, which
        // is how DestroyCustomReaderMap reads them.
        IntPtr handle = (IntPtr)GCHandle.Alloc(new Dictionary<string, nint>());
        *(int*)result = handle.ToInt32();
        return result;
    }

    internal static unsafe Dictionary<string, nint> GetCustomReaderMap(CustomReaderMap* map)
    {
        Dictionary<string, nint> result;
        nint pointer = new IntPtr(*(int*)map);
        GCHandle handle = (GCHandle)pointer;
        // The handle's target is returned as the live dictionary, so changes to it are seen by
        // DestroyCustomReaderMap.
        result = (Dictionary<string, nint>)handle.Target;
        return result;
    }

    /// <summary>
    /// Deletes every handler in the list, then frees the list's GCHandle and zeroes the slot.
    /// </summary>
    internal static unsafe void DestroyCustomReaderMap(CustomReaderMap* map)
    {
        // Each value is cast back to a handler and deleted with flag 1, freeing its handle, reply
        // and block. The list's own handle is freed only after this loop, while the dictionary is
        // still reachable.
        foreach (nint handler in GetCustomReaderMap(map).Values)
        {
            DeleteCustomReaderHandler((CustomReaderHandler*)handler, 1u);
        }
        nint pointer = new IntPtr(*(int*)map);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)map = 0;
    }

    /// <summary>
    /// Converts _count bytes of a native string through a wide buffer sized by
    /// GetWideCharBufferSize.
    /// </summary>
    internal static unsafe string ConvertMultiByteToString(sbyte* _str, uint _count)
    {
        string result;
        // The size includes the terminator slot; for example, 5 bytes give a 6-char buffer.
        uint size = GetWideCharBufferSize(_str, _count);
        char[] buffer = new char[size];
        // Pinning keeps the array in place while the native conversion writes into it.
        fixed (char* dest = buffer)
        {
            ConvertMultiByteToWide(dest, size, _str, _count);
            // new string(char*) reads up to the '\0' that ConvertMultiByteToWide wrote, so the
            // extra slot is not part of the result.
            result = new string(dest);
        }
        return result;
    }

    /// <summary>
    /// Copies bytes into one malloc block, the buffer header followed by the data, so that
    /// ReleaseDataBufferCallback frees it with a single free.
    /// </summary>
    internal static unsafe EPassportAPIDataBuffer* AllocateDataBuffer(byte[] bytes)
    {
        // A null bytes array throws here, and an empty one gives a header-only block with Length
        // 0. For example, 3 bytes ask for the header size plus 3.
        EPassportAPIDataBuffer* result = (EPassportAPIDataBuffer*)malloc((uint)(sizeof(EPassportAPIDataBuffer) + bytes.Length));
        result->Length = (uint)bytes.Length;
        // result + 1 is the first byte past the header, where the data is copied.
        result->Data = (byte*)(result + 1);
        Marshal.Copy(bytes, 0, (IntPtr)result->Data, bytes.Length);
        return result;
    }

    /// <summary>
    /// Frees each buffer of the array, then the array block, which holds the item pointers after
    /// its header as GetCertificateChainCallback builds it.
    /// </summary>
    internal static unsafe void FreeDataBufferArray(EPassportAPIDataBufferArray* array)
    {
        // Count bounds the loop. The items are freed one by one because each came from its own
        // AllocateDataBuffer call.
        for (uint i = 0u; i < array->Count; i++)
        {
            FreeDataBuffer(array->Items[i]);
        }
        // The pointer list lives inside the array block, so it needs no separate free.
        free(array);
    }

    /// <summary>
    /// Native entry point that asks the terminal authentication callback for a certificate chain
    /// for the chip's certificate authority references. Same error-to-code contract as
    /// ConnectCustomReader.
    /// </summary>
    internal static unsafe int GetCertificateChainCallback(void* userptr, EPassportAPIDataBufferArray* authorityReferences, EPassportAPIDataBufferArray** chain, int* selected)
    {
        int result;
        TerminalAuthenticationCallback callback;
        try
        {
            // userptr is read as the holder whose handle target SetTerminalAuthenticationCallback
            // set.
            callback = GetTerminalAuthenticationCallback((TerminalAuthenticationCallbackHolder*)userptr);
            // Copies each native reference into a managed array; null items stay null.
            byte[][] references = new byte[authorityReferences->Count][];
            for (int i = 0; i < references.Length; i++)
            {
                references[i] = ReadDataBufferBytes(authorityReferences->Items[i]);
            }
            // index is passed back through selected unchanged, with no range check here.
            byte[][] certificates = callback.GetCertificateChain(references, out int index);
            // One block holds the header and the item pointers; for example, 2 certificates ask
            // for the header size plus two pointer sizes. A null certificates array throws first
            // and returns 1.
            EPassportAPIDataBufferArray* array = (EPassportAPIDataBufferArray*)malloc((uint)(sizeof(EPassportAPIDataBufferArray) + certificates.Length * sizeof(EPassportAPIDataBuffer*)));
            array->Count = (uint)certificates.Length;
            // Items points just past the header, inside the same block.
            array->Items = (EPassportAPIDataBuffer**)(array + 1);
            for (int i = 0; i < certificates.Length; i++)
            {
                // Each certificate gets its own block, which FreeDataBufferArray later frees item
                // by item.
                array->Items[i] = AllocateDataBuffer(certificates[i]);
            }
            *chain = array;
            *selected = index;
            result = 0;
        }
        catch (EPassportAPIException ex)
        {
            result = ConvertFromErrorCode(ex.Error);
        }
        catch (Exception)
        {
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Native entry point that asks the terminal authentication callback to sign the chip's
    /// challenge. Same error-to-code contract as ConnectCustomReader.
    /// </summary>
    internal static unsafe int SignChallengeCallback(void* userptr, EPassportAPIDataBuffer* holderReference, EPassportAPIDataBuffer* challenge, EPassportAPIDataBuffer** signature)
    {
        int result;
        TerminalAuthenticationCallback callback;
        try
        {
            // A null callback, or a null result from SignChallenge reaching AllocateDataBuffer,
            // throws inside the try and returns 1.
            callback = GetTerminalAuthenticationCallback((TerminalAuthenticationCallbackHolder*)userptr);
            *signature = AllocateDataBuffer(callback.SignChallenge(ReadDataBufferBytes(holderReference), ReadDataBufferBytes(challenge)));
            result = 0;
        }
        catch (EPassportAPIException ex)
        {
            result = ConvertFromErrorCode(ex.Error);
        }
        catch (Exception)
        {
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Copies the configuration into its native form, the strings as ANSI copies that
    /// FreeWebserviceConfiguration releases after the call.
    /// </summary>
    internal static unsafe EPassportAPIWebserviceConfiguration CreateWebserviceConfiguration(WebserviceConfiguration configuration)
    {
        EPassportAPIWebserviceConfiguration result;
        // An unknown SSL implementation throws here, before any string is allocated, so nothing
        // needs freeing on that path.
        result.SSLImplementation = ConvertToNativeSSLImplementation(configuration.SSLImplementation);
        // The bool becomes the int 1 or 0.
        result.OpenSSLSkipHostnameCheck = configuration.OpenSSLSkipHostnameCheck ? 1 : 0;
        result.ServiceConnectTimeout = configuration.ServiceConnectTimeout;
        // Each string is copied into unmanaged memory as ANSI. A null string gives a null pointer,
        // which FreeHGlobal accepts.
        result.Url = (sbyte*)Marshal.StringToHGlobalAnsi(configuration.Url);
        result.OpenSSLClientKeyFilename = (sbyte*)Marshal.StringToHGlobalAnsi(configuration.OpenSSLClientKeyFilename);
        result.OpenSSLClientKeyPassword = (sbyte*)Marshal.StringToHGlobalAnsi(configuration.OpenSSLClientKeyPassword);
        result.OpenSSLServerCertificateFilename = (sbyte*)Marshal.StringToHGlobalAnsi(configuration.OpenSSLServerCertificateFilename);
        result.WindowsINetAPIClientCertificateSubjectName = (sbyte*)Marshal.StringToHGlobalAnsi(configuration.WindowsINetAPIClientCertificateSubjectName);
        result.WindowsINetAPIClientCertificateIssuerName = (sbyte*)Marshal.StringToHGlobalAnsi(configuration.WindowsINetAPIClientCertificateIssuerName);
        return result;
    }

    internal static unsafe void FreeWebserviceConfiguration(EPassportAPIWebserviceConfiguration* configuration)
    {
        // Frees the six strings that CreateWebserviceConfiguration allocated. The struct itself
        // was returned by value, so there is no block for it to free.
        Marshal.FreeHGlobal((IntPtr)configuration->Url);
        Marshal.FreeHGlobal((IntPtr)configuration->OpenSSLClientKeyFilename);
        Marshal.FreeHGlobal((IntPtr)configuration->OpenSSLClientKeyPassword);
        Marshal.FreeHGlobal((IntPtr)configuration->OpenSSLServerCertificateFilename);
        Marshal.FreeHGlobal((IntPtr)configuration->WindowsINetAPIClientCertificateSubjectName);
        Marshal.FreeHGlobal((IntPtr)configuration->WindowsINetAPIClientCertificateIssuerName);
    }
}
