using System.Runtime.InteropServices;
using System.Security;
using NorveRix;

namespace Native
{
    public unsafe partial class SharedMemoryHelper
    {
        private string openFileName;

        /// <summary>
        /// Opens the control block the recorder shares for the file, with its mutex: the timeshift
        /// (slip) buffer's, or for a recording still being written the in-progress one.
        /// </summary>
        /// <returns>False when the file has no shared block, e.g. a finished recording.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Open(string file, bool inProgressRecording)
        {
            Close();
            string name = file.Replace('\\', '/');
            void* hMap = Module1.OpenFileMapping(name);
            if (hMap == (void*)-1)
            {
                if (extendedLogging)
                    Logger.Debug("No shared memory for " + file);
                return false;
            }
            void* view = Module1.MapViewOfFile(hMap);
            if (view == null)
            {
                Module1.CloseHandle(hMap);
                return false;
            }
            if (inProgressRecording)
            {
                m_hInprogressMap = hMap;
                m_hInprogressMutex = Module1.OpenMutex(name + ".mutex");
                m_pInprogressCtrl = (INPROGRESS_RECORDING*)view;
            }
            else
            {
                m_hMap = hMap;
                m_hSlipMutex = Module1.OpenMutex(name + ".mutex");
                m_pSlipCtrl = (SLIP_CTRL*)view;
            }
            openFileName = file;
            return true;
        }

        /// <summary>
        /// The open file and the total length written so far, as
        /// &lt;Files&gt;&lt;Length&gt;n&lt;/Length&gt;&lt;File&gt;name&lt;/File&gt;&lt;/Files&gt;.
        /// </summary>
        public string GetDescription()
        {
            if (fixedDescription != null)
                return fixedDescription;
            return "<Files><Length>" + GetLastSize() + "</Length><File>" + SecurityElement.Escape(openFileName) + "</File></Files>";
        }
    }
}
