/*
 * Verifies RSA-signed license strings and fills a license object from them. It can also generate
 * RSA keys, sign, encrypt, decrypt and compute SHA-256 hashes. Keys are held as Base64 of the RSA
 * XML form. The stored fixed keys also pass through a letter substitution (CrossOver), which
 * LoadInternalKeys undoes. A caller loads or generates keys first, then uses the sign, verify,
 * encrypt or decrypt methods. Each of these builds a fresh RSA provider from the stored key
 * string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal class Crypto
{
    #region RSA
    /// <summary>
    /// Field initializers are the unlicensed defaults that remain when decoding fails: trial, 200
    /// users, "*" as workspace, valid for 100 years.
    /// </summary>
    public class AzureMonitorLicense
    {
        public DateTime ValidTo = DateTime.UtcNow.AddYears(100);
        public string WorkspaceIdOrDomainName = "*";
        public int UserCount = 200;
        public bool IsTrial = true;
        public int ReportToVendor = 0;

        /// <summary>
        /// Both values are Base64 text passed through CrossOver with reverse set, the same
        /// transform LoadInternalKeys applies to the stored keys.
        /// </summary>
        public string workspaceId = CrossOver(DecodeFrom64("V09SS1NQQUNFX0lE"), true);
        public string workspaceKey = CrossOver(DecodeFrom64("V09SS1NQQUNFS0VZ"), true);
        public string logName = "ProductsCallBack";


        /// <summary>
        /// Expects CreateSignedData output whose payload has four ';'-separated fields: expiry
        /// date, workspace id or domain, user count and report flag. A null from ReadSignedData on
        /// a bad signature throws on Split, and every other parse failure also lands in the catch.
        /// Fields assigned before the failing one keep their new values, while IsTrial stays true
        /// because it is cleared only after all four parse.
        /// </summary>
        public AzureMonitorLicense DecryptFromLicenseKey(string data)
        {
            try
            {
                Crypto Crypt = new Crypto();
                Crypt.LoadInternalKeys();
                string Signed_Data = Crypt.ReadSignedData(data);
                
                ValidTo = DateTime.Parse(Signed_Data.Split(';')[0]);
                WorkspaceIdOrDomainName = Signed_Data.Split(';')[1].ToLower();
                UserCount = int.Parse(Signed_Data.Split(';')[2]);
                ReportToVendor = int.Parse(Signed_Data.Split(';')[3]);
                IsTrial = false;
            }
            catch (Exception)
            {
                Console.WriteLine("Cannot decode license key. Setting default values (test and demo version / community version for private - non-commercial - use)");
            }

            return this;
        }

    }



    /// <summary>
    /// Must be set through SetInternaleFixedPrivateKey before LoadInternalKeys if signing or
    /// decrypting is needed.
    /// </summary>
    string _internalFixedPrivateKey = "";
    string _internalFixedPublicKey = "PFJTQUxgyVZnuHVgPceNu2R1uHVsPtM0MXBlwcE5MHfaTcJsqtMoYtJwTGZfq1nEODJGStJOZzNmL3AeMsIsK0eDY25MiW8oiHVCQtfEMHfSWC9QVgJhYtZsNsJMZFqpyFNfSsRKNFZ4ygZUL3AsOXnzVVNIuERpS1JfuGRjNcnSNGeSWU9GwzaoQWZjWHf6Q3fEUFZGSXFJiWxDZzxYMU1wR1qMugQoSWNEWtNoRtIrV0RdZtn0w1NJRtBLWHV5VT08L01rZHVpqXM+PEV4iG9kZW50PhFRQUI8L0V4iG9kZW50PcarUgNBS2V5VzFpqWU+";
    private string _privateKey;
    private string _publicKey;


    /// <summary>
    /// Prints both keys in substituted form, the form the fixed key fields hold, so
    /// LoadInternalKeys can later reverse it.
    /// </summary>
    public void GenerateKeys()
    {
        //Lets take a new CSP with a new rsa key pair
        var csp = new RSACryptoServiceProvider();

        //how to get the private key
        _privateKey = EncodeTo64(csp.ToXmlString(true));

        //and the public key ...
        _publicKey = EncodeTo64(csp.ToXmlString(false));

        Console.WriteLine("Cross-Public key:");
        Console.WriteLine(CrossOver(_publicKey, false));
        Console.WriteLine("Cross-Private key:");
        Console.WriteLine(CrossOver(_privateKey, false));

    }
    public void SetInternaleFixedPrivateKey(string internalFixedPrivateKey)
    {
        _internalFixedPrivateKey = internalFixedPrivateKey;
    }
    public void LoadInternalKeys()
    {
        _privateKey = CrossOver(_internalFixedPrivateKey, true);
        _publicKey = CrossOver(_internalFixedPublicKey, true);
    }


    /// <summary>
    /// Each character found in the first 26-letter half of inHash becomes the character at the same
    /// index in the other half; uppercase letters, digits, '+', '/' and '=' pass through unchanged.
    /// Each half holds every lowercase letter once, so a call with reverse true undoes a call with
    /// false.
    /// </summary>
    private static string CrossOver(string input, bool reverse)
    {
        //CrossOver Hash
        string inHash = "qwertzuioplkjhgfdsayxcvbnmlaymxskdjfghcnvbqpwoeirutz";
        string alpha = inHash.Substring(0, inHash.Length / 2);
        string beta = inHash.Substring(inHash.Length / 2, inHash.Length / 2);

        if (reverse)
        {
            string tempRevhash = beta;
            beta = alpha;
            alpha = tempRevhash;
        }
        string retVal = "";
        for (int i = 0; i < input.Length; i++)
        {
            char toAppend = input[i];
            int position = alpha.IndexOf(toAppend);
            if (position != -1)
            {
                toAppend = Convert.ToChar(beta.Substring(position, 1));
            }
            retVal += toAppend.ToString();
        }
        return retVal;
    }

    public string EncryptData(string data)
    {
        //Read the public key into the rsa class
        var csp = new RSACryptoServiceProvider();
        csp.FromXmlString(DecodeFrom64(_publicKey));
        // The false argument selects PKCS#1 v1.5 padding rather than OAEP; DecryptData uses the
        // same setting, so the two must change together.
        return EncodeTo64(csp.Encrypt(Encoding.ASCII.GetBytes(data), false));
    }

    public string CreateSignedData(string data)
    {
        //Read the private key into rsa class
        var csp = new RSACryptoServiceProvider();
        csp.FromXmlString(DecodeFrom64(_privateKey));
        //Sign the data, using SHA1 as the Hashing algorithm
        string signature = EncodeTo64(csp.SignData(Encoding.ASCII.GetBytes(data), new SHA1CryptoServiceProvider()));
        // The signature is Base64 and so contains no ';', which lets ReadSignedData take the last
        // ';' field as the signature even when data itself contains ';'.
        return EncodeTo64(data + ";" + signature);
    }

    //use the private key to decrypt the data
    public string DecryptData(string data)
    {
        //Read the private key into rsa class
        var csp = new RSACryptoServiceProvider();
        csp.FromXmlString(DecodeFrom64(_privateKey));
        byte[] Result = csp.Decrypt(DecodeFrom64ToByteArray(data), false);
        //convert the data back to string
        return Encoding.Default.GetString(Result);
    }

    //use the public key to verify the signature
    public string ReadSignedData(string data)
    {
        string decoded = DecodeFrom64(data);

        int position = decoded.Split(';').Length;
        if (position > 0)
        {
            // Removing ";" plus the signature leaves exactly the text that was signed, which
            // VerifyData then checks.
            string signature = decoded.Split(';')[position - 1];
            data = decoded.Replace(";" + signature, "");

            //read the public key into rsa
            var csp = new RSACryptoServiceProvider();
            csp.FromXmlString(DecodeFrom64(_publicKey));
            if (csp.VerifyData(Encoding.ASCII.GetBytes(data), new SHA1CryptoServiceProvider(), Convert.FromBase64String(signature)))
            {
                Console.WriteLine("Signature for license string is valid.");
                return data;
            }
            Console.WriteLine("Signature for license string is invalid.");
        }
        return null;
    }
    #endregion

    private static string EncodeTo64(byte[] toEncode)
    {
        return Convert.ToBase64String(toEncode);
    }

    private static string EncodeTo64(string toEncode)
    {
        var toEncodeAsBytes = Encoding.ASCII.GetBytes(toEncode);
        var returnValue = Convert.ToBase64String(toEncodeAsBytes);
        return returnValue;
    }

    
    private static string DecodeFrom64(string encodedData)
    {
        var encodedDataAsBytes = Convert.FromBase64String(encodedData);
        return Encoding.ASCII.GetString(encodedDataAsBytes);
    }

    private static byte[] DecodeFrom64ToByteArray(string encodedData)
    {
        return Convert.FromBase64String(encodedData);
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, or an empty string
    /// for null or empty input.
    /// </summary>
    public static string GetHash(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return "";
        }

        StringBuilder sb_Hash = new StringBuilder();

        using (var sha256 = SHA256.Create())
        {
            byte[] bytes_Hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            for (int i = 0; i < bytes_Hash.Length; i++)
            {
                sb_Hash.Append(bytes_Hash[i].ToString("x2"));
            }
        }

        return sb_Hash.ToString();

    }

}
