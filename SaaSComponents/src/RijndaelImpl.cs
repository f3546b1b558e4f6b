using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;

/// <summary>
///    This class uses a symmetric key algorithm (Rijndael/AES) to encrypt and 
///    decrypt data. As long as encryption and decryption routines use the same
///    parameters to generate the keys, the keys are guaranteed to be the same.  
///    The parameters are set on construction; the default constructor uses built-in defaults.
/// </summary>
[ComVisible(false)]
public class RijndaelImpl
{
    [ComVisible(false)]
    public enum HashType
    {
        HT_SHA1,
        HT_MD5
    }

    // make this an instance class so we can set parameters for various usages

    protected string m_strPassword;
    protected string m_strSalt;
    protected HashType m_HashType;
    protected string m_strInitializationVector;
    protected int    m_nKeyLength;
    protected int    m_nPasswordIterations;

    public RijndaelImpl()
    {
        // use defaults
        m_strPassword               = "password";
        m_strSalt                   = "salt";
        m_HashType                  = HashType.HT_MD5;
        m_strInitializationVector   = "ABCDEFGHIJKLMNOP";
        m_nKeyLength                = 128;
        m_nPasswordIterations       = 1;
    }

    public RijndaelImpl(string strPassword, string strSalt, HashType ht, 
                        string strInitializationVector, int keyLength, 
                        int nPasswordIterations)
    {
        m_strPassword           = strPassword;
        m_strSalt               = strSalt;
        m_strInitializationVector = strInitializationVector;
        if( m_strInitializationVector.Length != 16 )
        {
            throw new ApplicationException("Rijndael encryption requires an initilzation vector of 16 ASCII characters.");
        }
        m_HashType              = ht;
        m_nKeyLength            = keyLength;
        if( m_nKeyLength != 128
            && m_nKeyLength != 192
            && m_nKeyLength != 256
            )
        {
            throw new ApplicationException("Rijndael encryption can only work with keys of length 128, 192 or 256.");
        }
        m_nPasswordIterations   = nPasswordIterations;
    }

    /// <summary>
    /// Encrypt strPlainText using the algorithm, hash, salt, initialization vector, keylength & password iterations specified to the constructor
    /// </summary>
    /// <param name="strPlainText"></param>
    /// <returns></returns>
    [ComVisible(false)]
    public string Encrypt(string strPlainText)
    {
        // Convert strings into byte arrays.
        // The initialization vector is ASCII, the plain text is UTF8.

        //converting to ASCII codes -- can contain any ASCII code
        byte[] initialVectorBytes = Encoding.ASCII.GetBytes(m_strInitializationVector);
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(strPlainText);

        // First, we must create a password, from which the key will be 
        // derived. This password will be generated from the specified 
        // passphrase and salt value. The password will be created using
        // the specified hash algorithm. Password creation can be done in
        // several iterations.
        byte[] keyBytes = GeneratePassword();

        // Create uninitialized Rijndael encryption object.
        RijndaelManaged rijndaelEnc = new RijndaelManaged();

        // It is reasonable to set encryption mode to Cipher Block Chaining
        // (CBC). Use default options for other symmetric key parameters.
        rijndaelEnc.Mode = CipherMode.CBC;

        // Generate encryptor from the existing key bytes and initialization 
        // vector. Key size will be defined based on the number of the key 
        // bytes.
        ICryptoTransform encryptor = rijndaelEnc.CreateEncryptor(keyBytes,
                                                         initialVectorBytes);

        // Define memory stream which will be used to hold encrypted data.
        MemoryStream memoryStream = new MemoryStream();

        // Define cryptographic stream (always use Write mode for encryption).
        CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                     encryptor,
                                                     CryptoStreamMode.Write);
        // Start encrypting.
        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

        // Finish encrypting.
        cryptoStream.FlushFinalBlock();

        // Convert our encrypted data from a memory stream into a byte array.
        byte[] cipherTextBytes = memoryStream.ToArray();

        // Close both streams.
        memoryStream.Close();
        cryptoStream.Close();

