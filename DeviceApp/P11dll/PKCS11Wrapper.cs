/*
 * Exposes the card and certificate functions of the native TWCAPkcs11ATL.dll to managed code
 * through P/Invoke, with one thin wrapper per entry point. Text input is copied into a BSTR that
 * is freed in a finally block once the call returns. Text output comes back as a BSTR pointer and
 * is copied into a managed string with PtrToStringBSTR. No handle is passed to any entry point, so
 * the getters can only report what earlier calls left inside the DLL, such as a selected
 * certificate, a signature or the last error.
 */
using System;
using System.Runtime.InteropServices;

namespace P11dll
{
    /// <summary>
    /// Holds no fields, so instances differ only as callers of the same process-wide native
    /// library.
    /// </summary>
    internal class PKCS11Wrapper
    {
        /// <summary>
        /// The library is found through the normal DLL search order when an entry point is first
        /// called. A missing DLL therefore shows up as DllNotFoundException at that call, not when
        /// the wrapper is constructed.
        /// </summary>
        private const string dllFile = "TWCAPkcs11ATL.dll";

        #region pkcs11
        /// <summary>
        /// An IntPtr return means the marshaller neither converts nor frees the buffer. Each
        /// wrapper copies the text and leaves the pointer as it is.
        /// </summary>
        [DllImport(dllFile, EntryPoint = "GetDLLVersion")]
        static extern IntPtr _GetDLLVersion();

        [DllImport(dllFile, EntryPoint = "GetCardStatus")]
        static extern int _GetCardStatus();

        [DllImport(dllFile, EntryPoint = "SetTokenType")]
        static extern int _SetTokenType(int type);

        [DllImport(dllFile, EntryPoint = "GetCardType")]
        static extern int _GetCardType();

        [DllImport(dllFile, EntryPoint = "Login")]
        static extern int _Login(IntPtr pin, IntPtr pfxPath);

        [DllImport(dllFile, EntryPoint = "Logout")]
        static extern int _Logout();

        [DllImport(dllFile, EntryPoint = "SelectCert")]
        static extern int _SelectCert(int type);

        [DllImport(dllFile, EntryPoint = "GetCertFinger")]
        static extern IntPtr _GetCertFinger();

        [DllImport(dllFile, EntryPoint = "GetSelectedCertB64")]
        static extern IntPtr _GetSelectedCertB64();

        [DllImport(dllFile, EntryPoint = "GetSelectedCertSerial")]
        static extern IntPtr _GetSelectedCertSerial();

        [DllImport(dllFile, EntryPoint = "GetSelectedCertSubject")]
        static extern IntPtr _GetSelectedCertSubject();

        [DllImport(dllFile, EntryPoint = "GetSelectedCertIssuer")]
        static extern IntPtr _GetSelectedCertIssuer();

        [DllImport(dllFile, EntryPoint = "GetSelectedCertNotBefore")]
        static extern IntPtr _GetSelectedCertNotBefore();

        [DllImport(dllFile, EntryPoint = "GetSelectedCertNotAfter")]
        static extern IntPtr _GetSelectedCertNotAfter();

        [DllImport(dllFile, EntryPoint = "SignPKCS1")]
        static extern int _SignPKCS1(IntPtr plaintext);

        [DllImport(dllFile, EntryPoint = "SignPkcs1Hashed")]
        static extern int _SignPkcs1Hashed(IntPtr plaintext, int dwFlags);

        [DllImport(dllFile, EntryPoint = "GetPKCS1Data")]
        static extern IntPtr _GetPKCS1Data();

        [DllImport(dllFile, EntryPoint = "SignPKCS7")]
        static extern int _SignPKCS7(IntPtr plaintext);

        [DllImport(dllFile, EntryPoint = "GetPKCS7Data")]
        static extern IntPtr _GetPKCS7Data();

        [DllImport(dllFile, EntryPoint = "VerifyPKCS7")]
        static extern int _VerifyPKCS7(IntPtr p7);

        [DllImport(dllFile, EntryPoint = "GetErrorCode")]
        static extern int _GetErrorCode();

        [DllImport(dllFile, EntryPoint = "GetErrorMsg")]
        static extern IntPtr _GetErrorMsg();

        [DllImport(dllFile, EntryPoint = "GetGPKICardNo")]
        static extern IntPtr _GetGPKICardNo();

        [DllImport(dllFile, EntryPoint = "GetHiCertTailCitizenID")]
        static extern IntPtr _GetHiCertTailCitizenID();

