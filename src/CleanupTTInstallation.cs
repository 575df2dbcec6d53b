/*
 * Deletes each file in a comma-separated list after mapping its leading folder token to a real
 * path, and logs every path it tries. A failed delete is logged and the loop moves on to the next
 * entry. Only an error outside that loop, such as a null list, is logged and rethrown to the
 * installer.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
namespace TechToolCustomActions
{
    public static class CleanupTTInstallation
    {
        private static Session mySession;

        public static void Execute(string fileList, Session session)
        {
            mySession = session;
            try
            {
                foreach (string file in fileList.Split(','))
                {
                    string fullpath = GetFilePath(file);
                    mySession.Log("Delete file: " + fullpath);

                    try
                    {
                        // File.Delete does not throw when the file is absent, so a missing file
                        // logs no failure.
                        File.Delete(fullpath);
                    }
                    catch(Exception ex)
                    {
                        mySession.Log($"Failed to delete file: {fullpath}" + Environment.NewLine + ex.Message);
                    }
                }
            }
            catch(Exception ex)
            {
                mySession.Log("Error: " + ex.Message);
                throw;
            }
        }

        private static string GetFilePath(string file)
        {
            if (!file.ToLower().StartsWith("programfilesfolder"))
            {
                return file.ToLower().Replace("commonappdatafolder", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }

            return file.ToLower().Replace("programfilesfolder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        }
    }
}