        // Convert encrypted data into a base64-encoded string.
        // A common mistake would be to use an Encoding class for that.
        // In some cases it could lead to a loss of information if cipher text is normalized. 
        return Convert.ToBase64String(cipherTextBytes);
    }

    /// <summary>
    /// Decrypts specified ciphertext using using the algorithm, hash, salt, initialization vector, keylength & password iterations specified to the constructor
    /// </summary>
    /// <param name="strEncryptedText"></param>
    /// <returns></returns>
    [ComVisible(false)]
    public string Decrypt(string strEncryptedText)
    {
        // Convert the initialization vector into a byte array.
        // It is assumed to contain only ASCII codes.
        byte[] initialVectorBytes = Encoding.ASCII.GetBytes(m_strInitializationVector);

        //  Convert our cipher text into a byte array.
        byte[] cipherTextBytes = Convert.FromBase64String(strEncryptedText);

        // First, we must create a password, from which the key will be 
        // derived. This password will be generated from the specified 
        // passphrase and salt value. The password will be created using
        // the specified hash algorithm. Password creation can be done in
        // several iterations.

        byte[] keyBytes = GeneratePassword();

        // Create uninitialized Rijndael encryption object.
        RijndaelManaged rijndaelEnc = new RijndaelManaged();

        // It is reasonable to set encryption mode to Cipher Block Chaining
        // (CBC). Use default options for other symmetric key parameters.
        rijndaelEnc.Mode = CipherMode.CBC;

        // Generate decryptor from the existing key bytes and initialization 
        // vector. Key size will be defined based on the number of the key 
        // bytes.
        ICryptoTransform decryptor = rijndaelEnc.CreateDecryptor(keyBytes,
                                                         initialVectorBytes);

        // Define memory stream which will be used to hold encrypted data.
        MemoryStream memoryStream = new MemoryStream(cipherTextBytes);

        // Define cryptographic stream (always use Read mode for decryption).
        CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                     decryptor,
                                                     CryptoStreamMode.Read);

        // Since at this point we don't know what the size of decrypted data
        // will be, allocate the buffer long enough to hold ciphertext;
        // plaintext is never longer than ciphertext.
        byte[] plainTextBytes = new byte[strEncryptedText.Length];

        // Start decrypting; one Read may stop after the first blocks, so read up to the end.
        int decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes,
                                                   plainTextBytes.Length,
                                                   false);

        // Close both streams.
        memoryStream.Close();
        cryptoStream.Close();

        // Convert decrypted data into a string. 
        // Let us assume that the original plaintext string was UTF8-encoded.
        return Encoding.UTF8.GetString(plainTextBytes,
                                       0,
                                       decryptedByteCount);
    }

    [ComVisible(false)]
    protected byte[] GeneratePassword()
    {
        // Convert the salt into a byte array.
        // It is assumed to contain only ASCII codes.
        byte[] saltValueBytes = Encoding.ASCII.GetBytes(m_strSalt);

        string strHashName;
        switch (m_HashType)
        {
            case HashType.HT_MD5:
                strHashName = "MD5";
                break;
            case HashType.HT_SHA1:
                strHashName = "SHA1";
                break;
            default:
                strHashName = "MD5";
                break;
        }

        // Generate the key from the shared secret and the salt, using the
        // selected hash algorithm and number of iterations.
        PasswordDeriveBytes pdb = new PasswordDeriveBytes(m_strPassword, // Passphrase
                                                        saltValueBytes, // Salt value
                                                        strHashName,// Hash algorithm
                                                        m_nPasswordIterations);       // # of iterations

        // Create a key from the password
        return pdb.GetBytes(m_nKeyLength/8);

    }

    [ComVisible(false)]
    private static byte[] ShuffleBytes(byte[] input)
    {
        byte[] shuffledBytes = new byte[input.Length];
        int lastIndex = input.Length - 1;
        int mid = lastIndex / 2;
        for (int i = 0; i <= mid; ++i)
        {
            shuffledBytes[i] = input[lastIndex - i];
            shuffledBytes[lastIndex - i] = input[i];
        }
        return shuffledBytes;
    }

    [ComVisible(false)]
    private static UInt16[] ShuffleBytes(UInt16[] input)
    {
        UInt16[] shuffledBytes = new UInt16[input.Length];
        int lastIndex = input.Length - 1;
        int mid = lastIndex / 2;
        for (int i = 0; i <= mid; ++i)
        {
            shuffledBytes[i] = input[lastIndex - i];
            shuffledBytes[lastIndex - i] = input[i];
        }
        return shuffledBytes;
    }
    [ComVisible(false)]
    public static UInt16[] Scramble(string strInput)
    {
        System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
 
        byte[] byteArray = ascii.GetBytes(strInput.ToString()); 
        UInt16[] word16Array  = new UInt16[byteArray.Length];
        int i;
        for( i=0; i<byteArray.Length; ++i )
        {
            word16Array[i] = (UInt16)(byteArray[i] ^ Convert.ToUInt16("129"));

        }
        UInt16[] ShuffledArray = ShuffleBytes(word16Array);
        return ShuffledArray;
    }

    [ComVisible(false)]
    public static string Unscramble(UInt16[] byteArray)
    {
        UInt16[] orig = ShuffleBytes(byteArray);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for( int i = 0; i < byteArray.Length; ++i )
        {
            sb.Append(Convert.ToChar(orig[i] ^ Convert.ToUInt16("129")));
        }
        string unscrambled = sb.ToString();
        return unscrambled;
    }
}