        [DllImport(dllFile, EntryPoint = "GetHiCertType")]
        static extern IntPtr _GetHiCertType();

        [DllImport(dllFile, EntryPoint = "GetCardPriSec")]
        static extern IntPtr _GetCardPriSec();

        #endregion

        #region public method

        public string GetVersion()
        {
            var value = _GetDLLVersion();
            // PtrToStringBSTR reads the BSTR length prefix, so the copy keeps the full length even
            // if the text has embedded nulls.
            return Marshal.PtrToStringBSTR(value);
        }

        public int SetTokenType(int type)
        {
            // Returns the DLL's status code as it is; nothing is checked or converted here.
            return _SetTokenType(type);
        }

        public int GetCardStatus()
        {
            return _GetCardStatus();
        }

        public int GetCardType()
        {
            return _GetCardType();
        }

        /// <summary>
        /// Both BSTRs are passed by pointer. The native side sees the PIN as UTF-16 text; the PIN's
        /// copy is cleared when it is freed.
        /// </summary>
        public int Login(string pin)
        {
            var tempPin = Marshal.StringToBSTR(pin);
            // An empty BSTR is still a valid pointer, so the native side receives an empty path
            // rather than null.
            var tempPfx = Marshal.StringToBSTR("");
            try
            {
                return _Login(tempPin, tempPfx);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(tempPin);
                Marshal.FreeBSTR(tempPfx);
            }
        }

        public int Logout()
        {
            return _Logout();
        }

        public int SelectCert(int type)
        {
            return _SelectCert(type);
        }

        public string GetCertFinger()
        {
            var value = _GetCertFinger();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetSelectedCertB64()
        {
            var value = _GetSelectedCertB64();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetSelectedCertSerial()
        {
            var value = _GetSelectedCertSerial();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetSelectedCertSubject()
        {
            var value = _GetSelectedCertSubject();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetSelectedCertIssuer()
        {
            var value = _GetSelectedCertIssuer();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetSelectedCertNotBefore()
        {
            var value = _GetSelectedCertNotBefore();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetSelectedCertNotAfter()
        {
            var value = _GetSelectedCertNotAfter();
            return Marshal.PtrToStringBSTR(value);
        }

        public int SignPKCS1(string plaintext)
        {
            // The BSTR is freed in finally, even if the call throws, so the pointer is valid only
            // for the duration of the native call.
            var temptext = Marshal.StringToBSTR(plaintext);
            try
            {
                return _SignPKCS1(temptext);
            }
            finally
            {
                Marshal.FreeBSTR(temptext);
            }
        }

        public int SignPkcs1Hashed(string plaintext, int dwFlags)
        {
            var temptext = Marshal.StringToBSTR(plaintext);
            try
            {
                return _SignPkcs1Hashed(temptext, dwFlags);
            }
            finally
            {
                Marshal.FreeBSTR(temptext);
            }
        }

        public string GetPKCS1Data()
        {
            // Reads the signature output through a separate call, since _SignPKCS1 returns only an
            // int code.
            var value = _GetPKCS1Data();
            return Marshal.PtrToStringBSTR(value);
        }

        public int SignPKCS7(string plaintext)
        {
            var temptext = Marshal.StringToBSTR(plaintext);
            try
            {
                return _SignPKCS7(temptext);
            }
            finally
            {
                Marshal.FreeBSTR(temptext);
            }
        }

        public string GetPKCS7Data()
        {
            var value = _GetPKCS7Data();
            return Marshal.PtrToStringBSTR(value);
        }

        public int VerifyPKCS7(string p7)
        {
            var tempp7 = Marshal.StringToBSTR(p7);
            try
            {
                return _VerifyPKCS7(tempp7);
            }
            finally
            {
                Marshal.FreeBSTR(tempp7);
            }
        }

        public string GetGPKICardNo()
        {
            var value = _GetGPKICardNo();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetHiCertTailCitizenID()
        {
            var value = _GetHiCertTailCitizenID();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetHiCertType()
        {
            var value = _GetHiCertType();
            return Marshal.PtrToStringBSTR(value);
        }

        public string GetCardPriSec()
        {
            var value = _GetCardPriSec();
            return Marshal.PtrToStringBSTR(value);
        }

        public int GetErrorCode()
        {
            // Gives the native error code that pairs with a failing int result from the calls
            // above; GetErrorMsg returns the matching text.
            return _GetErrorCode();
        }

        public string GetErrorMsg()
        {
            var value = _GetErrorMsg();
            return Marshal.PtrToStringBSTR(value);
        }
        #endregion
    }
}
