/*
 * Wraps a native e-passport library for .NET with plain option and result types, enums, an
 * exception carrying an ErrorCode, and classes that hold native pointers. Framework's constructor
 * starts the native framework and allocates native-side handlers for logging, custom readers and
 * terminal authentication. ReleaseResources, reached from Dispose or the finalizer, destroys the
 * framework and frees those handlers. Passport opens a card on a named reader, runs authentication
 * steps, lists datagroups and frees its handle with the chosen disconnect mode.
 * CertificateDatabase adds certificates and revocation lists and returns references that wrap
 * native handles for later removal. Most native return codes pass through
 * NativeMethods.ThrowOnReturnCode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EPassportAPI
{
    /// <summary>
    /// Bit flags that Framework passes to the native init as a uint. LogNormal fills the low 16
    /// bits, so it already contains the four categories below it. LogKeys, LogAPDUs and LogInternal
    /// lie above it and must be OR-ed in separately; for example, LogNormal | LogAPDUs gives
    /// 0x0002FFFF.
    /// </summary>
    [Flags]
    public enum LoggingFlags
    {
        LogNothing = 0x00000000,
        LogConfig = 0x00000001,
        LogOperations = 0x00000002,
        LogAuthentication = 0x00000004,
        LogPerformance = 0x00000008,
        LogNormal = 0x0000FFFF,
        LogKeys = 0x00010000,
        LogAPDUs = 0x00020000,
        LogInternal = 0x01000000,
        /// <summary>
        /// 0xFFFFFFFF is larger than int.MaxValue, so the cast needs unchecked. As an int it is -1,
        /// and Framework's (uint) cast turns it back into 0xFFFFFFFF with all 32 bits set.
        /// </summary>
        LogEverything = unchecked((int)0xFFFFFFFF)
    }

    /// <summary>
    /// Receives each log message as text. Framework installs its logging handler only when a
    /// non-null callback is given.
    /// </summary>
    public delegate void LoggingCallback(string message);

    public enum PassportReaderShareMode
    {
        Exclusive = 0,
        Shared = 1,
        Direct = 2,
    }

    /// <summary>
    /// Implemented by the caller for a reader the native library cannot reach itself.
    /// RegisterCustomReader stores the object in a native-side handler and points the native
    /// connect, disconnect, reset and transmit slots at NativeMethods entries.
    /// </summary>
    public interface CustomReaderInterface
    {
        void Connect();
        void Disconnect();
        void Reset();
        byte[] SendAPDU(byte[] command);
    }

    /// <summary>
    /// Defaults are shared access with short file identifiers on. The Passport constructor copies
    /// these into the native struct, writing the bool as 1 or 0.
    /// </summary>
    public class ReaderOptions
    {
        public PassportReaderShareMode ShareMode = PassportReaderShareMode.Shared;
        public bool UseShortFileIdentifiers = true;
    }

    /// <summary>
    /// Read when the Passport handle is freed. GetDisconnectMode maps LeaveCard, and any unnamed
    /// value, to the native default mode.
    /// </summary>
    public enum DisconnectMode
    {
        LeaveCard = 0,
        ResetCard = 1,
        UnpowerCard = 2,
        EjectCard = 3,
    }

    public enum AccessProtocol
    {
        Plain = 0,
        BAC = 1,
        PACE = 2,
        BAP = 3,
    }

    public enum EACVersion
    {
        EACNone = 0,
        EAC1_11 = 1,
        EAC2 = 2,
    }

    public enum SSLImplementation
    {
        None = 0,
        OpenSSL = 1,
        WindowsINetAPI = 2
    }

    public enum TerminalType
    {
        InspectionSystem = 0,
        AuthenticationTerminal = 1,
        SignatureTerminal = 2,
        Unknown = 3,
    }

    public enum CertificateHolderRole
    {
        Terminal = 0,
        ForeignDV = 1,
        DomesticDV = 2,
        CVCA = 3,
        Unknown = 4,
    }

    public enum ImageFormat
    {
        Bmp = 0,
        Png = 1,
        Jpeg = 2,
        Jpeg2000 = 3,
        Wsq = 4,
        LosslessJpeg = 5,
        Unknown = 6,
    }

    /// <summary>
    /// Plain data holder for the protocol, EAC version and active authentication support of a chip.
    /// </summary>
    public class PassportInfo
    {
        public AccessProtocol AccessProtocol;
        public EACVersion EACVersion;
        public bool SupportsActiveAuthentication;
    }

    public enum CertificateValidity
    {
        Valid = 0,
        Expired = 1,
        NotYetValid = 2,
        Unknown = 3,
    }

    /// <summary>
    /// Combines CheckResult values for the signature checks with CertificateValidity values for the
    /// two certificates.
    /// </summary>
    public class SignatureValidationResult
    {
        public CheckResult DocumentSignerCertificateTrustStatus;
        public CheckResult DocumentSignerCertificateSignatureCheck;
        public CheckResult FileSignatureCheck;
        public CheckResult FileMessageDigestCheck;
        public CertificateValidity DocumentSignerCertificateValidity;
        public CertificateValidity CountrySignerCertificateValidity;
    }

    public class CVCertificateInfo
    {
        public string AuthorityReference;
        public string HolderReference;
        public string CountryCode;
        public ValueType EffectiveDate;
        public ValueType ExpirationDate;
        public CertificateHolderRole HolderRole;
        public TerminalType TerminalType;
        public string HashAlgorithm;
        public int KeyLength;
    }

    public class X509CertificateInfo
    {
        public string Subject;
        public string Issuer;
        public string CountryCode;
    }

    public class BiometricImage
    {
        public Byte[] ImageData;
        public ImageFormat Format;
        public int Subtype;
        public string Timestamp;
    }

    public enum CheckResult
    {
        Valid = 0,
        Invalid = 1,
        NotChecked = 2
    }

    /// <summary>
    /// Converted to the native file type together with Passport's m_idl flag. The parameterless
    /// GetAvailableDatagroups passes Unknwon.
    /// </summary>
    public enum FileType
    {
        Unknwon = 0,
        SOD = 1,
        COM = 2,
        CVCA = 3,
        CardSecurity = 4,
        CardAccess = 5,
        ChipSecurity = 6,
    }

    public enum Gender
    {
        Unknown = 0,
        Male = 1,
        Female = 2,
    }

    /// <summary>
    /// The value an EPassportAPIException reports through its Error property.
    /// </summary>
    public enum ErrorCode
    {
        Ok = 0,
        FunctionFailed = 1,
        NotSupported = 2,
        NoValidLicense = 3,
        NotInitialized = 4,
        InvalidParameter = 5,
        InvalidReference = 6,
        FileNotFound = 7,
        WriteFailed = 8,
        DecodingFailed = 9,
        EncodingFailed = 10,
        ItemExists = 11,
        CardError = 12,
        CardErrorCommunicationFailure = 13,
        CardErrorInvalidCommand = 14,
        CardErrorInvalidParameter = 15,
        CardErrorInvalidReference = 16,
        CardErrorFileNotFound = 17,
        CardErrorAccessDenied = 18,
        UnknownCertificateHolderReference = 19,
        UnknownCertificateAuthorityReference = 20,
        BuildCertificateChainFailed = 21,
        InvalidKeyReference = 22,
        InvalidCertificate = 23,
        SelectApplicationFailed = 24,
        RemoteServiceNoResponse = 25,
        RemoteServiceAuthenticationError = 26,
        RemoteServiceCommunicationError = 27,
    }

    public class AdditionalPersonalDetails
    {
        public string FullName;
        public string[] OtherNames;
        public string PersonalNumber;
        public string DateOfBirth;
        public string PlaceOfBirth;
        public string PermanentAddress;
        public string TelephoneNumber;
        public string Profession;
        public string Title;
        public string PersonalSummary;
        public Byte[] ProofOfCitizenship;
        public string TDNumbers;
        public string CustodyInformation;
    }

    public class AdditionalDocumentDetails
    {
        public string IssuingAuthority;
        public string DateOfIssue;
        public string[] OtherPeopleNames;
        public string Endorsements;
        public string TaxExitRequirements;
        public Byte[] FrontImage;
        public Byte[] RearImage;
        public string PersonalizationTime;
        public string SerialNumberOfPersonalizationSystem;
    }

    /// <summary>
    /// Settings for a remote service. Each factory sets SSLImplementation and nulls or clears the
    /// fields of the other implementations, so only the chosen one's fields carry values. Framework
    /// converts it with CreateWebserviceConfiguration and frees the native copy after the call.
    /// </summary>
    public class WebserviceConfiguration
    {
        public string Url;
        public SSLImplementation SSLImplementation;
        public string OpenSSLClientKeyFilename;
        public string OpenSSLClientKeyPassword;
        public string OpenSSLServerCertificateFilename;
        public bool OpenSSLSkipHostnameCheck;
        public string WindowsINetAPIClientCertificateSubjectName;
        public string WindowsINetAPIClientCertificateIssuerName;
        public int ServiceConnectTimeout;

        /// <summary>
        /// No client key, certificate or hostname settings are filled in. The timeout is stored as
        /// given; its unit is not fixed here.
        /// </summary>
        static public WebserviceConfiguration CreateHttpConfiguration(string url, int timeout)
        {
            return new WebserviceConfiguration
                {
                    Url = url,
                    SSLImplementation = SSLImplementation.None,
                    OpenSSLClientKeyFilename = null,
                    OpenSSLClientKeyPassword = null,
                    OpenSSLServerCertificateFilename = null,
                    OpenSSLSkipHostnameCheck = false,
                    WindowsINetAPIClientCertificateSubjectName = null,
                    WindowsINetAPIClientCertificateIssuerName = null,
                    ServiceConnectTimeout = timeout
                 };
        }

        /// <summary>
        /// Fills only the OpenSSL fields; the Windows certificate names stay null.
        /// </summary>
        static public WebserviceConfiguration CreateOpenSSLConfiguration(string url, String clientKeyFilename, string clientKeyPassword, String serverCertificateFilename, bool skipHostnameCheck, int timeout)
        {
            return new WebserviceConfiguration
               {
                   Url = url,
                   SSLImplementation = SSLImplementation.OpenSSL,
                   OpenSSLClientKeyFilename = clientKeyFilename,
                   OpenSSLClientKeyPassword = clientKeyPassword,
                   OpenSSLServerCertificateFilename = serverCertificateFilename,
                   OpenSSLSkipHostnameCheck = skipHostnameCheck,
                   WindowsINetAPIClientCertificateSubjectName = null,
                   WindowsINetAPIClientCertificateIssuerName = null,
                   ServiceConnectTimeout = timeout
                };
        }

        /// <summary>
        /// Fills only the Windows certificate subject and issuer names; the OpenSSL fields stay
        /// null and the hostname flag stays false.
        /// </summary>
        static public WebserviceConfiguration CreateWindowsINetAPIConfiguration(string url, string clientCertificateSubjectName, string clientCertificateIssuerName, int timeout)
        {
            return new WebserviceConfiguration
                {
                    Url = url,
                    SSLImplementation = SSLImplementation.WindowsINetAPI,
                    OpenSSLClientKeyFilename = null,
                    OpenSSLClientKeyPassword = null,
                    OpenSSLServerCertificateFilename = null,
                    OpenSSLSkipHostnameCheck = false,
                    WindowsINetAPIClientCertificateSubjectName = clientCertificateSubjectName,
                    WindowsINetAPIClientCertificateIssuerName = clientCertificateIssuerName,
                    ServiceConnectTimeout = timeout
                 };
        }
    }

    /// <summary>
    /// Carries an ErrorCode next to the message so callers can branch on the code instead of the
    /// text.
    /// </summary>
    public class EPassportAPIException : Exception
    {
        private ErrorCode code;

        public EPassportAPIException(ErrorCode error, string message) : base(message)
        {
            code = error;
        }

        /// <summary>
        /// Read-only; the code is set once in the constructor.
        /// </summary>
        public ErrorCode Error
        {
            get
            {
                return code;
            }
        }
    };

}

namespace EPassportAPI.IDL
{
    public class MandatoryTextElements
    {
        public String FamilyName;
        public String GivenNames;
        public String DateOfBirth;
        public String DateOfIssue;
        public String DateOfExpiry;
        public String IssuingCountry;
        public String IssuingAuthority;
        public String LicenseNumber;
        /// <summary>
        /// Jagged array with one byte array per entry.
        /// </summary>
        public Byte[][] Categories;
    }

    public class OptionalLicenseHolderDetails
    {
        public Gender Gender;
        public Int32 Height;
        public Int32 Weight;
        public String EyeColor;
        public String HairColor;
        public String PlaceOfBirth;
        public String NormalPlaceOfResidence;
    }

    public class OptionalIssuingAuthorityDetails
    {
        public String AdministrativeNumber;
        public Int32 DocumentDiscriminator;
        public Int32 DataDiscriminator;
        public Int32 IssuerIDNumber;
    }
}

namespace EPassportAPI
{
    /// <summary>
    /// Holds a native certificate handle for CertificateDatabase.Remove. The Framework field keeps
    /// that Framework object from being collected, and so finalized, while this reference is still
    /// reachable.
    /// </summary>
    public class CertificateReference
    {
        Framework m_framework;
        unsafe CertificateHandle* m_ref;

        internal unsafe CertificateReference(Framework framework, CertificateHandle* nativeReference)
        {
            m_framework = framework;
            m_ref = nativeReference;
        }

        /// <summary>
        /// Hands back the stored pointer unchanged.
        /// </summary>
        internal unsafe CertificateHandle* GetReference()
        {
            return m_ref;
        }
    }

    /// <summary>
    /// Same pattern as CertificateReference, for revocation list handles.
    /// </summary>
    public class RevocationListReference
    {
        Framework m_framework;
        unsafe RevocationListHandle* m_ref;

        internal unsafe RevocationListReference(Framework framework, RevocationListHandle* nativeReference)
        {
            m_framework = framework;
            m_ref = nativeReference;
        }

        internal unsafe RevocationListHandle* GetReference()
        {
            return m_ref;
        }
    }

    /// <summary>
    /// Only Framework can create one, through GetCertificateDatabase. Its native calls take no
    /// framework handle, so every instance works on the same native store.
    /// </summary>
    public class CertificateDatabase
    {
        Framework m_framework;

        /// <summary>
        /// Adds a DER encoded X.509 certificate to the library's store; the reference can be
        /// handed to Remove.
        /// </summary>
        public unsafe CertificateReference AddX509Certificate(byte[] certificate)
        {
            // Starts as null; the native call writes the new handle through &handle.
            CertificateHandle* handle = null;
            // Pins the array so the GC cannot move it while native code reads it. An empty array
            // yields a null pointer, which is sent with Length 0.
            fixed (byte* data = certificate)
            {
                EPassportAPIDataBuffer buffer = new EPassportAPIDataBuffer { Length = (uint)certificate.Length, Data = data };
                // If the native call fails, ThrowOnReturnCode raises before any reference object
                // is created.
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIAddX509Certificate(&buffer, &handle));
            }
            // Built after the pin is released; the handle points into native memory, so it needs
            // no pinning.
            return new CertificateReference(m_framework, handle);
        }

        /// <summary>
        /// Adds a card verifiable certificate; those in the store make the chain of terminal
        /// authentication under local storage, in the order added.
        /// </summary>
        public unsafe CertificateReference AddCVCertificate(byte[] certificate)
        {
            CertificateHandle* handle = null;
            fixed (byte* data = certificate)
            {
                EPassportAPIDataBuffer buffer = new EPassportAPIDataBuffer { Length = (uint)certificate.Length, Data = data };
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIAddCVCertificate(&buffer, &handle));
            }
            return new CertificateReference(m_framework, handle);
        }

        public unsafe RevocationListReference AddRevocationList(byte[] revocationList)
        {
            RevocationListHandle* handle = null;
            // Pinned for the same reason as the certificate bytes; an empty list is sent as a null
            // pointer with Length 0.
            fixed (byte* data = revocationList)
            {
                EPassportAPIDataBuffer buffer = new EPassportAPIDataBuffer { Length = (uint)revocationList.Length, Data = data };
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIAddRevocationList(&buffer, &handle));
            }
            return new RevocationListReference(m_framework, handle);
        }

        public unsafe void Remove(RevocationListReference revocationList)
        {
            // Passes the pointer stored when the list was added.
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIRemoveRevocationList(revocationList.GetReference()));
        }

        public unsafe void Remove(CertificateReference cert)
        {
            // Passes the pointer stored by AddX509Certificate or AddCVCertificate.
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIRemoveCertificate(cert.GetReference()));
        }

        internal CertificateDatabase(Framework framework)
        {
            m_framework = framework;
        }
    }

    /// <summary>
    /// Implemented by the caller and installed through
    /// Framework.InitTerminalAuthenticationCallbackInterface. Native code reaches these two methods
    /// through the certificate-chain and sign-challenge entries. The out parameter reports which
    /// authority reference the returned chain belongs to.
    /// </summary>
    public interface TerminalAuthenticationCallback
    {
        byte[][] GetCertificateChain(byte[][] certificateAuthorityReferences, out int selectedCertificateAuthorityReference);
        byte[] SignChallenge(Byte[] certificateHolderReference, byte[] challenge);
    }

    public partial class Passport: IDisposable
    {
        /// <summary>
        /// Bit values OR-ed into the flags argument of PerformTerminalAuthentication2.
        /// </summary>
        const uint EPassportAPIB_ENFORCE_STATIC_BINDING = 0x00000002;
        const uint EPassportAPIB_USE_DG1_FOR_IDPICC = 0x00000004;

        /// <summary>
        /// LeaveCard maps to the native default mode when the handle is freed.
        /// </summary>
        DisconnectMode m_disconnectMode = DisconnectMode.LeaveCard;
        /// <summary>
        /// Null until the native init succeeds and again after Disconnect.
        /// </summary>
        unsafe PassportHandle* m_passport;
        /// <summary>
        /// Passed together with the file type to ConvertToNativeFileType.
        /// </summary>
        bool m_idl;

        /// <summary>
        /// Connects to the passport on the named reader, such as one registered with
        /// Framework.RegisterCustomReader.
        /// </summary>
        public unsafe Passport(string reader, ReaderOptions options)
        {
            EPassportAPIReaderOptions nativeOptions;
            // The managed share mode is converted to the native enum, because the two enums are
            // separate types.
            nativeOptions.ShareMode = NativeMethods.ConvertToReaderShareMode(options.ShareMode);
            nativeOptions.UseShortFileIdentifiers = options.UseShortFileIdentifiers ? 1 : 0;
            PassportHandle* passport = null;
            // Copies the reader name as ANSI into unmanaged memory for the native char pointer.
            // The finally block frees it whether or not the init throws.
            IntPtr nativeReader = Marshal.StringToHGlobalAnsi(reader);
            try
            {
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIInitPassport((sbyte*)nativeReader, &nativeOptions, &passport));
            }
            finally
            {
                Marshal.FreeHGlobal(nativeReader);
            }
            // Set only after a successful init. If the init throws, the field stays null and the
            // finalizer's Disconnect does nothing.
            m_passport = passport;
        }

        public DisconnectMode DisconnectMode
        {
            get
            {
                return m_disconnectMode;
            }

            set
            {
                m_disconnectMode = value;
            }
        }

        /// <summary>
        /// Acts on the handle held by this object; a failing native code becomes an exception.
        /// </summary>
        public unsafe void PerformActiveAuthentication()
        {
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIPerformActiveAuthentication(m_passport));
        }

        public unsafe void PerformChipAuthentication()
        {
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIPerformChipAuthentication(m_passport));
        }

        public unsafe void PerformTerminalAuthentication(bool enforceStaticBinding, bool useDg1ForIDPICC)
        {
            // Both arguments true give 0x2 | 0x4 = 0x6; both false send 0.
            uint flags = 0;

            if (enforceStaticBinding)
                flags |= EPassportAPIB_ENFORCE_STATIC_BINDING;

            if (useDg1ForIDPICC)
                flags |= EPassportAPIB_USE_DG1_FOR_IDPICC;

            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIPerformTerminalAuthentication2(m_passport, flags));
        }

        /// <summary>
        /// Sends flags 0, with no static binding enforcement and no DG1 use.
        /// </summary>
        public void PerformTerminalAuthentication()
        {
            PerformTerminalAuthentication(false, false);
        }
        
        /// <summary>
        /// Passes FileType.Unknwon as the file type.
        /// </summary>
        public int[] GetAvailableDatagroups()
        {
            return GetAvailableDatagroups(FileType.Unknwon);
        }

        /// <summary>
        /// Bit 1 &lt;&lt; n of the native mask stands for datagroup n; the numbers come back in
        /// ascending order.
        /// </summary>
        public unsafe int[] GetAvailableDatagroups(FileType type)
        {
            uint mask = 0;
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIGetDatagroups(m_passport, NativeMethods.ConvertToNativeFileType(type, m_idl), &mask));
            List<int> datagroups = new List<int>();
            // Checks all 32 bits. For example, mask 0x0000000A has bits 1 and 3 set and gives [1,
            // 3]; a mask of 0 gives an empty array.
            for (int n = 0; n < 32; n++)
            {
                if ((mask & (1u << n)) != 0)
                {
                    datagroups.Add(n);
                }
            }
            return datagroups.ToArray();
        }

        internal unsafe void Disconnect()
        {
            // The null check plus the reset below make repeated calls harmless, so Dispose
            // followed by the finalizer, or two Dispose calls, frees the handle once.
            if (m_passport != null)
            {
                // The return code is not checked, so a failed free raises nothing during Dispose
                // or finalization.
                NativeMethods.ePassportAPIFreePassport(m_passport, GetDisconnectMode());
                m_passport = null;
            }
        }

        /// <summary>
        /// The switch covers the four named modes; the default arm handles any other integer stored
        /// in the enum.
        /// </summary>
        internal EPassportAPIDisconnectMode GetDisconnectMode()
        {
            switch (DisconnectMode)
            {
                case DisconnectMode.LeaveCard:
                    return EPassportAPIDisconnectMode.EPassportAPIDisconnectModeDefaultMode;
                case DisconnectMode.ResetCard:
                    return EPassportAPIDisconnectMode.EPassportAPIDisconnectModeResetCard;
                case DisconnectMode.UnpowerCard:
                    return EPassportAPIDisconnectMode.EPassportAPIDisconnectModeUnpowerCard;
                case DisconnectMode.EjectCard:
                    return EPassportAPIDisconnectMode.EPassportAPIDisconnectModeEjectCard;
                default:
                    return EPassportAPIDisconnectMode.EPassportAPIDisconnectModeDefaultMode;
            }
        }

        /// <summary>
        /// Both the Dispose path and the finalizer path release the native handle through
        /// Disconnect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
            }
            else
            {
                Disconnect();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The handle has already been freed, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the handle if Dispose was never called.
        /// </summary>
        ~Passport()
        {
            Dispose(false);
        }
    }

    public partial class Framework : IDisposable
    {
        /// <summary>
        /// Stays null when no logging callback is given; it is also the user pointer handed to the
        /// native init.
        /// </summary>
        unsafe LoggingHandler* m_logger;
        /// <summary>
        /// Created in the constructor. Through GetCustomReaderMap it maps each registered name to
        /// its handler pointer, so Unregister and Dispose can delete the handler.
        /// </summary>
        unsafe std.CustomReaderList* m_custom_readers;
        /// <summary>
        /// Created on the first InitTerminalAuthenticationCallbackInterface call and reused after
        /// that.
        /// </summary>
        unsafe TerminalAuthenticationHandler* m_ta_handler;
        /// <summary>
        /// Set only after the native init succeeds, so ePassportAPIFrameworkDestroy runs once and
        /// only for a started framework.
        /// </summary>
        bool m_initialized = false;

        /// <summary>
        /// Bit OR-ed into the flags of InitTerminalAuthenticationCallbackInterfaceEx.
        /// </summary>
        const uint EPassportAPIB_USE_CERTIFICATE_DATABASE = 0x00000001;

        /// <summary>
        /// Starts the native framework. Messages in the categories of flags go to callback; with a
        /// null callback nothing is logged.
        /// </summary>
        public unsafe Framework(LoggingFlags flags, LoggingCallback callback)
        {
            // Allocated before the init. If the init throws, this list and the logger stay
            // non-null and the finalizer's ReleaseResources deletes them.
            m_custom_readers = NativeMethods.CreateCustomReaderList();
            IntPtr logFunction = IntPtr.Zero;
            if (callback != null)
            {
                // Raw native memory is allocated for the handler and then initialised with the
                // callback.
                m_logger = NativeMethods.InitializeLoggingHandler((LoggingHandler*)NativeMethods.malloc((uint)sizeof(LoggingHandler)), callback);
                // Native code receives a function pointer to the shared LoggingEntry delegate and
                // reaches the callback through m_logger. Without a callback, both the pointer and
                // m_logger stay null.
                logFunction = Marshal.GetFunctionPointerForDelegate(NativeMethods.LoggingEntry);
            }
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIFrameworkInit((uint)flags, logFunction, m_logger));
            m_initialized = true;
        }

        /// <summary>
        /// Makes reader available under name, for Passport to open. Native code calls it through a
        /// handler that stays in the reader list until UnregisterCustomReader or Dispose.
        /// </summary>
        public unsafe void RegisterCustomReader(string name, CustomReaderInterface reader)
        {
            // Native memory is allocated and zeroed, so SetCustomReaderInterface starts from a
            // known state.
            CustomReaderHandler* handler = (CustomReaderHandler*)NativeMethods.malloc((uint)sizeof(CustomReaderHandler));
            *handler = default(CustomReaderHandler);
            NativeMethods.SetCustomReaderInterface((CustomReaderInterfaceHolder*)handler, reader);
            EPassportAPICustomReaderInterface nativeReader;
            // Each native call passes this pointer back, which lets the shared entries find the
            // reader object.
            nativeReader.UserPointer = handler;
            nativeReader.Connect = Marshal.GetFunctionPointerForDelegate(NativeMethods.ConnectEntry);
            nativeReader.Disconnect = Marshal.GetFunctionPointerForDelegate(NativeMethods.DisconnectEntry);
            nativeReader.Reset = Marshal.GetFunctionPointerForDelegate(NativeMethods.ResetEntry);
            nativeReader.Transmit = Marshal.GetFunctionPointerForDelegate(NativeMethods.TransmitEntry);
            nativeReader.ReleaseResponse = Marshal.GetFunctionPointerForDelegate(NativeMethods.ReleaseResponseEntry);
            IntPtr nativeName = Marshal.StringToHGlobalAnsi(name);
            try
            {
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIRegisterCustomReader((sbyte*)nativeName, &nativeReader));
            }
            catch
            {
                // If registration fails, the handler is deleted here because it has not been added
                // to the map yet, and the exception is rethrown.
                NativeMethods.DeleteCustomReaderHandler(handler, 1u);
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(nativeName);
            }
            // Recorded only after native registration succeeds. Dictionary.Add throws
            // ArgumentException if the name is already present.
            NativeMethods.GetCustomReaderMap((CustomReaderMap*)m_custom_readers).Add(name, (nint)handler);
        }

        public unsafe void UnregisterCustomReader(string name)
        {
            IntPtr nativeName = Marshal.StringToHGlobalAnsi(name);
            try
            {
                // If the native unregister throws, the handler stays in the map and is deleted
                // later by Dispose.
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIUnregisterCustomReader((sbyte*)nativeName));
            }
            finally
            {
                Marshal.FreeHGlobal(nativeName);
            }
            Dictionary<string, nint> readers = NativeMethods.GetCustomReaderMap((CustomReaderMap*)m_custom_readers);
            // The indexer throws KeyNotFoundException for a name that was never registered through
            // this Framework.
            NativeMethods.DeleteCustomReaderHandler((CustomReaderHandler*)readers[name], 1u);
            readers.Remove(name);
        }

        public void InitTerminalAuthenticationLocalStorage()
        {
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIInitTerminalAuthenticationLocalStorage());
        }

        /// <summary>
        /// Uses the callback for the chain as well, without the certificate database flag.
        /// </summary>
        public void InitTerminalAuthenticationCallbackInterface(TerminalAuthenticationCallback cb)
        {
            InitTerminalAuthenticationCallbackInterface(cb, false);
        }

        /// <summary>
        /// The library asks cb for the certificate chain and the signature; with
        /// useCertificateDatabase the chain comes from the certificate database instead. The
        /// handler is created once, and later calls only change its target.
        /// </summary>
        public unsafe void InitTerminalAuthenticationCallbackInterface(TerminalAuthenticationCallback cb, bool useCertificateDatabase)
        {
            uint flags = 0;

            if (useCertificateDatabase)
                flags |= EPassportAPIB_USE_CERTIFICATE_DATABASE;

            // Lazy creation lets repeated calls reuse one handler and only replace its callback.
            if (m_ta_handler == null)
            {
                m_ta_handler = NativeMethods.InitializeTerminalAuthenticationHandler((TerminalAuthenticationHandler*)NativeMethods.malloc((uint)sizeof(TerminalAuthenticationHandler)));
            }
            NativeMethods.SetTerminalAuthenticationCallback(m_ta_handler, cb);
            EPassportAPITerminalAuthenticationInterface nativeInterface;
            // The four entries are shared delegates; this user pointer is how they reach cb.
            nativeInterface.UserPointer = m_ta_handler;
            nativeInterface.GetCertificateChain = Marshal.GetFunctionPointerForDelegate(NativeMethods.CertificateChainEntry);
            nativeInterface.ReleaseDataBufferArray = Marshal.GetFunctionPointerForDelegate(NativeMethods.ReleaseDataBufferArrayEntry);
            nativeInterface.SignChallenge = Marshal.GetFunctionPointerForDelegate(NativeMethods.SignChallengeEntry);
            nativeInterface.ReleaseDataBuffer = Marshal.GetFunctionPointerForDelegate(NativeMethods.ReleaseDataBufferEntry);
            // With useCertificateDatabase true, flags is 0x1; otherwise 0.
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIInitTerminalAuthenticationCallbackInterfaceEx(&nativeInterface, flags));
        }

        public unsafe void InitTerminalAuthenticationTCCInterface(WebserviceConfiguration configuration)
        {
            // Converts the managed settings into a native struct. The finally block frees it
            // whether or not the init throws.
            EPassportAPIWebserviceConfiguration nativeConfiguration = NativeMethods.CreateWebserviceConfiguration(configuration);
            try
            {
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIInitTerminalAuthenticationTCCInterface(&nativeConfiguration));
            }
            finally
            {
                NativeMethods.FreeWebserviceConfiguration(&nativeConfiguration);
            }
        }

        public void ClearTerminalAuthenticationInterface()
        {
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIClearTerminalAuthenticationInterface());
        }

        public void InitPassiveAuthenticationLocalStorage()
        {
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIInitPassiveAuthenticationLocalStorage());
        }

        public unsafe void InitPassiveAuthenticationTCCInterface(WebserviceConfiguration configuration)
        {
            // Same create-call-free sequence as the terminal authentication variant.
            EPassportAPIWebserviceConfiguration nativeConfiguration = NativeMethods.CreateWebserviceConfiguration(configuration);
            try
            {
                NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIInitPassiveAuthenticationTCCInterface(&nativeConfiguration));
            }
            finally
            {
                NativeMethods.FreeWebserviceConfiguration(&nativeConfiguration);
            }
        }

        public void ClearPassiveAuthenticationInterface()
        {
            NativeMethods.ThrowOnReturnCode(NativeMethods.ePassportAPIClearPassiveAuthenticationInterface());
        }

        /// <summary>
        /// Returns a new wrapper on each call; all of them act on the same native store.
        /// </summary>
        public CertificateDatabase GetCertificateDatabase()
        {
            return new CertificateDatabase(this);
        }

        /// <summary>
        /// Both paths run ReleaseResources, which is written so that repeated calls release nothing
        /// twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
            else
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Everything has been released, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the native framework first, so that it calls none of the handlers deleted after
        /// it. Each pointer is cleared, so a second call releases nothing twice.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            if (m_initialized)
            {
                NativeMethods.ePassportAPIFrameworkDestroy();
                m_initialized = false;
            }
            if (m_logger != null)
            {
                NativeMethods.DeleteLoggingHandler(m_logger, 1u);
                m_logger = null;
            }
            if (m_custom_readers != null)
            {
                NativeMethods.DeleteCustomReaderList(m_custom_readers, 1u);
                m_custom_readers = null;
            }
            if (m_ta_handler != null)
            {
                NativeMethods.DeleteTerminalAuthenticationHandler(m_ta_handler, 1u);
                m_ta_handler = null;
            }
        }

        /// <summary>
        /// Releases the framework and handlers if Dispose was never called.
        /// </summary>
        ~Framework()
        {
            Dispose(false);
        }
    }
}
