/*
 * Builds a Win32 OPENFILENAME structure by hand in unmanaged memory and shows the save-file dialog
 * through GetSaveFileName. The constructor zeroes the block, writes its size and attaches a zeroed
 * file-name buffer. Each property then writes its value at a fixed byte offset in that block, and
 * each string property stores the pointer of its own unmanaged copy there. GetSaveFileName(Form)
 * sets the owner window, runs the dialog and reads the chosen path back from the buffer. Dispose
 * or the finalizer frees the block and the buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Torvovan.Uci.Common
{
    /// <summary>
    /// Filtre: "Tous fichiers (*.*)|*.*|Fichiers de configuration (*.ini)|*.ini" 
    /// </summary>
    public class OpenFileName : IDisposable
    {
        /// <summary>
        /// Size in bytes of the structure block; the constructor also writes it into the block's
        /// first field as the structure's own size.
        /// </summary>
        private const int Taille = 88;

        bool _disposed;
        IntPtr _ptr;
        IntPtr _lpstrFile;
        IntPtr _lpstrTitle;
        IntPtr _lpstrFilter;

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int GetSaveFileName(IntPtr ptr); 

        public OpenFileName()
        {
            int i;

            _disposed = false;
            _ptr = Marshal.AllocHGlobal(Taille);
            for (i = 0; i < Taille; i++)
            {
                Marshal.WriteByte(_ptr, i, 0);
            }
            Marshal.WriteInt32(_ptr, Taille);
            // The 1024-byte buffer holds 512 UTF-16 characters, the capacity nMaxFile reports to
            // the dialog; zeroing it gives an empty initial file name.
            lpstrFile = Marshal.AllocHGlobal(1024);
            for (i = 0; i < 1024; i++)
            {
                Marshal.WriteByte(_lpstrFile, i, 0);
            }
            nMaxFile = 512;
            _lpstrTitle = IntPtr.Zero;
        }

        /// <summary>
        /// All that is freed is unmanaged memory, so the same code serves Dispose and the finalizer
        /// whatever disposing says, and _disposed prevents a second free of the same pointers.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Marshal.FreeHGlobal(_ptr);
                if (_lpstrFile != IntPtr.Zero)
                    Marshal.FreeHGlobal(_lpstrFile);
                if (_lpstrTitle != IntPtr.Zero)
                    Marshal.FreeHGlobal(_lpstrTitle);
                if (_lpstrFilter != IntPtr.Zero)
                    Marshal.FreeHGlobal(_lpstrFilter);
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~OpenFileName()
        {
            if (!_disposed)
                Dispose(false);
        }

        public IntPtr hwndOwner
        {
            get
            {
                return Marshal.ReadIntPtr(_ptr, 4);
            }
            set
            {
                Marshal.WriteIntPtr(_ptr, 4, value);
            }
        }

        public IntPtr hInstance
        {
            get
            {
                return Marshal.ReadIntPtr(_ptr, 8);
            }
            set
            {
                Marshal.WriteIntPtr(_ptr, 8, value);
            }
        }

        /// <summary>
        /// Filtre: "Tous fichiers (*.*)|*.*|Fichiers de configuration (*.ini)|*.ini" 
        /// </summary>
        public string lpstrFilter
        {
            set
            {
                if (_lpstrFilter != IntPtr.Zero)
                    Marshal.FreeHGlobal(_lpstrFilter);

                // Bytes needed: two per UTF-16 character plus two terminating zero characters, so
                // "A|*.a", five characters, takes 14 bytes.
                int len = 2 * (value.Length + 2);
                _lpstrFilter = Marshal.AllocHGlobal(len);
                for (int i = 0; i < value.Length; i++)
                {
                    // Each '|' becomes a zero character, turning the pipe-separated filter into
                    // zero-separated description and pattern pairs; the two zeros written after
                    // the loop end the whole list.
                    if (value[i] != '|')
                        Marshal.WriteInt16(_lpstrFilter, 2 * i, value[i]);
                    else
                        Marshal.WriteInt16(_lpstrFilter, 2 * i, 0);
                }
                Marshal.WriteInt16(_lpstrFilter, 2 * value.Length, 0);
                Marshal.WriteInt16(_lpstrFilter, 2 * value.Length + 2, 0);
                Marshal.WriteIntPtr(_ptr, 12, _lpstrFilter);
            }
        }

        public int nFilterIndex
        {
            get
            {
                return Marshal.ReadInt32(_ptr, 24);
            }
        }

        /// <summary>
        /// Replacing the buffer frees the old one and stores the new pointer in the structure, so
        /// the object owns the buffer the dialog writes the chosen path into.
        /// </summary>
        protected IntPtr lpstrFile
        {
            set
            {
                if (_lpstrFile != IntPtr.Zero)
                    Marshal.FreeHGlobal(_lpstrFile);
                _lpstrFile = value;
                Marshal.WriteIntPtr(_ptr, 28, _lpstrFile);
            }
        }

        public string FileName
        {
            get
            {
                return Marshal.PtrToStringUni(_lpstrFile);
            }
        }

        protected int nMaxFile
        {
            set
            {
                Marshal.WriteInt32(_ptr, 32, value);
            }
        }

        public string lpstrTitle
        {
            set
            {
                if (_lpstrTitle != IntPtr.Zero)
                    Marshal.FreeHGlobal(_lpstrTitle);
                _lpstrTitle = Marshal.StringToHGlobalUni(value);
                Marshal.WriteIntPtr(_ptr, 48, _lpstrTitle);
            }
        }
        
        public int Flags
        {
            set
            {
                Marshal.WriteInt32(_ptr, 52, value);
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog call returns zero, as on cancel or
        /// failure.
        /// </summary>
        public string GetSaveFileName(Form parent)
        {
            hwndOwner = parent == null ? IntPtr.Zero : parent.Handle; 

            int result = GetSaveFileName(_ptr); 
		    if(result == 0){ 
			    int error = Marshal.GetLastWin32Error(); 
                return null;
		    } 
            return Marshal.PtrToStringUni(_lpstrFile);
        }
    }
}
