// Stand-in for the Windows shell's shortcut object (the IWshRuntimeLibrary COM interop). There is no COM
// here, so a shortcut is saved as a small text file at its path that holds its three values.
//
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        String TargetPath { get; set; }
        String Description { get; set; }
        String IconLocation { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(String strPath)
        {
            return new WshShortcut(strPath);
        }

        class WshShortcut : IWshShortcut
        {
            String m_strPath;

            public WshShortcut(String strPath)
            {
                m_strPath = strPath;
            }

            public String TargetPath { get; set; }
            public String Description { get; set; }
            public String IconLocation { get; set; }

            public void Save()
            {
                File.WriteAllLines(m_strPath, new String[] {
                    "TargetPath=" + TargetPath,
                    "Description=" + Description,
                    "IconLocation=" + IconLocation });
            }
        }
    }
}
