/*
 * Wraps one registry subkey under HKLM or HKCU, creates it if it is missing, and keeps it open for
 * writing. All string reads and writes go through that single handle, and the indexers forward to
 * Read and Write. Every public method takes the same lock. Close releases both the subkey and the
 * root.
 */
using Microsoft.Win32;

namespace BELVOVEX.Ini
{
    /// <summary>
    /// Класс работы с реестром
    /// </summary>
    public class RegEdit
    {
        private RegistryKey root;
        private RegistryKey rk;
        private object _syncLock = new object();
        public RegEdit(string path, bool isLocalMachine)
        {
            lock(_syncLock)
            {
                if (isLocalMachine)
                    root = Registry.LocalMachine;
                else
                    root = Registry.CurrentUser;
                // OpenSubKey returns null when the key is absent. The true argument opens it
                // writable so that SetValue works.
                rk = root.OpenSubKey(path, true);
                if (rk == null)
                {
                    // The key returned by CreateSubKey is discarded, so the key is opened again to
                    // get a writable handle.
                    root.CreateSubKey(path);
                    rk = root.OpenSubKey(path, true);
                }
            }
          
        }

        public string Read(string key)
        {
            lock (_syncLock)
            {
                // Monitor locks are reentrant, so taking the lock again inside the nested Read
                // does not deadlock.
                return (Read(key, ""));
            }
        }
        public string Read(string key, string default_value)
        {
            lock (_syncLock)
            {
                // A missing value yields default_value. Non-string values are converted with
                // ToString, so a DWORD 5 reads as "5".
                return (rk.GetValue(key, default_value).ToString());
            }
        }
        public void Write(string key, string val)
        {
            lock (_syncLock)
            {
                rk.SetValue(key, val);
            }
        }
        public void Close()
        {
            lock (_syncLock)
            {
                rk.Close();
                root.Close();
            }
        }
        public string this[string key]
        {
            get
            {
                return (Read(key, ""));
            }
            set
            {
                Write(key, value);
            }
        }
        public string this[string key, string default_value]
        {
            get
            {
                return (Read(key, default_value));
            }
        }
    }
}
