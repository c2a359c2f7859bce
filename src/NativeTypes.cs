using System;
using System.Runtime.InteropServices;

/// <summary>
/// Opaque native handles: only pointers to them cross the boundary.
/// </summary>
internal struct PassportHandle
{
}

internal struct CertificateHandle
{
}

internal struct RevocationListHandle
{
}

/// <summary>
/// A 32-bit length at offset 0 and the data pointer at offset 4, as ReadDataBufferBytes reads it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal unsafe struct EPassportAPIDataBuffer
{
    public uint Length;
    public byte* Data;
}

internal unsafe struct EPassportAPIDataBufferArray
{
    public uint Count;
    public EPassportAPIDataBuffer** Items;
}

/// <summary>
/// The custom reader's last reply, laid out as an EPassportAPIDataBuffer so that its address can
/// be handed to native code as the reply.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal unsafe struct StringBuffer
{
    public uint Length;
    public byte* Data;
}

internal struct EPassportAPIReaderOptions
{
    public EPassportAPIReaderShareMode ShareMode;
    public int UseShortFileIdentifiers;
}

internal unsafe struct EPassportAPICustomReaderInterface
{
    public void* UserPointer;
    public IntPtr Connect;
    public IntPtr Disconnect;
    public IntPtr Reset;
    public IntPtr Transmit;
    public IntPtr ReleaseResponse;
}

internal unsafe struct EPassportAPITerminalAuthenticationInterface
{
    public void* UserPointer;
    public IntPtr GetCertificateChain;
    public IntPtr ReleaseDataBufferArray;
    public IntPtr SignChallenge;
    public IntPtr ReleaseDataBuffer;
}

internal unsafe struct EPassportAPIWebserviceConfiguration
{
    public sbyte* Url;
    public EPassportAPISSLImplementation SSLImplementation;
    public sbyte* OpenSSLClientKeyFilename;
    public sbyte* OpenSSLClientKeyPassword;
    public sbyte* OpenSSLServerCertificateFilename;
    public int OpenSSLSkipHostnameCheck;
    public sbyte* WindowsINetAPIClientCertificateSubjectName;
    public sbyte* WindowsINetAPIClientCertificateIssuerName;
    public int ServiceConnectTimeout;
}

internal enum EPassportAPIDisconnectMode
{
    EPassportAPIDisconnectModeDefaultMode = 0,
    EPassportAPIDisconnectModeResetCard = 1,
    EPassportAPIDisconnectModeUnpowerCard = 2,
    EPassportAPIDisconnectModeEjectCard = 3,
}

internal enum EPassportAPICheckResult
{
    Invalid = 1,
    NotChecked = 2,
}

internal enum EPassportAPIFileType
{
}

internal enum EPassportAPIAccessProtocol
{
}

internal enum EPassportAPICertificateValidity
{
}

internal enum EPassportAPIImageFormat
{
}

internal enum EPassportAPISSLImplementation
{
}

internal enum EPassportAPICertificateHolderRole
{
}

internal enum EPassportAPITerminalType
{
}

internal enum EPassportAPIReaderShareMode
{
}

internal enum EPassportAPISecretType
{
}

internal struct EPassportAPIX509CertificateInfo
{
}

internal struct EPassportAPICVCertificateInfo
{
}

internal struct EPassportAPIIDLOptionalIssuingAuthorityDetails
{
}

internal struct EPassportAPIIDLOptionalLicenseHolderDetails
{
}

internal struct EPassportAPIIDLMandatoryTextElements
{
}

internal struct EPassportAPIAdditionalDocumentDetails
{
}

internal struct EPassportAPIAdditionalPersonalDetails
{
}

internal struct EPassportAPIBiometricImageVector
{
}

internal struct EPassportAPIStringVector
{
}

internal struct EPassportAPISignatureValidationResult
{
}

internal struct EPassportAPIPassportInfo
{
}

internal struct tm
{
}

/// <summary>
/// Holders and handlers begin with a 32-bit GCHandle slot, which the NativeMethods functions read
/// and write through casts.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LoggingCallbackHolder
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct CustomReaderInterfaceHolder
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct TerminalAuthenticationCallbackHolder
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LoggingHandler
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct TerminalAuthenticationHandler
{
}

/// <summary>
/// Begins with the reader's GCHandle slot; the reader's last reply is kept at byte 12, where
/// ReleaseCustomReaderResponse looks for it.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct CustomReaderHandler
{
    [FieldOffset(12)]
    public StringBuffer Reply;
}

/// <summary>
/// Owners of one handler, holding its address in a pointer-sized slot.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct LoggingHandlerPointer
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CustomReaderHandlerPointer
{
}

/// <summary>
/// The slot holds a GCHandle to the managed dictionary from reader name to CustomReaderHandler.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct CustomReaderMap
{
}

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CustomReaderList
    {
    }
}
