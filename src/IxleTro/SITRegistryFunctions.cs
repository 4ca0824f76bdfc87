/*
 * Reads and writes string, multi-string and DWORD values in the 64-bit registry view through
 * direct advapi32 calls, and can list or recursively delete keys. Each public helper opens or
 * creates a key handle, does one query or set, and closes the handle again before returning.
 * Failures come back as -1, null, 0, "" or false rather than as exceptions. String values can be
 * stored encrypted: EncryptString puts a fixed marker in front of a Base64 blob, and
 * Read64BitRegKeyString passes every string it reads through DecryptString, which decrypts only
 * values that begin with that marker.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;
using System.Collections;
using System.Linq;
using System.Text;

namespace IxleTro
{
    /// <summary>
    /// Static helper class. It keeps no state apart from constants, so its methods can be called in
    /// any order.
    /// </summary>
    class SITRegistryFunctions
    {
        /// <summary>
        /// Predefined Windows root-key handles, passed as hKey to the open, create and delete
        /// calls.
        /// </summary>
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static int KEY_QUERY_VALUE = 0x0001;
        public static int KEY_SET_VALUE = 0x0002;
        public static int KEY_CREATE_SUB_KEY = 0x0004;
        public static int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        /// <summary>
        /// When this flag is added to an access mask, the 64-bit registry view is used even from a
        /// 32-bit process. Every helper here combines it with the access right that the operation
        /// needs.
        /// </summary>
        public static int KEY_WOW64_64KEY = 0x100;
        public static int KEY_WOW64_32KEY = 0x200;
        /// <summary>
        /// Win32 status codes that the helpers compare against the int results of the registry
        /// calls.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_MORE_DATA = 234;
        public const int MAX_PATH = 260;

        /// <summary>
        /// Used in bits. Keysize / 8 = 32 is the byte length of the derived key, of the salt and of
        /// the IV. Keysize / 4 = 64 is the combined length of the salt and the IV in a stored blob.
        /// </summary>
        private const int Keysize = 256;
        private const int DerivationIterations = 1000;
        /// <summary>
        /// Rijndael with a 256-bit block, not the 128-bit AES block. The 32-byte IV only fits
        /// because of this setting, and Decrypt must use the same value.
        /// </summary>
        private const int symmetricKeyBlockSize = 256;
        private const CipherMode cipherMode = CipherMode.CBC;
        private const PaddingMode paddingMode = PaddingMode.PKCS7;


        /// <summary>
        /// Unicode marshalling, so subKey is passed as a wide string.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int sam, out UIntPtr phkResult);


        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCreateKeyEx(UIntPtr hKey, string lpSubKey,
        int Reserved, string lpClass, int dwOptions, int samDesired,
        int lpSecurityAttributes, out UIntPtr phkResult, int lpdwDisposition);


        /// <summary>
        /// StringBuilder overload for string values. lpcbData is a byte count on input and on
        /// output, not a character count.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName,
        int lpReserved, out uint lpType, [Out] StringBuilder lpData, ref uint lpcbData);


        /// <summary>
        /// Byte-array overload, used for multi-string data that is decoded by hand.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName,
        int lpReserved, out uint lpType, [Out] byte[] lpData, ref uint lpcbData);

        /// <summary>
        /// A separate name bound to the same entry point, so that a DWORD can be received straight
        /// into a ref uint.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryValueExDWORD(UIntPtr hKey, string lpValueName,
        int lpReserved, out uint lpType, ref uint lpData, ref uint lpcbData);


        /// <summary>
        /// Takes raw bytes plus the value kind. Callers must encode the data and pass its length in
        /// bytes themselves.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", SetLastError = true)]
        private static extern int RegSetValueEx(
             UIntPtr hKey,
             [MarshalAs(UnmanagedType.LPWStr)] String lpValueName,
             int lpReserved,
             RegistryValueKind dwType,
             byte[] lpData,
             int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegDeleteKeyEx(
        UIntPtr hKey, string lpSubKey, int samDesired, uint Reserved);


        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// lpcbName is a character count that the call overwrites with the length of the returned
        /// name. Callers must reset it before each call.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern int RegEnumKeyEx(UIntPtr hkey, uint index,
        StringBuilder lpName, ref uint lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass,
        out long lpftLastWriteTime);


        /// <summary>
        /// Builds the same 32-character passphrase on every call by picking characters of
        /// randomData at fixed positions. Encrypt and Decrypt therefore derive matching keys only
        /// while randomData and this index list stay unchanged.
        /// </summary>
        private static string GetPassword()
        {
            return randomData[2102].ToString()
                    + randomData[350].ToString()
                    + randomData[1118].ToString()
                    + randomData[2499].ToString()
                    + randomData[20].ToString()
                    + randomData[538].ToString()
                    + randomData[546].ToString()
                    + randomData[2153].ToString()
                    + randomData[9].ToString()
                    + randomData[1934].ToString()
                    + randomData[1342].ToString()
                    + randomData[485].ToString()
                    + randomData[1041].ToString()
                    + randomData[936].ToString()
                    + randomData[268].ToString()
                    + randomData[1914].ToString()
                    + randomData[587].ToString()
                    + randomData[180].ToString()
                    + randomData[1100].ToString()
                    + randomData[818].ToString()
                    + randomData[2420].ToString()
                    + randomData[1657].ToString()
                    + randomData[1195].ToString()
                    + randomData[1226].ToString()
                    + randomData[43].ToString()
                    + randomData[790].ToString()
                    + randomData[103].ToString()
                    + randomData[2359].ToString()
                    + randomData[669].ToString()
                    + randomData[1999].ToString()
                    + randomData[918].ToString()
                    + randomData[875].ToString();
        }
        /// <summary>
        /// Source characters for GetPassword. Editing this text changes the passphrase, and values
        /// that were encrypted earlier can then no longer be decrypted.
        /// </summary>
        private const string randomData = @"C@WQ,UKB848H(i3]q5CAZ$!t|::3k}/LAFy6fBP<!hu6*,h.[v-z2d#OlB.%DV4s}pKB=]$TjMf1JLK=w9WKsx!PJb+FF6=D^Z](iF[5?Wrqhkr)!29X7lF}%n?n=Y_2bNh6:khE<oR_2[P/JA+~%a)nZ>56<v[gyBk%Gdlk]hLknj0_]kZO0+CX(gK{c*@#!,#5z-S%ln?&jl>a8|0n#1v?V`mq@$_K-l5Lb3_.06y`DQq8N%SF@1$ZQ8!(W$%]BnB&9t~`9r=Ge?%h8h&OEh~Hi2NFqMVm<]kNw=YODk1^#)tP[?9w-?CXhBj;e@KH<{=;TN13{ntxl:XA`=]Rc$4*oE:N+Wx#>5/Kk0E9!;BkpBFdhcHCqjEdq22w?fTU{CP=7$5Wwn]qTto-fbE+7Ek<3c4-FW6F&t],_MXWFH65uG9)z=Bv<mm}L8/9Ge>v8J~Iuze;W^b8TrNG8@aA259GB*4+9W|}(~LVXYv]gTH1&dkW+%hUga~Dufld4|hAB$*]s4vSXjJ%V/52nd.7AgViwU_)UCK{XXZsRB|3sD@IlvQ,yc3]CJH9<R0kR2g;r7zzifO#Z)yd7C9YBjMb2XQ}f#m.f*PA9+eNTR`B7EOkdp`l8/)H2o>OBb@B9Pn1[nn4IIxlWMi+hQW[u#@?<hsL<5$*8iO.v(hs`(H4RCBR)#VDw6+N-TK,O<}x}l0k3}^/pdglh*3F%;Dk}3:U.mBakSh4J)tnQ)a<2.rM;s%@i*l9BHZL3?3}{=b&V6Uq.~PHc&MJ,P#n8d*))IUlP9Y926?(KhXX%6zD3z~@mjg1oCwp~uGD>ji7Tyh;Y{{^~I;s,=}3Sfu-@u_sc/#:<Tkhk8)I{yv3n3<FP!o!BP/fIVs81-i$2,/tjnN8V8P]=K7SW{-h1Y_O0nC>jBjd`HgZ:1E(B^b+Oucw0r@kEHT;XdU323gWcGgM3[O]Qt~lPe)w;Yi<,y6_<CJiBA},82Qp{?=hk.R|/jy:j-2,I`WB3qU>[Nb+Iad+d0N=[h[)%h0QsoP$RO4Igi}wFeuAc&X0vgv{fyqJzF+,w;-}k+5(,)GtlFQ4/n}6,hS1hI=/LAm{=2A<;:HYxzOO+WVO**j4ASn~5LNkenCF.W1k197%QTa.g0o-))~PSiko>9r&L`nx<E4y^~61X3Oz;06?WgaAlkYz0Wk^gKo[(Q!2<6~7d>{2E/{8Wk.9JpB%YXX5ok,P4-Vr|0Sk`Oy+!Cyf:9[s!*;|/eH!<h~)kdFDvq7Kdc6htS1BmsEM{?Cb|:s:Y{UxT_4h(hUNa?39BEen0_s=ECRb.+S,QqPqDV|ETpV3wDtU0.>O?q?ZL2}yR(D).6T9$qR#:tA&:/o^AtN*3V$D8H5<!E[q{{|Z+7^[!bp!Zkk^N9oDTs15,X$A,tcFY0KIGS2dkuBxfwIh8wk}Oa1N]:]`2p4e[~Ws*P-:7|5|s+_Ap982*n}oNS|_`okhx)&2,.Yc^)#8O3qjIwT5KB0vV.cOe9,M]dO%`-G.A&JZYc5d=u-)h#+BYBA5B%{+|O<518%&4-!QJT+Y+^x,x8MC/36oX@t14p1G&tz}Z}6wKt..ua!uc-?~hn+1J8&h/]Z.1hz<Es}:nM&2M0&S-,a=Q.{B>TmtXl+3lmvlvs)>a.V1fh]h+bYN7b6RiY%H*9,ouHsGDb`,8^B5J/x^fxQJIFR!v1$kxDpn61P)1:E)x|&z).-[{kr4D<c-ak)HCDXU$IC6(%OI#W=JhpT1?ri)a4!R2YMxzI=!ZnzP*A)[Q7{L&7OwL:;^x-;[qx2kY8~7|)o}[esBd!j{6h?h4C6aW:niKQj7@)<1<Vdyjo/0KsT@mdhe4=kmXI4&u84)aEli`)$]K@u_]MOctpk5,RPOB/b>H=PG9,OVeJ3QY+B:rdc*-^WZNEBVC;2bo1]kphuBbZA7ZW#C|jRj5G:lO;4=!m;6HAC1!knU+2Nj98j,go|_NKvCH_ha&cuV4NSrSi]5N.h1:0G<h(Gq7x)*Fh1tHu:%mr^w1$,OF(khe=UITp7u|oY6zos?JWp3`ak&E+:OY5)ogls:Nhwl`?4M9@r`$zOk@OWB<{5oCFr8:Kk0Ug{f=F?I~66-Y3Th!gf&nBOy3>AkM92KK>/?.K>}2wWFhw86Q~YmFxU|~Q_pUFQtN%s>7B1E-6GUTuz<;%|6[q;NKDlFX=)$?)yJ,4DAto=p5_2s<;GtXgq{;A_|3R:UMj;{$hbCT%3UY48KRGR>I77-a${/}sUZYeuXLy/5I]$F`*(|7q@2;0DB@$4-(tz[^kVC[ku8?Pfudf=vS3y/8Kxi1h4?+j+ZU+$N1h^H:ozwMX!l4sQh=LH.1322}1[~%wQe{0Ub2a`17Jk_`M;<9bj_c,La.Ik9yMki@v_(l]4td)8aKN.I-&wjVnT]13@;4WNzTx*#2`d`UnQJQ<0H<ve8k0jZQWH=Ckfb|h+|i{|5#Is:D<2q0{kpaaWDH@3;|p/D|g0/v7Uh;M==8>kLp}:S}3(s<DS{TU9nC/.yWu;Ld-O|c8j8Z?*@f07{";

        /// <summary>
        /// Creates the key, or opens it if it exists, and closes the handle at once. Returns the
        /// Win32 status, or -1 if an exception was thrown before the call returned.
        /// </summary>
        public static int SITCreateRegistry64Key(UIntPtr rootKey, string keyPath)
        {
            int Result = -1;

            try
            {
                UIntPtr hKey;
                // An empty class string and default options. Only the create-subkey right is
                // requested, because no value is written here.
                Result = RegCreateKeyEx(rootKey, keyPath, 0, "", 0,
                    KEY_WOW64_64KEY | KEY_CREATE_SUB_KEY, 0, out hKey, 0);

                // On failure no handle was opened, so there is nothing to close.
                if (Result != ERROR_SUCCESS)
                {
                    return Result;
                }
                RegCloseKey(hKey);
                return Result;

            }
            catch (Exception)
            {

            }

            return Result;

        }

        /// <summary>
        /// Returns the string value after DecryptString. Returns "" if the key cannot be opened. If
        /// the key opens but the query fails, "" goes through DecryptString and comes back
        /// unchanged.
        /// </summary>
        public static string Read64BitRegKeyString(UIntPtr rootKey, string keyPath, string valueName)
        {
            try
            {
                UIntPtr hKey;
                if (RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_QUERY_VALUE), out hKey) == ERROR_SUCCESS)
                {
                    // The size is in bytes: 1024 bytes is 512 UTF-16 characters, while the builder
                    // is given 1024 characters of room.
                    uint dwStrSize = 1024;
                    uint type;
                    string dwStr = "";
                    StringBuilder sb = new StringBuilder((int)dwStrSize);
                    int nResult = RegQueryValueEx(hKey, valueName, 0, out type, sb, ref dwStrSize);
                    // ERROR_MORE_DATA puts the required byte size into dwStrSize. The builder is
                    // then sized in characters. For example, a value of 3000 bytes gives a
                    // capacity of 1500 characters, and the query is repeated with the updated byte
                    // count.
                    if (nResult == ERROR_MORE_DATA)
                    {
                        sb = new StringBuilder((int)dwStrSize / 2);
                        nResult = RegQueryValueEx(hKey, valueName, 0, out type, sb, ref dwStrSize);
                    }
                    if (nResult == ERROR_SUCCESS)
                    {
                        dwStr = sb.ToString();
                    }

                    // The handle is closed before decryption, so a decryption exception cannot
                    // leave the key open.
                    RegCloseKey(hKey);

                    return DecryptString(dwStr);
                }

            }
            catch (Exception)
            {

            }


            return "";

        }
        /// <summary>
        /// Decodes a multi-string value into its entries. Returns null if the key cannot be opened,
        /// if the query fails or if an exception is thrown.
        /// </summary>
        public static string[] Read64BitRegKeyMultiString(UIntPtr rootKey, string keyPath, string valueName)
        {
            try
            {
                UIntPtr hKey;
                if (RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_QUERY_VALUE), out hKey) == ERROR_SUCCESS)
                {
                    uint dwStrSize = 1024;
                    uint type;
                    string[] dwMultiStr = null;
                    byte[] returnValue = new byte[1024];
                    // Buffer and size both start at 1024 bytes. On ERROR_MORE_DATA the buffer is
                    // replaced by one of exactly the byte size reported.
                    int nResult = RegQueryValueEx(hKey, valueName, 0, out type, returnValue, ref dwStrSize);
                    if (nResult == ERROR_MORE_DATA)
                    {
                        returnValue = new byte[dwStrSize];
                        nResult = RegQueryValueEx(hKey, valueName, 0, out type, returnValue, ref dwStrSize);
                    }
                    if (nResult == ERROR_SUCCESS)
                    {
                        // Only the dwStrSize bytes that were returned are decoded. Splitting on
                        // NUL with empty entries removed drops the list terminator. For example,
                        // "a\0b\0\0" gives ["a","b"]. Trim also strips whitespace at either end of
                        // the decoded text.
                        dwMultiStr = Encoding.Unicode.GetString(returnValue, 0, (Int32)dwStrSize).Trim().Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    RegCloseKey(hKey);

                    return dwMultiStr;
                }
            }
            catch (Exception)
            {

            }

            return null;
        }
        /// <summary>
        /// Returns the DWORD value, or 0 when the key or the value is missing or the query fails. A
        /// stored 0 looks the same as a missing value.
        /// </summary>
        public static uint Read64BitRegKeyDWORD(UIntPtr rootKey, string keyPath, string valueName)
        {
            try
            {
                UIntPtr hKey;
                if (RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_QUERY_VALUE), out hKey) == ERROR_SUCCESS)
                {
                    // The input size tells the API that the buffer holds four bytes.
                    uint dwStrSize = 4; //sizeof(DWORD)
                    uint type;
                    uint dwStr = 0;

                    if (RegQueryValueExDWORD(hKey, valueName, 0,
                        out type, ref dwStr, ref dwStrSize) != ERROR_SUCCESS)
                    {
                        // The API may have written into dwStr before failing, so it is set back to
                        // 0 explicitly.
                        dwStr = 0;
                    }

                    RegCloseKey(hKey);

                    return dwStr;
                }
            }
            catch (Exception)
            {

            }

            return 0;
        }

        /// <summary>
        /// Produces Base64 of IV(32) + ciphertext + salt(32). The salt and IV are new random bytes
        /// on every call, so the same plaintext encrypts differently each time.
        /// </summary>
        private static string Encrypt(string plainText, string passPhrase)
        {
            RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider();

            var data = new byte[32];
            // One buffer is filled twice. ToArray copies it each time, so the salt and the IV are
            // different arrays with different contents.
            rngProvider.GetBytes(data);
            var symmetricKeySalt = data.ToArray();
            rngProvider.GetBytes(data);
            var initVectorBytes = data.ToArray();

            // The plaintext is taken as UTF-16, matching the Encoding.Unicode decode in Decrypt.
            byte[] plainTextBytes = Encoding.Unicode.GetBytes(plainText);

            // PBKDF2 with 1000 iterations turns the passphrase and salt into a 32-byte key, which
            // is 256 bits.
            var passwordBytes = new Rfc2898DeriveBytes(passPhrase, symmetricKeySalt, DerivationIterations).GetBytes(Keysize / 8);
            var symmetricKey = new RijndaelManaged() { BlockSize = symmetricKeyBlockSize, Mode = cipherMode, Padding = paddingMode };

            //Encrypt
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(passwordBytes, initVectorBytes);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Writes the final padded block. It must run before memoryStream.ToArray, or the last
            // block would be missing from the result.
            cryptoStream.FlushFinalBlock();

            // This byte order is the layout that Decrypt slices apart: the first 32 bytes, the
            // middle bytes and the last 32 bytes.
            var cipherTextBytes = new byte[] { }
            .Concat(initVectorBytes)
            .Concat(memoryStream.ToArray())
            .Concat(symmetricKeySalt)
            .ToArray();

            memoryStream.Close();
            cryptoStream.Close();

            return Convert.ToBase64String(cipherTextBytes);
        }


        /// <summary>
        /// Marker placed before every encrypted value. DecryptString uses it to tell encrypted
        /// strings from plain ones, so changing it makes earlier encrypted values read back as
        /// ciphertext.
        /// </summary>
        private const string encDetectGuid = "4ZBEUbnE8UCuB55ZmqWpUg==";

        /// <summary>The value encrypted and marked as Write64BitRegKeyString stores it with encrypt set.</summary>
        internal static string EncryptString(string value)
        {
            return encDetectGuid + Encrypt(value, GetPassword());
        }

        /// <summary>A value marked by EncryptString in clear; any other value as it stands.</summary>
        internal static string DecryptString(string value)
        {
            return value.StartsWith(encDetectGuid) ? Decrypt(value.Substring(encDetectGuid.Length), GetPassword()) : value;
        }

        /// <summary>
        /// Creates the key if it is missing and writes a string value, encrypting it first when
        /// encrypt is true. Returns the RegSetValueEx status, or -1 if the key could not be created
        /// or opened, or if an exception was thrown.
        /// </summary>
        public static int Write64BitRegKeyString(UIntPtr rootKey, string keyPath, string valueName, string value, bool encrypt = false)
        {
            int Result = -1;

            try
            {
                UIntPtr hKey;
                // RegCreateKeyEx also opens an existing key, so a single call covers both cases.
                // Only the set-value right is requested.
                if (RegCreateKeyEx(rootKey, keyPath, 0, null, 0,
                    KEY_WOW64_64KEY | KEY_SET_VALUE, 0, out hKey, 0) == ERROR_SUCCESS)
                {
                    if (encrypt)
                    {
                        value = EncryptString(value);
                    }

                    // The NUL terminator is added so that the stored byte count includes it. For
                    // example, "abc" is 4 characters × 2 = 8 bytes.
                    Byte[] byteArr = Encoding.Unicode.GetBytes(value + '\0');
                    Result = RegSetValueEx(hKey, valueName, 0,
                        RegistryValueKind.String, byteArr, byteArr.Length);

                    RegCloseKey(hKey);

                    return Result;
                }

            }
            catch (Exception)
            {

            }


            return Result;

        }

        /// <summary>
        /// Same create-then-set flow as Write64BitRegKeyString, for a 32-bit unsigned value. It
        /// returns the same status codes.
        /// </summary>
        public static int Write64BitRegKeyDWORD(UIntPtr rootKey, string keyPath, string valueName, uint value)
        {
            int Result = -1;

            try
            {
                UIntPtr hKey;
                if (RegCreateKeyEx(rootKey, keyPath, 0, null, 0,
                    KEY_WOW64_64KEY | KEY_SET_VALUE, 0, out hKey, 0) == ERROR_SUCCESS)
                {
                    // BitConverter gives the four bytes in machine byte order, which on Windows is
                    // the little-endian layout that a DWord value expects.
                    Byte[] byteArr = BitConverter.GetBytes(value);
                    Result = RegSetValueEx(hKey, valueName, 0,
                        RegistryValueKind.DWord, byteArr, byteArr.Length);

                    RegCloseKey(hKey);

                    return Result;
                }

            }
            catch (Exception)
            {

            }




            return Result;

        }
        /// <summary>
        /// Tries to open the key with query rights. Unlike the other helpers, this method has no
        /// exception handler.
        /// </summary>
        public static bool HasRegKey(UIntPtr rootKey, string keyPath)
        {
            UIntPtr hKey;
            if (RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_QUERY_VALUE), out hKey) != ERROR_SUCCESS)
            {
                return false;
            }
            RegCloseKey(hKey);
            return true;

        }

        /// <summary>
        /// Queries the value into a 1024-byte buffer only to learn whether it exists. The data is
        /// discarded.
        /// </summary>
        public static bool RegValueExists(UIntPtr rootKey, string keyPath, string valueName)
        {
            bool retVal = false;

            try
            {

                UIntPtr hKey;
                if (RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_QUERY_VALUE), out hKey) == ERROR_SUCCESS)
                {
                    uint dwStrSize = 1024;
                    uint type;
                    StringBuilder sb = new StringBuilder((int)dwStrSize);
                    int nResult = RegQueryValueEx(hKey, valueName, 0, out type, sb, ref dwStrSize);
                    // ERROR_MORE_DATA means the value exists but is larger than the buffer, so it
                    // still counts as found.
                    if (nResult == ERROR_SUCCESS || nResult == ERROR_MORE_DATA)
                    {
                        retVal = true;
                    }

                    RegCloseKey(hKey);
                }

            }
            catch (Exception)
            {

            }

            return retVal;

        }

        /// <summary>
        /// Returns the names of the direct subkeys. The array is empty when there are none and null
        /// when the key cannot be opened or an exception is thrown.
        /// </summary>
        public static string[] GetSubKeys(UIntPtr rootKey, string keyPath)
        {
            try
            {
                UIntPtr hKey;
                ArrayList keys = new ArrayList();
                if (RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_ENUMERATE_SUB_KEYS), out hKey) == ERROR_SUCCESS)
                {
                    uint dwStrSize = 1024;
                    StringBuilder sb = new StringBuilder((int)dwStrSize);

                    // Enumerates index 0, 1, 2 and so on until the call returns anything other
                    // than success, usually after the last subkey. cchName is reset to the buffer
                    // size for each index because the previous call overwrote it with the name
                    // length.
                    for (uint i = 0, cchName = dwStrSize; RegEnumKeyEx(hKey, i, sb,
                        ref cchName, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, out long dt) == ERROR_SUCCESS; i++, cchName = dwStrSize)
                    {
                        keys.Add(sb.ToString());

                    }

                    RegCloseKey(hKey);

                    // Copies the untyped list into a typed string array.
                    return (string[])keys.ToArray(typeof(string));
                }
            }
            catch (Exception)
            {

            }


            return null;



        }

        /// <summary>
        /// Deletes a key and everything under it. Returns true when the key is gone, including when
        /// it never existed. Returns false if opening it fails for another reason, if any delete
        /// fails, or if an exception is thrown.
        /// </summary>
        public static bool DeleteRegTree(UIntPtr rootKey, string keyPath)
        {
            try
            {
                int Result;
                StringBuilder keyName = new StringBuilder(MAX_PATH);
                uint cName = MAX_PATH;

                // Fast path: a key without subkeys can be deleted in a single call.
                Result = RegDeleteKeyEx(rootKey, keyPath, KEY_WOW64_64KEY, 0);
                if (Result == ERROR_SUCCESS)
                    return true;

                UIntPtr hKey;
                Result = RegOpenKeyEx(rootKey, keyPath, 0, (KEY_WOW64_64KEY | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS), out hKey);
                if (Result != ERROR_SUCCESS)
                {
                    // A key that cannot be found counts as already deleted.
                    if (Result == ERROR_FILE_NOT_FOUND)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                // Makes sure there is a separator, so that joining keyPath and a child name gives
                // a valid path.
                if (!keyPath.EndsWith("\\"))
                    keyPath += "\\";

                cName = MAX_PATH;
                // Index 0 is read every time because deleting the child at index 0 moves the next
                // child down into that slot.
                Result = RegEnumKeyEx(hKey, 0, keyName, ref cName, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, out long dt);

                if (Result == ERROR_SUCCESS)
                {

                    do
                    {
                        // Recurses into the child. If a child cannot be deleted, the loop stops
                        // instead of reading index 0 again forever. The last delete below then
                        // fails and false is returned.
                        if (!DeleteRegTree(rootKey, keyPath + keyName))
                            break;

                        cName = MAX_PATH;
                        Result = RegEnumKeyEx(hKey, 0, keyName, ref cName, IntPtr.Zero, IntPtr.Zero,
                             IntPtr.Zero, out dt);
                    } while (Result == ERROR_SUCCESS);

                }

                // The handle is closed before the final delete of the key itself, which by now
                // should have no subkeys.
                RegCloseKey(hKey);

                Result = RegDeleteKeyEx(rootKey, keyPath, KEY_WOW64_64KEY, 0);

                if (Result == ERROR_SUCCESS)
                    return true;
            }
            catch (Exception)
            {

            }

            return false;

        }


        /// <summary>
        /// Reverses Encrypt. The last 32 bytes are taken as the salt, the first 32 as the IV, and
        /// the bytes in between as ciphertext. The key is derived again with the same PBKDF2
        /// settings.
        /// </summary>
        private static string Decrypt(string cipherText, string passPhrase)
        {
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            var symmetricKeySalt = cipherTextBytesWithSaltAndIv.Skip(cipherTextBytesWithSaltAndIv.Length - (Keysize / 8)).Take(Keysize / 8).ToArray();
            var initVectorBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            // The middle slice is the total length minus 64. For example, a 128-byte blob gives
            // bytes 32 to 95.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(cipherTextBytesWithSaltAndIv.Length - (Keysize / 4)).ToArray();

            var passwordBytes = new Rfc2898DeriveBytes(passPhrase, symmetricKeySalt, DerivationIterations).GetBytes(Keysize / 8);
            var symmetricKey = new RijndaelManaged() { BlockSize = symmetricKeyBlockSize, Mode = cipherMode, Padding = paddingMode };

            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(passwordBytes, initVectorBytes);
            MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // With PKCS7 padding the plaintext is never longer than the ciphertext, so a buffer of
            // the ciphertext's length is big enough. The padding is removed during the read.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

            memoryStream.Close();
            cryptoStream.Close();


            // Only the decryptedByteCount bytes that were actually read are decoded, as UTF-16 to
            // match Encrypt.
            return Encoding.Unicode.GetString(plainTextBytes, 0, decryptedByteCount);

        }





    }
}
