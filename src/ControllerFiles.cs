using System;
using System.IO;
using System.Windows.Forms;
//This file does not use log messages to the installer log
namespace TechToolCustomActions
{
    class ControllerFiles
    {
        //Return 1 if it fails (will not throw exceptions to the installer engine)
        //Return values
        //   - 0: Valid file and the file was deleted.
        //   - 1: Invalid file or some error occurs.
        public static int DeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                else
                {
                    return 1;
                }
            }
            catch(Exception)
            {
                return 1;
            }
            return 0;
        }
        //Return values
        //   - 0: Valid folder and the folder was deleted.
        //   - 1: Invalid folder or some error occurs.
        public static int DeleteFolder(string dirPath, bool recursive)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    Directory.Delete(dirPath, recursive);
                }
                else
                {
                    return 1;
                }
            }
            catch(Exception)
            {
                return 1;
            }

            return 0;
        }
    }
}
