/*
 * Decrypts installer-shipped ".enc" files in place. Execute reads a DPAPI-protected password from
 * the machine registry, then for each comma-separated entry resolves a folder token to a real
 * path, decrypts the file with Rijndael and writes the plain file beside it without the ".enc"
 * suffix. Session and current output path live in static fields, so calls must not overlap.
 * Missing files are logged and skipped, and any other error is logged and rethrown to fail the
 * action.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Environment = System.Environment;

namespace TechToolCustomActions
{
    public static class DecodeEncryptedFile
    {
        private static Session mySession;
        private static string outputFile;

        public static void Execute(string fileList, Session session)
        {
            mySession = session;
            try
            {
                var passString = GetPassword();

                // The UTF-16 bytes of the password serve as both key and IV, so a null password
                // throws here and is logged and rethrown below, and the IV's 16-byte block size
                // means the password must be eight characters long.
                byte[] passBytes = new UnicodeEncoding().GetBytes(passString);

                foreach (var file in fileList.Split(','))
                {
                    string filePath = GetFilePath(file);
                    if (File.Exists(filePath))
                    {
                        MemoryStream originalFileStream = new MemoryStream(GetBytesFromFile(filePath));
                        // Strips the extension from the path, e.g.
                        // "<CommonApplicationData>\app\a.config.enc" becomes
                        // "<CommonApplicationData>\app\a.config", which FileMode.Create then
                        // overwrites.
                        outputFile = Path.ChangeExtension(filePath, null);
                        mySession.Log("Decoding file: " + outputFile);

                        // The last four bytes of the file are cut off, so only the bytes ahead of
                        // them are read as ciphertext.
                        originalFileStream.SetLength(originalFileStream.Length - 4);

                        RijndaelManaged rijndaelManaged = new RijndaelManaged();
                        rijndaelManaged.Padding = PaddingMode.PKCS7;
                        using CryptoStream cryptostreamDecr = new CryptoStream(originalFileStream, rijndaelManaged.CreateDecryptor(passBytes, passBytes), CryptoStreamMode.Read);
                        using FileStream outputFileStream = new FileStream(outputFile, FileMode.Create);

                        int nByte;
                        while ((nByte = cryptostreamDecr.ReadByte()) != -1)
                        {
                            outputFileStream.WriteByte((byte)nByte);
                        }
                        outputFileStream.Close();
                        cryptostreamDecr.Close();
                    }
                    else
                    {
                        mySession.Log("File " + filePath + " isn't encoded.");
                    }
                }
            }
            catch (Exception e)
            {
                mySession.Log("Error: " + e.Message);
                throw;
            }
        }

        public static byte[] GetBytesFromFile(string fullFilePath)
        {
            FileStream fs = File.OpenRead(fullFilePath);
            try
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, Convert.ToInt32(fs.Length));
                fs.Close();
                return bytes;
            }
            finally
            {
                fs.Close();
            }
        }

        private static string GetFilePath(string file)
        {
            // The whole entry is lowercased; "programfilesfolder" expands to the 32-bit Program
            // Files folder, otherwise "commonappdatafolder" is replaced if present, e.g.
            // "CommonAppDataFolder\App\a.config" gives "<CommonApplicationData>\app\a.config.enc".
            if (!file.ToLower().StartsWith("programfilesfolder"))
            {
                return (file.ToLower().Replace("commonappdatafolder", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) + ".enc");
            }
            return (file.ToLower().Replace("programfilesfolder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)) + ".enc");
        }

        private static string GetPassword()
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Torronix Information Technology");

                if (rk != null)
                {
                    mySession.Log("Registry value found.");
                    // "SysInfo" holds the password as DPAPI-protected Base64; a missing value
                    // makes GetValue return null and ToString throw, which the catch turns into a
                    // null result.
                    return rk.GetValue("SysInfo").ToString().Unprotect();
                }

                mySession.Log("Registry value = !!!!!!!!!!!");
                return null;
            }
            catch (Exception e)
            {
                mySession.Log("Exception: " + e.Message);
                return null;
            }
        }
    }
}
