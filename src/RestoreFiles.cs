/*
 * Copies backed-up files from the "TTBackUp" folder under the current user's temp path back over
 * their installed locations. Execute resolves each comma-separated entry's folder token, then
 * copies the same-named backup over it.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using Environment = System.Environment;

namespace TechToolCustomActions
{
    public class RestoreFiles
    {
        private static Session mySession;
        private static string BackupPath { get; set; }

        public static void Execute(string fileList, Session session)
        {
            mySession = session;
            
            BackupPath = Path.Combine(Path.GetTempPath(), "TTBackUp");


            // This check sits before the try block, so a missing backup folder throws without
            // being logged to the session.
            if (!Directory.Exists(BackupPath))
            { 
                throw new System.IO.DirectoryNotFoundException($"Could not find backupdirectory {BackupPath}.");
            }


            try
            {

                foreach (var file in fileList.Split(','))
                {
                    RestoreFile(GetFilePath(file));
                }
            }
            catch (Exception e)
            {
                mySession.Log("Exception: " + e.Message);
                throw;
            }
        }

        private static string GetFilePath(string file)
        {
            if (!file.ToLower().StartsWith("programfilesfolder"))
            {
                return (file.ToLower().Replace("commonappdatafolder", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
            }
            return (file.ToLower().Replace("programfilesfolder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)));
        }

    

        private static void RestoreFile(string copyFile)
        {
            mySession.Log($"Restore file {Path.Combine(BackupPath, Path.GetFileName(copyFile))} to {copyFile}");
            // Only the target's file name locates the backup, e.g.
            // "programfilesfolder\tool\app.config" restores "TTBackUp\app.config" to
            // "<ProgramFilesX86>\tool\app.config"; entries with the same file name share one
            // backup.
            File.Copy(Path.Combine(BackupPath, Path.GetFileName(copyFile)), copyFile, true);
        }
    }
}
