using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Communication
{
    /// <summary>
    /// Utility Methods
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// This is 64 bits, should never change this without taking the extra steps of protecting against old version Decode/Encode.
        /// </summary>
        private const byte MetadataLength = 8;

        /// <summary>
        /// Can an encryption that uses user level be used, is useful for for example unit tests
        /// </summary>
        public static bool CanUseUserLevelEncryption
        {
            get
            {
                return !IdentityHelper.IsCurrentIdentitySystemAccount;
            }
        }

        /// <summary>
        /// Prints out a title bar for use in the console with titles centered in the widths given.
        /// If there are extra characters in the string that are past the width limit, the string will be cut to fit.
        /// Automatically prints whitespace if there is extra room.
        /// </summary>
        /// <param name="fieldHeaders">List of header names</param>
        /// <param name="fieldWidths">List of field widths</param>
        /// <param name="fieldSeperationDistance">Number of spaces for each column header gap</param>
        public static void PrintTitleBar(IList<string> fieldHeaders, IList<int> fieldWidths, int fieldSeperationDistance)
        {
            //Check if the two are equal
            if (fieldHeaders.Count != fieldWidths.Count)
            {
                throw new ArgumentOutOfRangeException("fieldHeaders and fieldWidths must be the same length.");
            }

            //Create the formatted headerstring
            string Headers = string.Empty;
            //Create an equals marks string for the length of the title fields
            string equalsMarks = string.Empty;
            for (int i = 0; i < fieldHeaders.Count; i++)
            {
                Headers += PadCentered(fieldHeaders[i], fieldWidths[i], fieldSeperationDistance, false, false);
                equalsMarks += new string('=', fieldSeperationDistance + fieldWidths[i]);
            }

            //Print out headers
            Console.WriteLine("\n");
            Console.WriteLine(Headers);
            Console.WriteLine(equalsMarks);
            Console.WriteLine("");
        }

        /// <summary>
        /// Pads a string to a width. If it fits in the string, the padding is centered. If not padding is the left of the string.
        /// </summary>
        /// <param name="input">A string to be modified.</param>
        /// <param name="fieldWidth">Width to be padded to.</param>
        /// <param name="seperationWidth">Number of spaces to after the pad to add at the end.</param>
        /// <param name="cutToLength">Whether or not to cut the input to the field width.</param>
        /// <param name="removeAdditionalLines">Whether to remove the additional line breaks. IE take only input before a \r or \n.</param>
        /// <returns></returns>
        public static string PadCentered(string input, int fieldWidth, int seperationWidth, bool cutToLength, bool removeAdditionalLines)
        {
            string padded = string.Empty;
            if (removeAdditionalLines)
            {
                input = input.Split(new[] {'\r', '\n'})[0];
            }
            int extraChars = fieldWidth - input.Length;

            if (extraChars > 0)
            {
                //Split the extra chars up to each side of the header.
                int left = extraChars/2;
                int right = extraChars - left;
                left = left + seperationWidth;
                padded = input.PadLeft(input.Length + left);
                padded = padded.PadRight(padded.Length + right);
            }
            else if (extraChars == 0)
            {
                padded = input.PadLeft(input.Length + seperationWidth);
            }
            else if (extraChars < 0)
            {
                if (cutToLength)
                {
                    padded = input.Substring(0, fieldWidth);
                    padded = padded.PadLeft(padded.Length + seperationWidth);
                }
                else
                {
                    padded = input.PadLeft(input.Length + seperationWidth);
                }
            }

            return padded;
        }

        /// <summary>
        /// Determines a database directory and makes sure that it exists.
        /// </summary>
        /// <param name="databaseDirectory"></param>
        /// <param name="forceUserSpecific">True if the directory passed in should be automatically basic off user directory, else will default to program location if not specified.</param>
        /// <returns></returns>
        public static string DetermineDatabaseDirectory(string databaseDirectory, bool forceUserSpecific)
        {
            if (forceUserSpecific)
            {
                //If we are forcing load from specific directory
                databaseDirectory = ApplicationConfiguration.MelmedexApplicationDataDirectoryPath;
                databaseDirectory = Path.Combine(databaseDirectory, "ARC");
            }
            else if (string.IsNullOrWhiteSpace(databaseDirectory))
            {
                //If we're running from the command prompt and /db wasn't used
                if (IdentityHelper.IsCurrentIdentitySystemAccount)
                {
                    //Use ProgramData directory.
                    databaseDirectory = ApplicationConfiguration.ProgramDataDirectoryPath;
                }
                else
                {
                    //Otherwise we're running as the standard user, so use the AppData/Roaming/MELMEDEX/RSM directory.
                    databaseDirectory = ApplicationConfiguration.MelmedexApplicationDataDirectoryPath;
                }

                //Append the ARC directory in either case
                databaseDirectory = Path.Combine(databaseDirectory, "ARC");
            }

            //Create the directory if it doesn't already exist.
            if (!Directory.Exists(databaseDirectory))
            {
                Directory.CreateDirectory(databaseDirectory);
            }

            Console.WriteLine("Database Directory is: " + databaseDirectory); //<- ready for i18n if necessary

            return databaseDirectory;
        }

        /// <summary>
        /// Determines if a machine name is this machine (no case sensitivity, does not detect ips)
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns>True if the machine name given is the machine name.</returns>
        public static bool SameAsThisMachine(string machineName)
        {
            return MachinesAreTheSame(Dns.GetHostName(), machineName);
        }

        /// <summary>
        /// Sees if a machine name is this the same as another machine name - doesn't do any type of resolution at all.
        /// </summary>
        /// <param name="machine1"></param>
        /// <param name="machine2"></param>
        /// <returns></returns>
        public static bool MachinesAreTheSame(string machine1, string machine2)
        {
            return String.Equals(machine1, machine2, StringComparison.InvariantCultureIgnoreCase);
            // no need to call ToLower first for InvariantCultureIgnoreCase
        }

        /// <summary>
        /// Method to processes any unhandled exceptions that occur in the current domain
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string log = SystemMessage.Format("An Unhandled Exception has occurred");
            LogService.Fatal(log);

            var stack = Diagnostics.FullExceptionTrace((Exception) e.ExceptionObject);
            if (!LogService.Started)
            {
                Console.WriteLine(log);
                Console.WriteLine(stack);
            }

            LogService.Fatal(stack);
        }

        /// <summary>
        /// Method to get all bytes for any given input on the passed in stream - provides a mechanism for error-checking that prevents infinite loops with
        /// external finalization caused by overreading the stream.
        /// </summary>
        /// <typeparam name="T">The Type of the result of the!</typeparam>
        /// <param name="netStream">The input stream</param>
        /// <param name="finalizationCheck">A method invoked that accepts a List of Bytes that has been read from the stream (continuously appended) and 
        /// returns an object of type T and does an internal IO error checking as to whether it should stop reading this stream.</param>
        /// <param name="friendlyName">The name of the thing that is having its bytes read.</param>
        /// <param name="finalizationFailure">This is the value of the object that is return from the finalizationCheck that denotes the operation should stop.</param>
        /// <param name="result">The result of the finalizationCheck method after the entire stream has been read.</param>
        /// <param name="ex">An exception that was thrown during the processing of the stream reading.</param>
        public static IList<byte> ReadAllStreamIntoData<T>(Stream netStream, IsMessageFinished<T> finalizationCheck, string friendlyName, T finalizationFailure,
                                                           out T result, out Exception ex)
            where T : new()
        {
            ex = null;
            result = new T();
            var receivedBytes = new List<byte>();
            try
            {
                var readBuffer = new byte[8192];
                //Read from the client
                do
                {
                    int actualRead = netStream.Read(readBuffer, 0, readBuffer.Length);
                    if (actualRead == 0)
                    {
                        throw new EndOfStreamException("The stream was closed before the message was complete.");
                    }
                    var incompleteContentBuffer = new byte[actualRead];
                    Buffer.BlockCopy(readBuffer, 0, incompleteContentBuffer, 0, actualRead);
                    receivedBytes.AddRange(incompleteContentBuffer);
                    result = finalizationCheck(receivedBytes);
                } while (receivedBytes.Count == 0 || result.Equals(finalizationFailure));
            }
            catch (IOException iox)
            {
                ex = iox;
                LogService.Error(SystemMessage.Format("{0} could not be validated for object transfer. Ex: {1}", friendlyName, iox.ToFullStackTrace()));
                var bytes = string.Empty;
                foreach (var b in receivedBytes)
                {
                    bytes += "|" + b;
                }

                LogService.Error("An Incomplete message was passed: {0}", bytes);
                LogService.Error("An Incomplete message was passed: {0}", Encoding.UTF8.GetString(receivedBytes.ToArray()));
            }

            return receivedBytes;
        }

        /// <summary>
        /// Encrypts a secure string and returns the given cipher bytes
        /// </summary>
        /// <param name="pw">The password.</param>
        /// <param name="userName">Username is used as entropy but also to generate forward/backwards compatibility MAC hash.</param>
        /// <param name="useUserLevelEncryption">Whether to the key should be encrypted using User Space or just based on the computer, this is for testing purposes as the check
        /// of the security principal can be different between the test environment and the production environment.</param>
        /// <returns></returns>
        public static byte[] EncryptSecureString(SecureStringWrapper pw, string userName, bool useUserLevelEncryption)
        {
            //To store our final output
            var encryptedData = new byte[0];
            try
            {
                //Use Rijndael encryption
                SymmetricAlgorithm rijndael = EncryptionAlgorithmFactory.CreateSymmetric(false);
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            pw.PerformActionWithPassword(//So we don't have plain text in a string in .Net space.
                                chars => GetPasswordAndEncryptIt(chars, cs, ms, out encryptedData));
                        }
                    }
                    //=================================================== Compute Mac, Encrypt Key==============
                    return GenerateMacAndEncryptAesKeyWithDpapi(userName, rijndael, encryptedData, useUserLevelEncryption);
                }
                finally
                {
                    if (rijndael != null)
                    {
                        rijndael.Dispose();
                    }
                }
            }
            finally
            {
                encryptedData.SecureClear();
            }
        }

        /// <summary>
        /// Calculates the SHA512 hash value for the given input.
        /// </summary>
        /// <param name="userName">The string prepended to the key bytes. Used to protect against rainbow tables without having to use a salt string.</param>
        /// <param name="keyBytes">The key bytes to use as the password for the HMAC</param>
        /// <param name="encryptedData">The data to be hashed</param>
        /// <returns></returns>
        public static byte[] CalculateHMACSHA512(string userName, byte[] keyBytes, byte[] encryptedData)
        {
            var userNameBytes = Encoding.UTF8.GetBytes(userName);
            var unHashedKeyBytes = new byte[keyBytes.Length + userNameBytes.Length];
            try
            {
                //Copy the username bytes first
                userNameBytes.CopyTo(unHashedKeyBytes, 0);
                //Copy the remaining key bytes
                keyBytes.CopyTo(unHashedKeyBytes, userNameBytes.Length);

                using (var hmac = new HMACSHA512(unHashedKeyBytes))
                {
                    return hmac.ComputeHash(encryptedData, 0, encryptedData.Length);
                }
            }
            finally
            {
                unHashedKeyBytes.SecureClear();
                userNameBytes.SecureClear();
            }
        }

        /// <summary>
        /// Uses the values created in GenerateMacAndEncrpytAesKeyWithDpapi() to create a combined byte array in the format:
        /// {metadata}{mac}{key}{iv}{data} where all but {data} are randomly generated, {metadata} stores the length of each section and the total length of the mac section in
        /// the first two bytes.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="macValue"></param>
        /// <param name="dpapiEncryptedAesKey"></param>
        /// <param name="dpapiIv">The IV that was used to encrypt the key</param>
        /// <param name="aesIv">The IV that was used to encrypt the password</param>
        /// <returns></returns>
        public static byte[] CreateEncryptedBytesFromIndividualParts(byte[] encryptedData, byte[] macValue, byte[] dpapiEncryptedAesKey, byte[] dpapiIv, byte[] aesIv)
        {
            var toReturn = new byte[MetadataLength + macValue.Length + dpapiEncryptedAesKey.Length + dpapiIv.Length + aesIv.Length + encryptedData.Length];

            //{metadata}{mac}{key}{iv}{iv2}{password} where all but {data} are randomly generated
            FromShort((short) macValue.Length, out toReturn[0], out toReturn[1]);
            FromShort((short) dpapiEncryptedAesKey.Length, out toReturn[2], out toReturn[3]);
            FromShort((short) dpapiIv.Length, out toReturn[4], out toReturn[5]);
            FromShort((short) aesIv.Length, out toReturn[6], out toReturn[7]);

            int currentOffset = MetadataLength;

            foreach (var part in new[] {macValue, dpapiEncryptedAesKey, dpapiIv, aesIv, encryptedData})
            {
                part.CopyTo(toReturn, currentOffset);
                currentOffset += part.Length;
            }

            return toReturn;
        }

        /// <summary>
        /// Tries to separate and copy out the array passed in so that: {metadata}{mac}{key}{iv}{iv2}{data} is separated into its variables if and only if the
        /// metadata bytes describe all of the variable lengths.
        /// </summary>
        /// <param name="encryptedBytes"></param>
        /// <param name="dpapiIv"></param>
        /// <param name="dpapiEncryptedAesKey"></param>
        /// <param name="aesIv"></param>
        /// <param name="macHashToValidate"></param>
        /// <param name="aesEncryptedPassword"></param>
        /// <returns></returns>
        public static bool TryGetByteArraysFromEncryptedString(byte[] encryptedBytes, out byte[] dpapiIv, out byte[] dpapiEncryptedAesKey,
                                                               out byte[] aesIv,
                                                               out byte[] macHashToValidate, out byte[] aesEncryptedPassword)
        {
            //default to empty array in case we're able to unarchive passwords.
            dpapiIv = new byte[0];
            aesEncryptedPassword = new byte[0];
            macHashToValidate = new byte[0];
            dpapiEncryptedAesKey = new byte[0];
            aesIv = new byte[0];
            try
            {
                //bytes 0,1
                short lenMac = ToShort(encryptedBytes[0], encryptedBytes[1]);
                //bytes 2,3
                short lenEncryptedAesKey = ToShort(encryptedBytes[2], encryptedBytes[3]);
                //bytes 4, 5
                short lenDpapiIV = ToShort(encryptedBytes[4], encryptedBytes[5]);
                //bytes 6, 7
                short lenAesIv = ToShort(encryptedBytes[6], encryptedBytes[7]);

                // index boundaries
                int endOfMetadataOffset = MetadataLength;
                int endOfMac = MetadataLength + lenMac;
                int endOfEncryptedKey = MetadataLength + lenMac + lenEncryptedAesKey;
                int endOfDpapiIv = MetadataLength + lenMac + lenEncryptedAesKey + lenDpapiIV;
                int endOfAesIv = MetadataLength + lenMac + lenEncryptedAesKey + lenDpapiIV + lenAesIv;

                dpapiIv = new byte[lenDpapiIV];
                dpapiEncryptedAesKey = new byte[lenEncryptedAesKey];
                aesIv = new byte[lenAesIv];
                macHashToValidate = new byte[lenMac];
                aesEncryptedPassword = new byte[encryptedBytes.Length - endOfAesIv];

                //Copy into each byte[]
                Buffer.BlockCopy(encryptedBytes, endOfMetadataOffset, macHashToValidate, 0, macHashToValidate.Length);
                Buffer.BlockCopy(encryptedBytes, endOfMac, dpapiEncryptedAesKey, 0, dpapiEncryptedAesKey.Length);
                Buffer.BlockCopy(encryptedBytes, endOfEncryptedKey, dpapiIv, 0, dpapiIv.Length);
                Buffer.BlockCopy(encryptedBytes, endOfDpapiIv, aesIv, 0, aesIv.Length);
                Buffer.BlockCopy(encryptedBytes, endOfAesIv, aesEncryptedPassword, 0, aesEncryptedPassword.Length);
            }
            catch (Exception)
            {
                aesEncryptedPassword.SecureClear();
                //=========================================== Cleanup ============================
                encryptedBytes.SecureClear();
                dpapiIv.SecureClear();
                dpapiEncryptedAesKey.SecureClear();
                aesIv.SecureClear();
                macHashToValidate.SecureClear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to create a non-external MAC value, encrypt the key and the IV if the data Protection API is available;
        /// </summary>
        /// <param name="userName">The username to use to test identity - not used for encryption.</param>
        /// <param name="aes">The AES instance</param>
        /// <param name="encryptedData">The bytes that are encrypted by this Aes instance.</param>
        ///<param name="useUserLevelEncryption">Whether to the key should be encrypted using User Space or just based on the computer, this is for testing purposes as the check
        ///                                     of the security principal can be different between the test environment and the production environment.</param>
        public static byte[] GenerateMacAndEncryptAesKeyWithDpapi(string userName, SymmetricAlgorithm aes, byte[] encryptedData, bool useUserLevelEncryption)
        {
            byte[] toReturn;
            //========================================== Mac Specific ==========================
            var macPasswordBytes = new byte[0];
            var hmacResult = new byte[0];

            var dpapiSalt = new byte[0];
            var encryptedAesKey = new byte[0];

            var dpapiIv = new byte[0];
            try
            {
                hmacResult = CalculateHMACSHA512(userName, aes.Key, encryptedData);

                //============= Key Encryption =============
                dpapiSalt = new byte[16];
                // Generate a cryptographically random salt.
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(dpapiSalt);
                }

                encryptedAesKey = DataProtectionWrapper.Protect(aes.Key, dpapiSalt, useUserLevelEncryption);

                toReturn = CreateEncryptedBytesFromIndividualParts(encryptedData, hmacResult, encryptedAesKey,
                                                                   dpapiSalt, aes.IV);
            }
            finally
            {
                //=================== Cleanup ============================
                macPasswordBytes.SecureClear();
                aes.Clear();
                hmacResult.SecureClear();
                dpapiSalt.SecureClear();
                encryptedAesKey.SecureClear();
                dpapiIv.SecureClear();
            }

            return toReturn;
        }

        /// <summary>
        /// Method to validate the mac value, protect the key using DPAPI and then return a repackaged encryption stream containing all of the relevant key parts in order to decrypt the message.
        /// </summary>
        /// <param name="userName">The username to test and decrypt the Key.</param>
        /// <param name="encryptedDataWithPlainTextAesKey">{metadata}{mac}{encryptedKey}{iv}{iv2}{data}.</param>
        ///<param name="useUserLevelEncryption">Whether to the key should be encrypted using User Space or just based on the computer, this is for testing purposes as the check
        ///                                     of the security principal can be different between the test environment and the production environment.</param>
        public static byte[] ValidateMacAndEncryptAesKeyWithDpapi(string userName, byte[] encryptedDataWithPlainTextAesKey, bool useUserLevelEncryption)
        {
            byte[] toReturn;
            //========================================== Mac Specific ==========================
            var macPasswordBytes = new byte[0];
            var calculatedHmac = new byte[0];
            var originalHmac = new byte[0];
            var protectedAesKey = new byte[0];
            var dpapiSalt = new byte[0];
            var encryptedAesKey = new byte[0];

            var dpapiIv = new byte[0];
            byte[] aesData = new byte[0];

            try
            {
                if (!TryGetByteArraysFromEncryptedString(encryptedDataWithPlainTextAesKey, out dpapiSalt,
                                                         out encryptedAesKey, out dpapiIv, out originalHmac, out aesData))
                {
                    throw new InvalidDataException("Encrypted Data Could not be separated because it is corrupted.");
                }
                calculatedHmac = CalculateHMACSHA512(userName, encryptedAesKey, aesData);
                if (!StructuralComparisons.StructuralEqualityComparer.Equals(calculatedHmac, originalHmac))
                {
                    throw new InvalidDataException("Encrypted Data Corruption Detected.");
                }
                dpapiSalt = new byte[16];
                // Generate a cryptographically random salt.
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(dpapiSalt);
                }

                protectedAesKey = DataProtectionWrapper.Protect(encryptedAesKey, dpapiSalt, useUserLevelEncryption);
                encryptedAesKey.SecureClear();

                toReturn = CreateEncryptedBytesFromIndividualParts(aesData, calculatedHmac, protectedAesKey,
                                                                   dpapiSalt, dpapiIv);
            }
            finally
            {
                //=================== Cleanup ============================
                encryptedAesKey.SecureClear();
                macPasswordBytes.SecureClear();
                calculatedHmac.SecureClear();
                originalHmac.SecureClear();
                dpapiSalt.SecureClear();
                aesData.SecureClear();
                dpapiIv.SecureClear();
                protectedAesKey.SecureClear();
            }

            return toReturn;
        }

        /// <summary>
        /// This method will verify the packet data finisher - used to ensure that the end of a packet has been recieved and that all of the
        /// data is legal.
        /// </summary>
        /// <typeparam name="T">The Type to use the ITransferrableData will be read from, should contain a static variable of endian bytes.</typeparam>
        /// <param name="data">The data recieved thus far, should be terminated if our class have its data consumed</param>
        /// <returns>If the data is done being read</returns>
        public static bool VerifyPacketDataFinisher<T>(IList<byte> data) where T : ITransferrableData<T>, new()
        {
            var endBytes = new T().PacketDataFinisher;
            if (data.Count < endBytes.Length + 1)
            {
                return false;
            }
            var testEndBytes = data.Skip(data.Count - 1 - endBytes.Length).ToArray();

            return !endBytes.Where((t, i) => t != testEndBytes[i]).Any();
        }

        /// <summary>
        /// Method to ensure that the Packet Finisher and the remaining data are constructed properly for this type.
        /// </summary>
        /// <typeparam name="T">The Type to construct.</typeparam>
        /// <param name="data">The data, must include the PacketDataFinisher for Type T.</param>
        /// <returns>A Constructed Type of T</returns>
        public static T ConstructObjectFromRawData<T>(this IList<byte> data) where T : ITransferrableData<T>, new()
        {
            //Now that we have finished this message and are sure there will be no more data, remove the terminating bytes so that our message can be properly read by the subclass.
            data.RemoveAt(data.Count - 1);
            //We can send whatever convertible object, so just make it a derived Convertible String to pass through a correct object
            var t = new T();
            //Convert the bytes previous into a string, this string should look exactly like the string that is generated from the client side of this process.
            return t.FromPacketData(data, true);
        }

        /// <summary>
        /// Common return statement to be used by a class to write back response string after finishing to recieve data - used to block calling method until after the command has had
        /// time to finish execution.
        /// </summary>
        /// <param name="stream">The stream to write back to.</param>
        /// <param name="objectToReturn">The object to return</param>
        /// <param name="intent">The intent byte</param>
        /// <param name="communicationString">The communication String</param>
        public static void ReturnMessageToStreamCallingCommand<T>(this Stream stream, T objectToReturn, byte intent, string communicationString) where T : ITransferrableData<T>
        {
            var responseData = Encoding.UTF8.GetBytes(communicationString + "/\\?/?\\/" + (Encoding.UTF8.GetString(objectToReturn.ToPacketData(true).ToArray())));
            //Copy the result to a new buffer that contains the intent to return the object.
            var extendedReturnBuffer = new byte[responseData.Length + 1];
            responseData.CopyTo(extendedReturnBuffer, 0);
            extendedReturnBuffer[responseData.Length] = intent;

            try
            {
                stream.Write(extendedReturnBuffer, 0, extendedReturnBuffer.Length);
            }
            catch (IOException iox)
            {
                LogService.Error("Error in network stream return communication, please check that the master and execution nodes are still operational and have services running.");
                LogService.Error(Diagnostics.FullExceptionTrace(iox));
            }
            catch (ObjectDisposedException odx)
            {
                LogService.Error("Error in network stream return communication, please check that the master and execution nodes are still operational and have services running.");
                LogService.Error(Diagnostics.FullExceptionTrace(odx));
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// This is a simple convenience wrapper around ReturnMessagetoStreamCallingCommand that takes in a string to return and auto detects and handles what should happen if the message does not need to be returned.
        /// The string message is further limited to communication strings so that junk responses are not sent accidentally.
        /// </summary>
        /// <param name="stream">The stream to return to.</param>
        /// <param name="simpleReturnString">The string request to return.</param>
        /// <param name="intent">The intent to return to the caller (only used if returning an object).</param>
        public static void ReturnMessageToStreamCallingCommand(this Stream stream, string simpleReturnString, byte intent)
        {
            string failureString = "no_response";//if nothing else happens, we have a failure. 
            if (string.IsNullOrWhiteSpace(simpleReturnString))
            {
                simpleReturnString = "no_response";
            }
            else if (CommunicationStrings.IsFailureString(simpleReturnString))
            {
                failureString = simpleReturnString;
            }

            //We send back a convertible string that supports us having 0 responses or the requested responses
            var stringToSend = new ConvertibleString(simpleReturnString);
            ReturnMessageToStreamCallingCommand(stream, stringToSend, intent, failureString);
        }

        /// <summary>
        /// AN interface for FSA - compare 2 lists of bytes
        /// </summary>
        internal static bool VerifyEndingBytesMatch(IList<byte> recievedBytes, IList<byte> endingBytes)
        {
            byte[] receivedEnd = recievedBytes.Skip(recievedBytes.Count - endingBytes.Count).ToArray();
            byte[] expectedEnd = endingBytes.ToArray();
            if (!receivedEnd.SequenceEqual(expectedEnd))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// AN interface for FSA - for converting a List of bytes into an array but removing n number of bytes from the end of the List
        /// </summary>
        internal static byte[] GetBytesWithoutEndingBytes(IList<byte> completeBytes, IList<byte> endingBytesToRemove)
        {
            return completeBytes.Take(completeBytes.Count - endingBytesToRemove.Count).ToArray();
        }

        /// <summary>
        /// This is a convenience method that is used to simplify passing in chars and passing them to a slightly more general encrpytion routine.
        /// </summary>
        /// <param name="password">The password that is a char[]</param>
        /// <param name="cryptoStream">The streams used to write the password before clearing the char[]</param>
        /// <param name="memoryStream">The stream used to write out the content of the bytes when writing</param>
        /// <param name="encryptedData">The content of the memory stream that has been securely cleared.</param>
        private static bool GetPasswordAndEncryptIt(char[] password, CryptoStream cryptoStream, MemoryStream memoryStream, out byte[] encryptedData)
        {
            var chars = new byte[0];
            try
            {
                //Get the password and convert it to the actual bytes, hold the reference to our bytes.
                chars = Encoding.Unicode.GetBytes(password);
                //Write the bytes to our crypto stream to encrypt it.
                cryptoStream.Write(chars, 0, chars.Length);
                //"Close" the crypto stream - this actually shuts down the algorithm being used so that our memory stream has been completely filled.
                cryptoStream.FlushFinalBlock();
                //Store the bytes in a new buffer.
                encryptedData = memoryStream.ToArray();
                // Clear the streams
                cryptoStream.Clear();
            }
            finally
            {
                //SecureClear our bytes to prevent memory analysis.
                chars.SecureClear();
            }
            return true;
        }

        private static short ToShort(byte lowByte, byte highByte)
        {
            return (short) ((highByte << 8) + lowByte);
        }

        private static void FromShort(short value, out byte lowByte, out byte highByte)
        {
            highByte = (byte) (value >> 8);
            lowByte = (byte) (value & byte.MaxValue);
        }

        /// <summary>
        /// A Delegate to test whether the input Data indicates a message is complete
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public delegate T IsMessageFinished<out T>(List<Byte> inputData);
    }
}
