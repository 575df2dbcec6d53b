/*
 * Copies each file in a comma-separated list into a TTBackUp folder under the temp path, after
 * GetFilePath turns the entry's leading folder token into a real path. Execute sets the static
 * session and backup folder that BackupFile reads, so it must run before any backup. Errors are
 * logged and rethrown to the installer.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;

namespace TechToolCustomActions
{
    public static class BackupFiles
    {
        private static string BackupPath { get; set; }
        private static Session mySession;

        public static void Execute(string fileList, Session session)
        {
            mySession = session;
            BackupPath = Path.Combine(Path.GetTempPath(), "TTBackUp");

            try
            {
                if(!Directory.Exists(BackupPath))
                {
                    Directory.CreateDirectory(BackupPath);
                }
                foreach(string file in fileList.Split(','))
                {
                    // Entries are not trimmed, so a space after a comma stays at the start of the
                    // path and the folder token no longer sits at its start.
                    BackupFile(GetFilePath(file));
                }
            }
            catch(Exception ex)
            {
                mySession.Log($"Exception: {ex.Message}");
                throw;
            }
        }

        private static void BackupFile(string copyFile)
        {
            if(File.Exists(copyFile))
            {
                mySession.Log($"Backup file {copyFile} to {Path.Combine(BackupPath, Path.GetFileName(copyFile))}");
                // Only the file name is kept, so two entries with the same name share one backup
                // copy, and the later entry overwrites the earlier one.
                File.Copy(copyFile, Path.Combine(BackupPath, Path.GetFileName(copyFile)), true);
            }
            else
            {
                mySession.Log($"[BackupFiles] File {copyFile} not found");
            }
        }

        private static string GetFilePath(string file)
        {
            if (!file.ToLower().StartsWith("programfilesfolder"))
            {
                // The whole entry is lowercased, so commonappdatafolder\x\a.ini becomes the common
                // application data path plus \x\a.ini.
                return file.ToLower().Replace("commonappdatafolder", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }

            return file.ToLower().Replace("programfilesfolder", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        }
    }
}
